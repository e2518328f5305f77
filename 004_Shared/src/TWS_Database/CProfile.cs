using System;
using System.Collections.Generic;
using LiteDB;

namespace TWS_Database
{
    /// <summary>A user's profile (forwarding set); the user's active one has IsActive set, OutSet "0" when calls go out through no set.</summary>
    [Serializable]
    public class CProfile
    {
        public string Guid { get; set; }
        public string UserGuid { get; set; }
        public bool IsActive { get; set; }
        public string OutSet { get; set; }
        /// <summary>The user's default profile: there is one per user and it is never deleted.</summary>
        public bool IsDefault { get; set; }
        /// <summary>The number the user's forwards go out to while this profile is active.</summary>
        public string OutNumber { get; set; }
        /// <summary>Guids of the rules in force in this profile (activated while the profile is the active one).</summary>
        public List<string> RulesGuids { get; set; }
        /// <summary>The profile's rules and the user's other rules, filled by the rules controller (not stored).</summary>
        [BsonIgnore] public List<CRule> Rules { get; set; }
        [BsonIgnore] public List<CRule> RulesDisabled { get; set; }
    }
}
