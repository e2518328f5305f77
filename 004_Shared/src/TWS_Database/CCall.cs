/*
 * Holds one logged call: its application, device, user, direction, whether it was answered, its
 * times and its speakers. It is stored inside a CDocument of the user's history.
 */
using System;
using System.Collections.Generic;
using TWS_Constants;

namespace TWS_Database
{
    /// <summary>A logged call: IncomingCall is the (int) EConnectionDirection, Success 1 when answered.</summary>
    public class CCall
    {
        public string Guid { get; set; }
        public EApplication App { get; set; }
        public string Device { get; set; }
        public string UserGuid { get; set; }
        public string UserName { get; set; }
        public int IncomingCall { get; set; }
        public int Success { get; set; }
        public DateTime TimeStart { get; set; }
        public DateTime TimeStart1 { get; set; }
        public DateTime TimeEnd { get; set; }
        /// <summary>
        /// The parties of the call, each with its role.
        /// </summary>
        public List<CSpeaker> Speakers { get; set; }
    }
}
