using System;
using System.Collections.Generic;
using TWS_Database;

namespace RalvaNex
{
    public partial class CRules : List<CRule>
    {
        /// <summary>The set answers spam callers (its rules take it over when they are rebuilt).</summary>
        public Boolean IsRuleSpam { get; set; }
    }
}
