/*
 * One party of a logged call as its contact card and number, filled by
 * CGenericConnection.getSpeakerFromContact.
 */
using TWS_Constants;

namespace TWS_Database
{
    /// <summary>A party of a logged call.</summary>
    public class CSpeaker
    {
        public string PersonGuid { get; set; }
        public string Firstname { get; set; }
        public string Lastname { get; set; }
        public string Company { get; set; }
        public string Picture { get; set; }
        public string Phone { get; set; }
        /// <summary>
        /// The matching contact phone's kind, Work when none matches.
        /// </summary>
        public EContactInfoType Type { get; set; }
        public ESpeakerCause Cause { get; set; }
    }
}
