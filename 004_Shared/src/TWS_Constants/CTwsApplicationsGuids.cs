namespace TWS_Constants
{
    /// <summary>Guids of the TWS applications (authorizations, parameters and rules are kept per application).</summary>
    public static class CTwsApplicationsGuids
    {
        public const string VIS = "5c1e2a7d-0b6f-4f3e-9a41-7d2c8e1b6a03";
        /// <summary>Server: the server monitors the user's devices.</summary>
        public const string SRV = "5c1e2a7d-0b6f-4f3e-9a41-7d2c8e1b6a10";
        /// <summary>Standard licence.</summary>
        public const string STA = "5c1e2a7d-0b6f-4f3e-9a41-7d2c8e1b6a11";
        /// <summary>Standard enterprise licence.</summary>
        public const string STE = "5c1e2a7d-0b6f-4f3e-9a41-7d2c8e1b6a12";
        /// <summary>Phone client.</summary>
        public const string PHP = "5c1e2a7d-0b6f-4f3e-9a41-7d2c8e1b6a20";
        /// <summary>Rules server: forwarding rules played by the server's rules script.</summary>
        public const string RUL = "5c1e2a7d-0b6f-4f3e-9a41-7d2c8e1b6a21";
        /// <summary>Profiles (forwarding sets) of the users: their rules are the PHP rules, and the RUL ones when the server plays them.</summary>
        public const string CAL = "5c1e2a7d-0b6f-4f3e-9a41-7d2c8e1b6a22";
        /// <summary>Voicemail.</summary>
        public const string MAL = "5c1e2a7d-0b6f-4f3e-9a41-7d2c8e1b6a23";

        /// <summary>Short names of the channel licences: audio channels (bots groups of the other applications) and video channels (VIS bots groups).</summary>
        public const string AudioChannel = "AudioVersion";
        public const string VideoChannel = "VideoVersion";

        /// <summary>The applications' short names, which are the licences' product names: the first commit hides them in the security
        /// controller's string table (YjX67mq3cCbr4SC9UV.Literals), whose strings are not in the project and are not recovered, so
        /// this is a stand-in that gives every application the same placeholder.</summary>
        private const string HiddenShortName = "hidden";
        private static readonly System.Collections.Generic.Dictionary<string, string> s_shortNames = new System.Collections.Generic.Dictionary<string, string>
        {
            { VIS, HiddenShortName }, { SRV, HiddenShortName }, { STA, HiddenShortName }, { STE, HiddenShortName }, { PHP, HiddenShortName }, { RUL, HiddenShortName }, { CAL, HiddenShortName }, { MAL, HiddenShortName },
        };

        /// <summary>The short name of the application whose guid is given; null for a guid that is no application's.</summary>
        public static string Parse(string guid)
        {
            return guid != null && s_shortNames.TryGetValue(guid, out string shortName) ? shortName : null;
        }

        /// <summary>The guid of the application whose short name is given; null for a short name that is no application's.</summary>
        public static string Get(string shortName)
        {
            foreach (var application in s_shortNames)
                if (application.Value == shortName) return application.Key;
            return null;
        }

        /// <summary>The client applications a user works with: the phone client, and the video client (VIS) when asked.</summary>
        public static string[] GetClientApplications(bool withVideo)
        {
            return withVideo ? new[] { PHP, VIS } : new[] { PHP };
        }
    }
}
