/*
 * Deletes admin rules and manages a user's profiles together with the activation of the rules each
 * profile lists. DeleteAdminRules, DeleteAdminRule and SetActiveProfile serialize work on one
 * rules set with a named mutex keyed by the rules-cache ID. Under that mutex they load the rules
 * with Get_RulesObject, change flags such as ToBeDeleted or NewActivation, and persist through
 * TryToSaveRules, SaveRulesActivation or TryToSaveAProfile before releasing the mutex in a finally
 * block. Profile reads and writes go through the user controller and come back enriched by
 * GetUserRules or SyncProfileRules. Access to a profile owned by someone else is granted through
 * IsAuthorizedForPhoneQueue.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using App.Security;
using TWS_Constants;
using TWS_Context;
using TWS_Database;
using TWS_Interfaces;
using TWS_Logger;

namespace RalvaNex
{
    public partial class CRulesController : IRulesController
    {
        /// <summary>
        /// Removes, with a single save at the end, every admin rule of the domain whose
        /// AdminAuthorizations list does not contain guidDomain. Returns the saved rules, or
        /// Error_saving_rules when the rules cannot be loaded or the save returns null.
        /// </summary>
        public CResult<CRule[]> DeleteAdminRules(string appGuid, string guidDomain)
        {
            CResult<CRule[]> result = new CResult<CRule[]>();
            CRules rules = null;
            // The lock key combines the app and the domain through the cache ID, so concurrent
            // changes to the same rules set run one after another. The finally block releases the
            // mutex even when an exception is thrown.
            using (Mutex mutex = CMutex.CreateOpenMutex(c_RuleCacheLockKey + CRulesCache.GetID(appGuid, guidDomain)))
            {
                mutex.WaitOne();
                try
                {
                    rules = Get_RulesObject(appGuid, guidDomain, ERuleType.Admin, false);
                    if (rules != null)
                    {
                        List<CMiniData> authorizations = new List<CMiniData>();
                        // The guid/name pairs are collected before any rule is flagged and are
                        // handed to the single save below. Example: if R1 lists guidDomain but R2
                        // and R3 do not, the list holds R2 and R3, and only those two are deleted.
                        rules.ForEach(r => { if (!r.AdminAuthorizations.Contains(guidDomain)) authorizations.Add(new CMiniData(r.Guid, r.Name)); } );
                        // Passing deleteAllCase as true makes DeleteAdminRule only deactivate and
                        // flag each rule, without sorting or saving. The nested call builds the
                        // same lock key, and a Mutex already owned by the calling thread can be
                        // waited on again. An error from a single deactivation stays in the
                        // ignored returned result, so the loop goes on.
                        rules.ForEach(r => { if (!r.AdminAuthorizations.Contains(guidDomain)) DeleteAdminRule(appGuid, guidDomain, r.Guid, true); } );
                        // The value returned by the save replaces rules, so a null here means the
                        // save failed and leads to the error branch below.
                        rules = TryToSaveRules(appGuid, guidDomain, authorizations, true);
                    }
                    if (rules != null)
                    {
                        result.Result = rules.ToArray();
                    }
                    else
                    {
                        result.ErrorMessage = EError.Error_saving_rules.ToString();
                    }
                }
                catch (Exception e)
                {
                    CLogger.Error(e);
                    result.ErrorMessage = e.Message;
                }
                finally
                {
                    CLogger.Info(c_RELEASE_LOCK + CRulesCache.GetID(appGuid, guidDomain));
                    mutex.ReleaseMutex();
                }
            }
            return result;
        }

        /// <summary>
        /// Deletes one rule and saves at once; the deleteAllCase overload is used when a caller
        /// saves after several deletions.
        /// </summary>
        public CResult<CRule[]> DeleteAdminRule(string appGuid, string guidDomain, string guidRule)
        {
            return DeleteAdminRule(appGuid, guidDomain, guidRule, false);
        }
        /// <summary>
        /// Loads the domain's admin rules and finds the rule by guid. An activated rule is
        /// deactivated first, then flagged ToBeDeleted, and unless deleteAllCase is set the set is
        /// sorted and saved. An unknown guid returns the loaded rules unchanged and unsaved.
        /// </summary>
        public CResult<CRule[]> DeleteAdminRule(string appGuid, string guidDomain, string guidRule, bool deleteAllCase)
        {
            CResult<CRule[]> result = new CResult<CRule[]>();
            EError seterror = EError.None;
            CRules rules = null;
            using (Mutex mutex = CMutex.CreateOpenMutex(c_RuleCacheLockKey + CRulesCache.GetID(appGuid, guidDomain)))
            {
                mutex.WaitOne();
                CRulesSorter sorter = new CRulesSorter();

                try
                {
                    rules = Get_RulesObject(appGuid, guidDomain, ERuleType.Admin, false);
                    if (rules != null)
                    {
                        CRule rule = rules.GetRuleByGuid(guidRule);
                        if (rule != null)
                        {
                            // A rule that is still activated must deactivate without error before
                            // it may be flagged; otherwise the method returns the error and saves
                            // nothing.
                            if (rule.ActivationState == ERuleActivationState.Activated)
                            {
                                seterror = SetRuleActivation(appGuid, rule, ERuleActivationState.Desactivated, true, false, false, false, false, false);
                            }

                            if (seterror == EError.None)
                            {
                                rule.ToBeDeleted = true;
                            }
                            
                            if (seterror != EError.None)
                            {
                                CLogger.Info(c_CAN_T_DELETE_RULE, seterror.ToString());
                                result.ErrorMessage = seterror.ToString();
                                // Returning inside the try still runs the finally block, so the
                                // mutex is released on this early exit too.
                                return result;
                            }
                            else if (!deleteAllCase)
                            {
                                // Sorting first makes the ranks follow CRulesSorter order before
                                // the move. RuleMoveToRank is then given rules.Count, the highest
                                // rank available, so the flagged rule ends up behind all the
                                // others.
                                rules.Sort(0, rules.Count, sorter);
                                rules.RuleMoveToRank(rule.Guid, rules.Count);
                                // Saves under the rule's own UserGuid and AdminAuthorizations
                                // rather than guidDomain.
                                rules = TryToSaveRules(appGuid, rule.UserGuid, rule.AdminAuthorizations, true);
                            }
                        }
                    }
                    // Also reached when the guid matches no rule or when deleteAllCase skipped the
                    // save; the rules are then returned as loaded, with the deleted rule flagged.
                    if (rules != null)
                    {
                        result.Result = rules.ToArray();
                    }
                    else
                    {
                        result.ErrorMessage = EError.Error_saving_rules.ToString();
                    }
                    return result;
                }
                catch (Exception e)
                {
                    CLogger.Error(e);
                    result.ErrorMessage = e.Message;
                    return result;
                }
                finally
                {
                    CLogger.Info(c_RELEASE_LOCK + CRulesCache.GetID(appGuid, guidDomain));
                    mutex.ReleaseMutex();
                }
            }
        }

        /// <summary>
        /// Returns a constant 0 and touches no state, so calling it has no side effects.
        /// </summary>
        public int RemotingTest()
        {
            return 0;
        }

        /// <summary>
        /// Returns true only when targetGuid names an existing phone queue and sourceGuid is among
        /// the users authorized on it. When checkModifyRuleParameter is set, the ModifyRules
        /// parameter read for sourceGuid must also be true. Empty guids, an unknown queue or any
        /// exception give false.
        /// </summary>
        private bool IsAuthorizedForPhoneQueue(string sourceGuid, string targetGuid, bool checkModifyRuleParameter = false)
        {
            bool result = false;
            CPhoneQueue pq = null;
            try
            {
                if (!string.IsNullOrEmpty(sourceGuid) && !string.IsNullOrEmpty(targetGuid))
                {
                    pq = CContext.Database.Queryable<CPhoneQueue>().FirstOrDefault(recordToSelect => recordToSelect.Guid == targetGuid);
                    if (pq != null)
                    {
                        string[] domains = CContext.Controllers.Authorizations.GetAuthorizedUsersGuidsBySomething(pq.Guid, EGuidType.Phone);
                        // Example: if the queue's authorized users are U1 and U2, then a
                        // sourceGuid of U2 gives true and U3 gives false. A null or empty array
                        // gives false.
                        result = domains != null && domains.Length > 0 && domains.Any(x => x == sourceGuid);
                        if (checkModifyRuleParameter)
                        {
                            if (result)
                            {
                                // This parameter is read only when membership has already
                                // succeeded, so both conditions must hold.
                                result = CContext.Controllers.Parameters.GetValue<bool>("ModifyRules", true, sourceGuid, StringResources.NativeHelper.LoadEncryptedString(6356));
                            }
                        }
                    }
                }
                // This is logged even when no queue was found; pq?.Guid then adds nothing after
                // the text.
                CLogger.Info("IsAnUserOrADomainOfUser " + sourceGuid + " sur " + pq?.Guid);
            }
            catch (Exception e)
            {
                CLogger.Error(e);
            }
            return result;
        }

        /// <summary>
        /// Returns the user's own profiles plus the profiles of phone queues the user may modify,
        /// each enriched with its rules. If nothing can be found, the result keeps whatever the
        /// user controller returned.
        /// </summary>
        public CResult<CProfile[]> GetProfiles(string guidUser)
        {
            CResult<CProfile[]> result = new CResult<CProfile[]>();
            CProfile[] resultDomaine = null;
            try
            {
                result.Result = CContext.Controllers.User.GetProfiles(guidUser);
                if (result.Result != null && result.Result.Length > 0)
                {
                    CProfile activeProfile = CContext.Controllers.User.GetActiveProfile(guidUser);
                    // Each own profile is replaced by its GetUserRules copy. The last argument is
                    // true only for the profile whose guid matches the active profile.
                    for (int i = 0; i < result.Result.Length; i++)
                    {
                        result.Result[i] = GetUserRules(CTwsApplicationsGuids.CAL, result.Result[i].Guid, guidUser, activeProfile != null && result.Result[i].Guid == activeProfile.Guid);
                    }
                }
                //LOAD DOMAINES PROFILE
                string[] domains = CContext.Controllers.Authorizations.GetAuthorizedSomethingsGuidsByUser(guidUser, EGuidType.Phone);
                // The domains are the phone-queue guids the user is authorized on; each is checked
                // again below, including the ModifyRules parameter.
                if (domains != null && domains.Length > 0)
                {
                    // The array has one slot per domain, and slots of queues that fail the check
                    // stay null until the Where below removes them.
                    resultDomaine = new CProfile[domains.Length];
                    for (int i = 0; i < domains.Length; i++)
                    {
                        if (IsAuthorizedForPhoneQueue(guidUser, domains[i], true))
                        {
                            // The query runs at once through FirstOrDefault, so the captured i is
                            // the current index. A queue with no profile passes a null guid on to
                            // GetUserRules.
                            CProfile profile = CContext.Database.Queryable<CProfile>().FirstOrDefault(recordToSelect => recordToSelect.UserGuid == domains[i]);

                            resultDomaine[i] = GetUserRules(CTwsApplicationsGuids.CAL, profile?.Guid, domains[i], true);
                        }
                    }
                    // Queue profiles come first. Example: slots [null, P, null] and own profiles
                    // [A, B] give [null, P, A, B] after Union, since it drops the repeated null;
                    // the Where then leaves [P, A, B].
                    List<CProfile> profiles = resultDomaine.Union(result.Result ?? new CProfile[0]).Where(x => x != null).ToList();
                    // If every entry was null, result.Result keeps the own profiles set above.
                    if (profiles.Count > 0)
                    {
                        result.Result = profiles.ToArray();
                    }
                }
            }
            catch (Exception e)
            {
                CLogger.Error(e);
                result.ErrorMessage = e.Message;
            }
            CLogger.Info(c_TRY_END);
            return result;
        }

        /// <summary>
        /// Returns the first index i where the name, the operator value and the number all match
        /// entry i of the three lists. It returns -1 when none match, when the lists are empty, or
        /// when their lengths differ. Example: names [a, b] with operators [1, 2] and numbers [x,
        /// y], searched with (b, 2, y), give 1.
        /// </summary>
        private int IndexOfMatch(string nameRule, int BitOperator, string numRule, List<string> listName, List<int> listBitOperateur, List<string> listphoneNumber)
        {
            int result = -1;
            if (listName.Count > 0 && listName.Count == listBitOperateur.Count && listName.Count == listphoneNumber.Count)
            {
                for (int i = 0; i < listName.Count; i++)
                {
                    if (listName[i] == nameRule && listBitOperateur[i] == BitOperator && listphoneNumber[i] == numRule)
                    {
                        result = i;
                        break;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Returns the user's rules that are both activated and set to activate on the custom out
        /// number. It returns null, not an empty array, when there are none, when the rules cannot
        /// be loaded, or when an exception occurs.
        /// </summary>
        public CRule[] GetUserRulesActivatedOnOutNumber(string guidUser)
        {
            CRule[] rulesforout = null;
            CRules rules = null;
            IEnumerable<CRule> resultRullesList = null;

            CLogger.Info(c_TRY_BEGIN, guidUser);
            try
            {
                rules = Get_RulesObject(CTwsApplicationsGuids.CAL, guidUser, ERuleType.User, false);
                if (rules != null)
                {
                    resultRullesList = rules.Where(r => r.ActivationOnCustomOut == true && r.ActivationState == ERuleActivationState.Activated);
                }

                // The Where query is lazy and is run again by each ToList call here.
                if (resultRullesList != null && resultRullesList.ToList().Count() > 0)
                {
                    rulesforout = resultRullesList.ToList().ToArray();
                }
            }
            catch (Exception e)
            {
                CLogger.Error(e);
                rulesforout = null;
            }
            return rulesforout;
        }

        /// <summary>
        /// Changes a profile's out number after checking ownership and that the value is new. When
        /// the changed profile is the active one, the rules that target the out number are
        /// activated again so they use the new number. The profile is returned enriched with its
        /// rules.
        /// </summary>
        public CResult<CProfile> SetOutNumberInProfile(string guidUser, string guidProfile, string outNumber)
        {
            CResult<CProfile> result = new CResult<CProfile>();
            CProfile activeProfile = null;
            CProfile profileToUpdate = null;
            bool isActiveProfileChange = false;
            bool rulechanged = false;
            try
            {
                if (!string.IsNullOrEmpty(outNumber))
                {
                    activeProfile = CContext.Controllers.User.GetActiveProfile(guidUser);
                    // activeProfile is used without a null check, so a user without an active
                    // profile ends in the catch with the exception message. An active profile with
                    // an unchanged number falls through to the database lookup and the duplicate
                    // check.
                    if (activeProfile.Guid == guidProfile && activeProfile.OutNumber != outNumber)
                    {
                        profileToUpdate = activeProfile;
                        isActiveProfileChange = true;
                    }
                    else
                    {
                        profileToUpdate = CContext.Database.Queryable<CProfile>().FirstOrDefault(recordToSelect => recordToSelect.Guid == guidProfile);

                        // The caller must own the profile, or be authorized on the phone queue
                        // that owns it with ModifyRules set.
                        if (profileToUpdate == null || (profileToUpdate.UserGuid != guidUser && !IsAuthorizedForPhoneQueue(guidUser, profileToUpdate.UserGuid, true)))
                        {
                            result.ErrorMessage = "This profile isn't yours.";
                        }
                        else if (profileToUpdate.OutNumber == outNumber)
                        {
                            result.ErrorMessage = EError.no_already_exists.ToString();
                        }
                    }
                    // Ok is still true only if neither branch above recorded an error.
                    if (result.Ok)
                    {
                        profileToUpdate.OutNumber = outNumber;
                        result = CContext.Controllers.User.SaveProfile(guidUser, profileToUpdate);
                    }
                }
                else
                {
                    result.ErrorMessage = EError.Empty_value_out.ToString();
                }
                // The rules are looked at again only when the active profile's number actually
                // changed and its save succeeded.
                if (result.Ok && isActiveProfileChange)//its the active profile
                {
                    //Verify if rules is targeting out number
                    CRule[] rules = GetUserRulesActivatedOnOutNumber(guidUser);
                    for (int i = 0; rules != null && i < rules.Length; i++)
                    {
                        // Each matching rule is set to Activated again; among the flags, only the
                        // fifth boolean is true. A later error overwrites an earlier message, and
                        // the loop keeps going after an error.
                        EError seterror = SetRuleActivation(CTwsApplicationsGuids.CAL, rules[i], ERuleActivationState.Activated, false, false, false, true, false, false);
                        rulechanged = true;
                        if (seterror != EError.None)
                        {
                            result.ErrorMessage = seterror.ToString();
                        }
                    }
                    if (rulechanged)
                    {
                        // Saves the profile with its rules and returns the synchronized copy
                        // instead of the one SaveProfile returned.
                        CRules rulesTemp = TryToSaveAProfile(CTwsApplicationsGuids.CAL, guidProfile, guidUser, true);
                        result.Result = SyncProfileRules(guidProfile, rulesTemp, true);
                    }
                    else
                    {
                        // With no rule targeting the out number, only the rules view of the
                        // profile is rebuilt.
                        result = GetUserRules(CTwsApplicationsGuids.CAL, guidProfile, guidUser);
                    }
                }
                else if (result.Ok)
                {
                    result = GetUserRules(CTwsApplicationsGuids.CAL, guidProfile, guidUser);
                }
            }
            catch (Exception e)
            {
                CLogger.Error(e);
                result.ErrorMessage = e.Message;
            }
            CLogger.Info(c_TRY_END);
            return result;
        }

        /// <summary>
        /// Makes guidProfile the user's active profile and activates exactly the rules it lists,
        /// deactivating the rest. All of this runs under the user's rules mutex. If the profile is
        /// already active, it only returns the synchronized profile.
        /// </summary>
        public CResult<CProfile> SetActiveProfile(string guidUser, string guidProfile)
        {
            CResult<CProfile> result = new CResult<CProfile>();
            CProfile oldActiveProfile = null;
            IEnumerable<CRule> resultRullesList = null;
            CRules rules = null;
            bool isDatabaseProfileChanged = false;

            using (Mutex mutex = CMutex.CreateOpenMutex(c_RuleCacheLockKey + CRulesCache.GetID(CTwsApplicationsGuids.CAL, guidUser)))
            {
                mutex.WaitOne();
                try
                {
                    oldActiveProfile = CContext.Controllers.User.GetActiveProfile(guidUser);
                    // A null old profile also counts as a change, so a user with no active profile
                    // yet goes through the full switch.
                    if (oldActiveProfile == null || oldActiveProfile.Guid != guidProfile)
                    {
                        rules = Get_RulesObject(CTwsApplicationsGuids.CAL, guidUser, ERuleType.User, false);
                        if (rules != null)
                        {
                            // Kept set through the batch of activation changes and cleared before
                            // the rules are loaded again below.
                            rules.KeepRulesInCacheWhileAdminUpdateOrMultiUpdates = true;
                            lock (GetProfileLock())
                            {
                                // The old profile is assigned first, so rules has a profile even
                                // if the database switch fails.
                                rules.ProfileActive = oldActiveProfile;
                                CResult<CProfile> resultResultprod = CContext.Controllers.User.SetActiveProfile(guidUser, guidProfile);
                                // Set before the result is checked, so the catch block does not
                                // run the switch a second time.
                                isDatabaseProfileChanged = true;
                                //we set to true because we don't know if the procedure fail, tester resultResultprod should give a better result
                                if (resultResultprod.Ok && resultResultprod.Result != null)
                                {
                                    rules.ProfileActive = resultResultprod.Result;
                                    if (rules.Count > 0)
                                    {
                                        // Every rule is marked for deactivation, then the
                                        // profile's rules are marked for activation in sorter
                                        // order. Example: rules A, B and C with RulesGuids {C, A}
                                        // end with A and C Activated and B Desactivated.
                                        rules.ToList().ForEach(r => r.NewActivation = ERuleActivationState.Desactivated);
                                        //Setting each activated rules that are in the profile to activated
                                        if (resultResultprod.Result.RulesGuids != null && resultResultprod.Result.RulesGuids.Count > 0)
                                        {
                                            CRulesSorter sorter = new CRulesSorter();
                                            resultRullesList = rules.Where(r => resultResultprod.Result.RulesGuids.Contains(r.Guid))
                                                                    .OrderBy(r => r, sorter);
                                            if (resultRullesList != null && resultRullesList.ToList().Count() > 0)
                                            {
                                                resultRullesList.ToList().ForEach(r => r.NewActivation = ERuleActivationState.Activated);
                                            }
                                        }
                                    }
                                    // Persists the NewActivation marks set above for all the rules
                                    // at once.
                                    SaveRulesActivation(rules, guidUser);
                                }
                                else
                                {
                                    result.ErrorMessage = resultResultprod.ErrorMessage ?? EError.Error_saving_rules.ToString();
                                }
                            }
                            // This runs even when the database switch failed, after the profile
                            // lock is released.
                            TryToSaveAProfile(CTwsApplicationsGuids.CAL, guidProfile, guidUser, true);
                            rules.KeepRulesInCacheWhileAdminUpdateOrMultiUpdates = false;
                            // Loaded again after the flag is cleared, so the synchronized result
                            // reflects the saved state.
                            rules = Get_RulesObject(CTwsApplicationsGuids.CAL, guidUser, ERuleType.User, false);
                            if (rules != null)
                            {
                                result.Result = SyncProfileRules(guidProfile, rules, true);
                            }
                        }
                    }
                    else if (oldActiveProfile != null && oldActiveProfile.Guid == guidProfile)
                    {
                        // The profile is already active, so no activation changes are made.
                        result.Result = SyncProfileRules(guidProfile, Get_RulesObject(CTwsApplicationsGuids.CAL, guidUser, ERuleType.User, false), true);
                    }
                }
                catch (Exception e)
                {

                    TWS_Logger.CLogger.Error(e);
                    result.ErrorMessage = e.Message;
                    // If the exception came before the database switch, the switch is still
                    // attempted, and its result replaces the error message.
                    if (!isDatabaseProfileChanged)
                    {
                        result = CContext.Controllers.User.SetActiveProfile(guidUser, guidProfile);
                    }
                }
                finally
                {
                    CLogger.Info(c_RELEASE_LOCK + CRulesCache.GetID(CTwsApplicationsGuids.CAL, guidUser));
                    mutex.ReleaseMutex();
                }
            }
            
            CLogger.Info(c_TRY_END);
            return result;
        }

        /// <summary>
        /// Returns the active profile enriched by GetUserRules with the active flag set, or a null
        /// Result if the user has none.
        /// </summary>
        public CResult<CProfile> GetActiveProfile(string guidUser)
        {
            CResult<CProfile> result = new CResult<CProfile>();
            try
            {
                result.Result = CContext.Controllers.User.GetActiveProfile(guidUser);
                if (result.Result != null)
                {
                    result.Result = GetUserRules(CTwsApplicationsGuids.CAL, result.Result?.Guid, guidUser, true);
                }
            }
            catch (Exception e)
            {
                CLogger.Error(e);
                result.ErrorMessage = e.Message;
            }
            CLogger.Info(c_TRY_END);
            return result;
        }

        /// <summary>
        /// Saves a profile for its owner or for a user authorized on the owning phone queue, then
        /// returns it enriched with its rules.
        /// </summary>
        public CResult<CProfile> SaveProfile(string guidUser, CProfile profile)
        {
            CResult<CProfile> result = new CResult<CProfile>();
            try
            {
                // The stored record's owner takes precedence over the incoming profile's UserGuid,
                // so a caller cannot take over a profile by changing that field; a new profile
                // uses the incoming value.
                string ownerGuid = CContext.Database.Queryable<CProfile>().FirstOrDefault(recordToSelect => recordToSelect.Guid == profile.Guid)?.UserGuid ?? profile.UserGuid;
                // An empty owner passes the check and goes straight to the user controller.
                if (!string.IsNullOrEmpty(ownerGuid) && ownerGuid != guidUser && !IsAuthorizedForPhoneQueue(guidUser, ownerGuid, true))
                    result.ErrorMessage = "This profile isn't yours.";
                else
                    result = CContext.Controllers.User.SaveProfile(guidUser, profile);
                // Enrichment runs only when a profile came back, so an ownership error keeps its
                // message.
                if(result.Result != null)
                {
                    result = GetUserRules(CTwsApplicationsGuids.CAL, result.Result?.Guid, guidUser);
                }
            }
            catch (Exception e)
            {
                CLogger.Error(e);
                result.ErrorMessage = e.Message;
            }
            CLogger.Info(c_TRY_END);
            return result;
        }

        /// <summary>
        /// Deletes a profile only when guidUser owns it directly and it is not the default profile;
        /// authorization through a phone queue does not count here.
        /// </summary>
        public CResult DeleteProfile(string guidUser, string guidProfile)
        {
            CResult result = new CResult();
            try
            {
                CProfile resultQuery = CContext.Database.Queryable<CProfile>().Where(recordToSelect => recordToSelect.Guid == guidProfile).FirstOrDefault();

                if (resultQuery != null && resultQuery.UserGuid == guidUser && !resultQuery.IsDefault)
                {
                    CResult<CProfile> activeProfile = GetActiveProfile(guidUser);
                    // When the active profile is the one being deleted, or cannot be determined,
                    // the user is first switched to the default profile.
                    if (activeProfile == null || !activeProfile.Ok || activeProfile.Result == null || activeProfile.Result.Guid == guidProfile)
                    {
                        CProfile clCalGeneralProfile = CContext.Controllers.User.GetDefaultProfile(guidUser);
                        // The switch's result is not checked; the deletion below runs either way.
                        CResult<CProfile> resultSetActiveProfile = SetActiveProfile(guidUser, clCalGeneralProfile.Guid);
                    }
                    result = CContext.Controllers.User.DeleteProfile(guidUser, guidProfile);
                }
                else if (resultQuery == null || resultQuery.UserGuid != guidUser)
                {
                    result.ErrorMessage = "This profile isn't yours.";
                }
                else if (resultQuery.IsDefault)
                {
                    result.ErrorMessage = "Impossble to delete a default profile.";
                }
            }
            catch (Exception e)
            {
                result.ErrorMessage = e.Message;
                CLogger.Error(e);
            }
            CLogger.Info(c_TRY_END);
            return result;
        }
    }
}
