/*
 * Decides through successive filters, any of which can reject: activation, the optional date
 * window, the number type, then the exclude and include lists matched against the non-empty caller
 * numbers.
 */
using System;
using System.Linq;
using TWS_Constants;
using TWS_Database;

namespace RalvaNex
{
    /// <summary>Whether a rule applies to a call: in force, at that time, for that kind of number, and from those callers.</summary>
    public static class CRuleIsApplicable
    {
        public static bool IsApplicable(String guidUser, CRule rule, DateTime dt, String numberOfUser, String numberOfUser2, ENumMapNumberType userNumberType, String contactPhoneType, ECallDirectionType callDirection, Boolean resolveConflict)
        {
            if (rule == null || rule.ActivationState != ERuleActivationState.Activated)
                return false;
            // Both bounds are inclusive; a missing bound leaves that side open.
            if (rule.IsDateFiltered && ((rule.DateStart.HasValue && dt < rule.DateStart.Value) || (rule.DateEnd.HasValue && dt > rule.DateEnd.Value)))
                return false;
            // A rule with UCDKINTERNALNUMBER_NOMAP accepts any number type; otherwise the type
            // must equal the user's.
            if (rule.NumberType != ENumMapNumberType.UCDKINTERNALNUMBER_NOMAP && rule.NumberType != userNumberType)
                return false;

            String[] callers = new[] { numberOfUser, numberOfUser2 }.Where(n => !String.IsNullOrEmpty(n)).ToArray();
            if (rule.RuleFiltersExclude != null && rule.RuleFiltersExclude.Any(callers.Contains))
                return false;
            // A null or empty include list accepts every caller. With entries, one of them must
            // equal a caller number, so when no caller numbers are given the rule is rejected.
            return rule.RuleFiltersInclude == null || rule.RuleFiltersInclude.Count == 0 || rule.RuleFiltersInclude.Any(callers.Contains);
        }
    }
}
