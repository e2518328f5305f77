using System;
using TWS_Constants;
using TWS_Database;

namespace TWS_Interfaces
{
    /// <summary>The rules controller's remoting contract (RalvaNex.CRulesController).</summary>
    public interface IRulesController
    {
        /// <summary>Answers 0: lets a client check that the controller is reachable.</summary>
        int RemotingTest();

        /// <summary>The user's rule that applies to a call at that time from those numbers (Result null when none), the rules in overTakenRules left out.</summary>
        CResult<CRule> FindTheRuleForRULScript(string userGuid, DateTime dt, string caller, string caller2, ENumMapNumberType numberType, string[] overTakenRules = null);

        /// <summary>The number a rule forwards the user's call to.</summary>
        string GetOfficialForwardNumber(string userGuid, string forwardPersonGuid, string forwardPerson, string forwardNumber, string forwardPhoneType, bool forwardToVoiceMail);
    }
}
