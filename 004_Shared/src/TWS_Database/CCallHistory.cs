/*
 * Holds a closed call as one flat statistics row: ids, int flags for direction and success, times
 * and durations, the call's date parts, the other party's contact and directory fields, and the
 * devices that took part.
 */
using System;

namespace TWS_Database
{
    /// <summary>A closed call in the call statistics: times in seconds, date parts, the other party and the devices involved.</summary>
    public class CCallHistory
    {
        public string Guid { get; set; }
        public string CallId { get; set; }
        public string UserGuid { get; set; }
        public int N { get; set; }
        public int IncomingCall { get; set; }
        public int InternalCall { get; set; }
        public int DirectionCall { get; set; }
        public int Success { get; set; }
        public DateTime TimeStart { get; set; }
        public DateTime TimeStart1 { get; set; }
        public DateTime TimeEnd { get; set; }
        public int TimeTotal { get; set; }
        public int TimeRinging { get; set; }
        public int TimeSpeaking { get; set; }
        /// <summary>
        /// Year, month, day and hour are stored as plain ints beside the DateTime fields, so a
        /// query can filter on them without date arithmetic.
        /// </summary>
        public int CallYear { get; set; }
        public int CallMonth { get; set; }
        public int CallDay { get; set; }
        public int CallDayOfMonth { get; set; }
        public int CallHour { get; set; }
        public string ContactGuid { get; set; }
        public string ContactFirstName { get; set; }
        public string ContactLastName { get; set; }
        public string ContactCompanyName { get; set; }
        public string ContactPhoneNumber { get; set; }
        public string ContactPhoneType { get; set; }
        public string ContactDirectoryGuid { get; set; }
        public string ContactDirectoryName { get; set; }
        /// <summary>
        /// Five device numbers, one per role: the device that rang, the caller, the one dialled,
        /// the one that answered and the last one the call was redirected to.
        /// </summary>
        public string AlertingDevice { get; set; }
        public string CallingDevice { get; set; }
        public string CalledDevice { get; set; }
        public string AnsweringDevice { get; set; }
        public string LastRedirectionDevice { get; set; }
    }
}
