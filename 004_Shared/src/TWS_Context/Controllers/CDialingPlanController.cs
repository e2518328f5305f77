using System.Collections.Generic;
using System.Linq;
using TWS_Database;

namespace TWS_Context
{
    public static partial class CContext
    {
        public static partial class Controllers
        {
            public static CDialingPlanController DialingPlan { get; } = new CDialingPlanController();
        }
    }

    /// <summary>The domain's dialling plan: numbers in searchable form, internal or external numbers.</summary>
    public class CDialingPlanController
    {
        /// <summary>Significant digits of a number: the subscriber number without the country or trunk prefix.</summary>
        private const int c_significantDigits = 9;

        /// <summary>The number's last significant digits, reversed ("+33 6 12 34 56 78" and "0612345678" both give "876543216"),
        /// the form contact phones are searched by (CPhoneNumber.PhoneNumberReverse).</summary>
        public string NormalizeNumberForReverse(string domainGuid, string number)
        {
            string digits = new string((number ?? "").Where(char.IsDigit).ToArray());
            if (digits.Length > c_significantDigits) digits = digits.Substring(digits.Length - c_significantDigits);
            return new string(digits.Reverse().ToArray());
        }

        /// <summary>True when the number is none of the domain's users' devices.</summary>
        /// <summary>The number a caller gave, as the PBX dials it: the dial characters (digits, +, *, #) only.</summary>
        public string NormalizeNumberFromCallerToPbx(string domainGuid, string number)
        {
            return NormalizeNumber(domainGuid, number, TWS_Constants.EDialingPlanRuleType.eConnection, TWS_Constants.EDialingPlanRuleDirection.eOut, true);
        }

        /// <summary>The number of a connection, for the PBX (eOut) or from it (eIn): the dial characters (digits, +, *, #) only;
        /// keepPlus false drops a leading +.</summary>
        public string NormalizeNumber(string domainGuid, string number, TWS_Constants.EDialingPlanRuleType ruleType, TWS_Constants.EDialingPlanRuleDirection direction, bool keepPlus)
        {
            if (number == null) return null;
            string dial = new string(number.Where(c => char.IsDigit(c) || c == '+' || c == '*' || c == '#').ToArray());
            return keepPlus ? dial : dial.TrimStart('+');
        }

        public bool IsNumberExternal(string domainGuid, string number)
        {
            if (string.IsNullOrWhiteSpace(number)) return false;
            return !CContext.Database.Queryable<CContact>().Where(c => c.DomainGuid == domainGuid)
                .Any(c => (c.Devices ?? new List<CDevice>()).Concat(new[] { c.DefaultDevice }).Any(d => d != null && d.Number == number));
        }
    }
}
