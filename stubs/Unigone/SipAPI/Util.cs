// Stand-in for Unigone's SipAPI (a SIP stack library), namespace Unigone.SipAPI.Util: fresh tags, Via branches and Call-IDs.
using System;

namespace Unigone.SipAPI.Util
{
    public static class Utils
    {
        /// <summary>A From / To tag.</summary>
        public static string generateTag()
        {
            return Guid.NewGuid().ToString("N").Substring(0, 12);
        }

        /// <summary>A Via branch, with the RFC 3261 magic cookie.</summary>
        public static string generateBranchId()
        {
            return "z9hG4bK" + Guid.NewGuid().ToString("N");
        }

        public static string generateCallIdentifier(string address)
        {
            return Guid.NewGuid().ToString("N") + "@" + address;
        }
    }
}
