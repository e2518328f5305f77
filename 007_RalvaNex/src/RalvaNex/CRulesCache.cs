using System.Collections.Generic;

namespace RalvaNex
{
    /// <summary>The rules sets the controller works on, one per application and owner, from their reading to their storing.</summary>
    public static class CRulesCache
    {
        private static readonly Dictionary<string, CRules> s_rules = new Dictionary<string, CRules>();

        public static string GetID(string appGuid, string ownerGuid)
        {
            return appGuid + "_" + ownerGuid;
        }

        public static CRules Get(string id)
        {
            lock (s_rules)
                return s_rules.TryGetValue(id, out CRules rules) ? rules : null;
        }

        public static void Set(string id, CRules rules)
        {
            lock (s_rules)
                s_rules[id] = rules;
        }
    }
}
