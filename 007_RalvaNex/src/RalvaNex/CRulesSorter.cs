using System.Collections.Generic;
using TWS_Database;

namespace RalvaNex
{
    /// <summary>Orders rules by priority, the first to try first.</summary>
    public class CRulesSorter : IComparer<CRule>
    {
        public int Compare(CRule x, CRule y)
        {
            return (x?.Priority ?? int.MaxValue).CompareTo(y?.Priority ?? int.MaxValue);
        }
    }
}
