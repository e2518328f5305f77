using System;
using System.Collections.Generic;
using LiteDB;
using TWS_Constants;

namespace TWS_Database
{
    /// <summary>A forwarding rule of a user (or an administrator's rule for a domain): when it applies and where it forwards the call.</summary>
    [Serializable]
    public class CRule
    {
        public string Guid { get; set; }
        public string Name { get; set; }
        public string UserGuid { get; set; }
        public string DomainGuid { get; set; }
        public string ApplicationGuid { get; set; }
        public ERuleType RuleType { get; set; }
        /// <summary>Rank among the owner's rules: the rules are tried from 1 upwards.</summary>
        public int Priority { get; set; }
        public ERuleActivationState ActivationState { get; set; }
        /// <summary>Re-applied (with the new out number) when the profile's out number changes.</summary>
        public bool ActivationOnCustomOut { get; set; }
        /// <summary>The guids (domains, users) an administrator's rule is given to.</summary>
        public List<string> AdminAuthorizations { get; set; } = new List<string>();
        public string UserRoleGuid { get; set; }
        public string OwnerForProfileGuid { get; set; }
        public bool IsRuleSpam { get; set; }
        public bool IsSoftphone { get; set; }

        /// <summary>Callers (numbers) the rule is limited to; empty: any caller.</summary>
        public List<string> RuleFiltersInclude { get; set; } = new List<string>();
        /// <summary>Callers (numbers) the rule never applies to.</summary>
        public List<string> RuleFiltersExclude { get; set; } = new List<string>();
        /// <summary>Kind of caller numbers the rule applies to; UCDKINTERNALNUMBER_NOMAP: any.</summary>
        public ENumMapNumberType NumberType { get; set; }
        /// <summary>When set, the rule applies only from DateStart to DateEnd (an unset bound is open).</summary>
        public bool IsDateFiltered { get; set; }
        public DateTime? DateStart { get; set; }
        public DateTime? DateEnd { get; set; }

        public EForwardType ForwardType { get; set; }
        public EForwardTypeShort ForwardTypeShort { get; set; }
        public string ForwardNumber { get; set; }
        public bool ForwardToVoiceMail { get; set; }
        /// <summary>The contact the call is forwarded to (when set, its number wins over ForwardNumber).</summary>
        public string ForwardPersonGuid { get; set; }
        public string ForwardPerson { get; set; }
        public string ForwardPhoneType { get; set; }
        public string ForwardMediaFileGuid { get; set; }
        public CCustomMediaFiles ForwardMediaFile { get; set; }

        /// <summary>Pending changes of the rules controller (not stored).</summary>
        [BsonIgnore] public bool ToBeSaved { get; set; }
        [BsonIgnore] public bool ToBeDeleted { get; set; }
        [BsonIgnore] public ERuleActivationState? NewActivation { get; set; }
    }
}
