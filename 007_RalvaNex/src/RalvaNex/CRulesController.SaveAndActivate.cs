using System;
using System.Collections.Generic;
using System.Linq;
using TWS_Constants;
using TWS_Context;
using TWS_Database;
using TWS_Logger;

namespace RalvaNex
{
    /// <summary>The members the two halves of the controller call, and the two the SIP side calls; the controller is served over .NET Remoting.</summary>
    public partial class CRulesController : MarshalByRefObject
    {
        private const string c_RuleCacheLockKey = "TWS_RuleCacheLock_";
        private const string c_RELEASE_LOCK = "Release lock ";
        private const string c_CAN_T_DELETE_RULE = "Can't delete the rule: {0}";
        private const string c_TRY_BEGIN = "Begin {0}";
        private const string c_TRY_END = "End";

        /// <summary>
        /// Static, so every controller instance stores its changes through the same lock.
        /// </summary>
        private static readonly object s_profileLock = new object();
        private static readonly object s_databaseLock = new object();
        private static readonly IComparer<CRule> RuleComparer = new CRulesSorter();

        /// <summary>The published controller lives as long as the program.</summary>
        public override object InitializeLifetimeService()
        {
            // A null lease never expires, so remoting clients are not cut off after the default
            // lease time.
            return null;
        }

        /// <summary>The user's rule that applies to a call (Result null when none applies), the rules already tried (overTakenRules) left out.</summary>
        public CResult<CRule> FindTheRuleForRULScript(string userGuid, DateTime dt, string caller, string caller2, ENumMapNumberType numberType, string[] overTakenRules = null)
        {
            CResult<CRule> result = new CResult<CRule>();
            CLogger.Info(c_TRY_BEGIN, userGuid);
            try
            {
                CRules rules = Get_RulesObject(CTwsApplicationsGuids.CAL, userGuid, ERuleType.User, false);
                // Filtering builds a new set, so the cached set keeps the rules that are left out;
                // null overTakenRules leaves none out.
                CRules candidates = new CRules(userGuid, rules.Where(r => overTakenRules == null || !overTakenRules.Contains(r.Guid)).ToList());
                result.Result = candidates.FindTheRule(userGuid, dt, caller, caller2, numberType);
            }
            catch (Exception e)
            {
                CLogger.Error(e);
                // On failure Result stays null, as when no rule applies; only ErrorMessage tells
                // them apart.
                result.ErrorMessage = e.Message;
            }
            return result;
        }

        /// <summary>The number a rule forwards to: the voicemail, else the forward contact's phone of that type (or its device), else the rule's number.</summary>
        public string GetOfficialForwardNumber(string userGuid, string forwardPersonGuid, string forwardPerson, string forwardNumber, string forwardPhoneType, bool forwardToVoiceMail)
        {
            // Voicemail wins over the contact and over the rule's number.
            if (forwardToVoiceMail)
                return ETWSGlobalName.Voicemail.ToString();
            if (!string.IsNullOrEmpty(forwardPersonGuid))
            {
                // The guid may be either the contact's own guid or its person's; the first match
                // is used.
                CContact contact = CContext.Database.Queryable<CContact>().FirstOrDefault(c => c.Guid == forwardPersonGuid || c.PersonGuid == forwardPersonGuid);
                // forwardPhoneType must match the phone type's name exactly, case included.
                CContactInfo phone = contact?.Phones?.FirstOrDefault(p => p.Type.ToString() == forwardPhoneType);
                // RawValue is preferred over Value; without a phone of that type the default
                // device's number is used.
                string number = phone != null ? (phone.RawValue ?? phone.Value) : contact?.DefaultDevice?.Number;
                if (!string.IsNullOrEmpty(number))
                    return number;
                CLogger.Info("GetOfficialForwardNumber {0}: no number for {1} ({2}), {3} kept", userGuid, forwardPerson, forwardPersonGuid, forwardNumber);
            }
            // The rule's own number, which may itself be null or empty.
            return forwardNumber;
        }

        /// <summary>The owner's rules of the application (only the administrator's ones for ERuleType.Admin), by priority. The set the controller
        /// is working on is given again while it holds unstored changes or is kept (KeepRulesInCacheWhileAdminUpdateOrMultiUpdates), or when fromCache.</summary>
        private CRules Get_RulesObject(string appGuid, string ownerGuid, ERuleType ruleType, bool fromCache)
        {
            string id = CRulesCache.GetID(appGuid, ownerGuid);
            CRules rules = CRulesCache.Get(id);
            // A set with pending deletions or activations is kept, because reloading it from the
            // database would lose them.
            if (rules != null && (fromCache || rules.KeepRulesInCacheWhileAdminUpdateOrMultiUpdates || rules.Any(r => r.ToBeDeleted || r.NewActivation.HasValue)))
                return rules;

            // An owner with no rules gets an empty SIP set, cached like any other.
            rules = FindRulesForUser(appGuid, ownerGuid, false) ?? new CRules(ownerGuid, new List<CRule>(), EUserType.SIP);
            // The admin-only set is cached under the same id as the full set, so a later fromCache
            // read sees only admin rules.
            if (ruleType == ERuleType.Admin)
                rules.RemoveAll(r => r.RuleType != ERuleType.Admin);
            rules.Sort(RuleComparer);
            CRulesCache.Set(id, rules);
            return rules;
        }

        /// <summary>Stores the changes of the owner's rules set (ToBeSaved, ToBeDeleted) and, when removeFromProfiles, takes the deleted rules out of
        /// the profiles of the owner, of the guids named and of those the deleted rules were given to; null when it cannot store them.</summary>
        private CRules TryToSaveRules(string appGuid, string ownerGuid, List<string> authorizations, bool removeFromProfiles)
        {
            CRules rules = CRulesCache.Get(CRulesCache.GetID(appGuid, ownerGuid));
            if (rules == null)
                return null;

            // Taken before RemoveAll, so the deleted guids are still known for the profiles.
            List<CRule> deleted = rules.Where(r => r.ToBeDeleted).ToList();
            lock (_get_database_lock_object())
            {
                foreach (CRule rule in rules.Where(r => r.ToBeSaved && !r.ToBeDeleted))
                {
                    // A failed save stops at once: the rules stored so far are no longer
                    // ToBeSaved, the rest still are, and nothing is deleted.
                    if (!CContext.Database.Save(rule).Ok)
                        return null;
                    rule.ToBeSaved = false;
                }
                if (deleted.Count > 0)
                {
                    if (!CContext.Database.Delete<CRule>(deleted.Select(r => r.Guid), 1000).Ok)
                        return null;
                    // Only after the delete succeeded; on failure the rules stay marked
                    // ToBeDeleted and are tried again next time.
                    rules.RemoveAll(r => r.ToBeDeleted);
                    if (removeFromProfiles)
                    {
                        string[] deletedGuids = deleted.Select(r => r.Guid).ToArray();
                        IEnumerable<string> owners = new[] { ownerGuid }.Concat(authorizations ?? new List<string>()).Concat(deleted.SelectMany(r => r.AdminAuthorizations ?? new List<string>()));
                        // Distinct, so an owner named more than once is cleaned once.
                        foreach (string owner in owners.Distinct())
                            CContext.Controllers.User.RemoveRulesFromAllProfile(owner, deletedGuids);
                    }
                }
            }
            return rules;
        }

        /// <summary>Stores the changes of the owner's rules set; the rules named (guid, name) are those the change is about.</summary>
        private CRules TryToSaveRules(string appGuid, string ownerGuid, List<CMiniData> rulesConcerned, bool removeFromProfiles)
        {
            rulesConcerned?.ForEach(r => CLogger.Info("TryToSaveRules {0}: {1} {2}", ownerGuid, r.Guid, r.Name));
            // The concerned rules are only logged; every pending change of the set is stored.
            return TryToSaveRules(appGuid, ownerGuid, new List<string>(), removeFromProfiles);
        }

        /// <summary>Stores the changes of the user's rules made for a profile.</summary>
        private CRules TryToSaveAProfile(string appGuid, string guidProfile, string guidUser, bool removeFromProfiles)
        {
            CLogger.Info("TryToSaveAProfile {0} of {1}", guidProfile, guidUser);
            return TryToSaveRules(appGuid, guidUser, new List<string>(), removeFromProfiles);
        }

        /// <summary>Puts a rule in force or out of force (stored with the rules set). With reapply a rule already in that state is set again,
        /// so that its forward follows a changed out number. The other flags are passed false by every caller and are not read.</summary>
        private EError SetRuleActivation(string appGuid, CRule rule, ERuleActivationState state, bool byAdmin, bool flag2, bool flag3, bool reapply, bool flag5, bool flag6)
        {
            // Only marks the rule; nothing is stored until TryToSaveRules runs. The answer is
            // always EError.None.
            if (rule.ActivationState != state || reapply)
            {
                rule.ActivationState = state;
                rule.ToBeSaved = true;
                CLogger.Info("SetRuleActivation {0} {1}: {2}{3}", appGuid, rule.Guid, state, byAdmin ? " (administrator)" : "");
            }
            return EError.None;
        }

        /// <summary>Stores the activations set on the rules (NewActivation).</summary>
        private void SaveRulesActivation(CRules rules, string guidUser)
        {
            lock (_get_database_lock_object())
            {
                foreach (CRule rule in rules.Where(r => r.NewActivation.HasValue))
                {
                    // A rule already in that state is not written again.
                    if (rule.ActivationState != rule.NewActivation.Value)
                    {
                        rule.ActivationState = rule.NewActivation.Value;
                        CResult saved = CContext.Database.Save(rule);
                        if (!saved.Ok)
                            CLogger.Error("SaveRulesActivation {0} {1}: {2}", guidUser, rule.Guid, saved.ErrorMessage);
                    }
                    // Cleared on every rule, so Get_RulesObject no longer sees the set as holding
                    // pending activations.
                    rule.NewActivation = null;
                }
            }
        }

        private object GetProfileLock()
        {
            return s_profileLock;
        }

        private object _get_database_lock_object()
        {
            return s_databaseLock;
        }

        /// <summary>The profile with the user's rules sorted into it (Rules) and out of it (RulesDisabled); null when it cannot be read.</summary>
        private CProfile GetUserRules(string appGuid, string guidProfile, string guidUser, bool isActiveProfile)
        {
            try
            {
                return SyncProfileRules(guidProfile, Get_RulesObject(appGuid, guidUser, ERuleType.User, false), isActiveProfile);
            }
            catch (Exception e)
            {
                CLogger.Error(e);
                return null;
            }
        }

        private CResult<CProfile> GetUserRules(string appGuid, string guidProfile, string guidUser)
        {
            CResult<CProfile> result = new CResult<CProfile>();
            // With no active profile the profile is treated as not active.
            result.Result = GetUserRules(appGuid, guidProfile, guidUser, CContext.Controllers.User.GetActiveProfile(guidUser)?.Guid == guidProfile);
            if (result.Result == null)
                result.ErrorMessage = "No profile " + guidProfile;
            return result;
        }

        /// <summary>The user's custom-contact rules stay the user's: one that is not is given the user's guid and stored.</summary>
        private void _update_custom_contact_rule_(CRules rules, string guidUser)
        {
            foreach (CRule rule in rules.Where(r => r.RuleType == ERuleType.CustomContact && r.UserGuid != guidUser))
            {
                rule.UserGuid = guidUser;
                rule.ToBeSaved = true;
            }
        }

        /// <summary>The rule's date filter in the server's local time.</summary>
        private void _set_rule_timezone_data_(ref CRule rule)
        {
            // DateTime.ToLocalTime treats an Unspecified value as UTC and leaves a Local one
            // unchanged.
            if (rule.DateStart.HasValue)
                rule.DateStart = rule.DateStart.Value.ToLocalTime();
            if (rule.DateEnd.HasValue)
                rule.DateEnd = rule.DateEnd.Value.ToLocalTime();
        }

        private void _remove_user_guid_to_rule_(CRule rule)
        {
            rule.UserGuid = null;
        }

        /// <summary>For a SIP peer user, each rule of the profile goes to the application that plays it (the PBX: PHP, else the rules server: RUL).</summary>
        private void _RefreshRulesForPABXSipProfile(string appGuid, string guidProfile, string guidUser, bool disableRule)
        {
            // Rules of a user who is not a SIP peer keep their application.
            if (!_is_user_an_sip_peer_user(guidUser))
                return;
            CProfile profile = CContext.Database.Queryable<CProfile>().FirstOrDefault(p => p.Guid == guidProfile);
            if (profile?.RulesGuids == null)
                return;
            CDevice device = CRules.GetUserDevice(guidUser);
            // A user without a device is treated as DTI.
            EPbxType pbxType = device != null ? CRules.GetUserDevicePBXType(device) : EPbxType.DTI;
            lock (_get_database_lock_object())
            {
                // The query is read fully first, since rules are stored while the loop runs; only
                // changed rules are stored.
                foreach (CRule rule in CContext.Database.Queryable<CRule>().Where(r => r.UserGuid == guidUser && profile.RulesGuids.Contains(r.Guid)).ToList())
                {
                    string application = ResolveRuleApplication(rule, pbxType);
                    if (rule.ApplicationGuid != application)
                    {
                        rule.ApplicationGuid = application;
                        CContext.Database.Save(rule);
                    }
                }
            }
        }

        /// <summary>A SIP peer: a user whose default device is on the server's SIP stack.</summary>
        private bool _is_user_an_sip_peer_user(string guidUser)
        {
            // A user without a default device is not a SIP peer.
            return CRules.GetUserDevice(guidUser)?.Protocole == EProtocol.PJSIP;
        }

        /// <summary>Rules made for custom contacts take that type and the active profile as theirs, dated now.</summary>
        private void _update_only_forwarding_rule_date_and_profile_entity(CRules rules, ERuleType ruleType)
        {
            rules.LastUpdate = DateTime.Now;
            string guidProfile = rules.ProfileActive?.Guid;
            // Every rule of the set is rewritten; with no active profile OwnerForProfileGuid
            // becomes null.
            rules.ForEach(r => { r.RuleType = ruleType; r.OwnerForProfileGuid = guidProfile; r.ToBeSaved = true; });
        }
    }
}
