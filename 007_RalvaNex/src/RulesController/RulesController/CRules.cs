/*
 * Keeps one user's call-routing rules as a list and lazily pulls what is needed to apply them from
 * CContext. That context covers the user's default device, its PBX type and number, whether it is
 * an unsupervised softphone, whether the user guid is a phone queue, and per-user parameters. The
 * device lookup is cached in a field and shared by the device-based properties, so whichever
 * property runs first fills it for the others. FindTheRule walks the list in its current order and
 * returns the first rule CRuleIsApplicable accepts. RuleMoveToRank re-sorts the list and renumbers
 * priorities so that list order and priority stay aligned.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using TWS_Constants;
using TWS_Database;
using TWS_Context;
using TWS_Logger;
using RalvaNex;

namespace RalvaNex
{
    
    public partial class CRules : List<CRule>
    {
        #region LES ATTRIBUTS
        private String m_UserGuid;
        /// <summary>
        /// Default device of the user, fetched once by whichever device-based property is read
        /// first. A null result is fetched again on the next read.
        /// </summary>
        private CDevice m_userDevice;
        private EPbxType m_userDevicePBXType;
        private String m_userDeviceNumber;
        private CProfile m_activeProfile;

        private EUserType m_userType;

        private Boolean m_ForcePBXActivationForUser;
        private Boolean m_IsUserAuthorizedToCreateWithAdminRuleParameter;

        /// <summary>
        /// Tri-state cache: null means not resolved yet, so a lookup that finds no user guid or no
        /// device is retried on the next read.
        /// </summary>
        private Boolean? m_isSoftphoneNotSupervised;

        private Boolean m_IsTimeToUpdateCauseNewAdminRule;
        private Boolean m_KeepRulesInCacheWhileAdminUpdateOrMultiUpdates;

        /// <summary>
        /// Tri-state cache filled on the first read of IsQueueRules and never refreshed afterwards.
        /// </summary>
        private Boolean? m_IsQueueRules;

        private DateTime m_lastUpdate;

        #endregion

        #region LES PROPRIETES ET METHODES DE LA CLASSE
        #region Propriétés dynamiques
        public CRule[] Rules => ToArray();

        public String UserGuid { get => m_UserGuid; set => m_UserGuid = value; }

        /// <summary>
        /// ATTENTION DOMAINGUID PEUT ETRE CAPTE VIDE UTILISER LA FONCTION GetDefaultUserDomain
        /// </summary>
        public String DomainGuid
        {
            get
            {
                // Returns the first non-blank DomainGuid among the rules in list order, or an
                // empty string when the list is empty or no rule carries one.
                String l_domainGuid = String.Empty;
                if (this.Count > 0)
                    foreach (CRule l_rule in this)
                    {
                        if (l_rule != null && !String.IsNullOrWhiteSpace(l_rule.DomainGuid))
                        {
                            l_domainGuid = l_rule.DomainGuid;
                            break;
                        }
                    }
                return (l_domainGuid);
            }
        }

        public CProfile ProfileActive
        {
            set => m_activeProfile = value;
            get
            {
                // A null answer from the user controller is not cached, so every read keeps
                // querying until a profile is found.
                if (m_activeProfile == null)
                    m_activeProfile = CContext.Controllers.User.GetActiveProfile(this.UserGuid);

                return m_activeProfile;
            }
        }

        public DateTime LastUpdate { get => m_lastUpdate; set => m_lastUpdate = value; }

        //Le lien PBX associé
        public EPbxType UserDevicePBXType
        {
            get
            {
                // Reset to DTI on every read, so a missing device or missing link yields DTI. Only
                // the device is cached here; the PBX type is recomputed each time.
                m_userDevicePBXType = EPbxType.DTI;
                if (this.m_userDevice == null)
                    this.m_userDevice = GetUserDevice(this.m_UserGuid);

                if (this.m_userDevice != null)
                    m_userDevicePBXType = GetUserDevicePBXType(m_userDevice);

                return m_userDevicePBXType;
            }
        }
       
        public bool RuleShouldBePlayedInSoftphone
        {
            get
            {
                //Si Softphone and pas force PBX activated
                return IsSoftphoneNotSupervised

                    && !ForcePBXActivationForUser;
            }
        }

        public Boolean IsSoftphoneNotSupervised
        {
            get
            {
                if (!m_isSoftphoneNotSupervised.HasValue)
                {
                    if (!String.IsNullOrEmpty(m_UserGuid))
                    {
                        if (m_userDevice == null)
                            this.m_userDevice = GetUserDevice(this.m_UserGuid);

                        // Stays null when no device is found, which makes the getter return false
                        // and retry later.
                        m_isSoftphoneNotSupervised = m_userDevice?.IsSoftphoneNotSupervised;

                        CLogger.Debug("{0}, is Softphone = {1}, is DefaultNumber ActiveProfile {2}", this.m_UserGuid, m_userDevice?.Number ?? "??", m_isSoftphoneNotSupervised.GetValueOrDefault());
                    }
                }

                if (!m_isSoftphoneNotSupervised.HasValue)
                    return false;
                else
                    return m_isSoftphoneNotSupervised.Value;
            }
        }

        public Boolean IsQueueRules
        {
            get
            {
                if (!m_IsQueueRules.HasValue)
                {
                    // True when a phone queue exists whose Guid equals this user guid, meaning
                    // these rules belong to a queue rather than a person.
                    var l_phoneQueue = CContext.Database.Queryable<CPhoneQueue>().FirstOrDefault(obj => obj.Guid == this.UserGuid);
                    m_IsQueueRules = l_phoneQueue != null;
                }
                else
                {
                    return m_IsQueueRules.Value;
                }
                return m_IsQueueRules.Value;
            }
        }

        public static CDevice GetUserDevice(String userGuid)
        {
            var usergui = userGuid;
            CDevice l_device = null;
            // Looks up the contact by guid and returns its DefaultDevice. The result is null when
            // the contact is missing or has no default device.
            var user = CContext.Database.Queryable<CContact>().FirstOrDefault(c => c.Guid == usergui);

            if(user != null && user.DefaultDevice != null)
            {
                l_device = user.DefaultDevice;
            } 
            return l_device;
        }

        public static EPbxType GetUserDevicePBXType(CDevice device)
        {
            // The device is dereferenced immediately, so callers must pass a non-null device.
            EPbxType t = EPbxType.DTI; // DTI type by default - it should not happend :)
            CPbxLink l_Link = null;

            CPbxLink[] l_Links = null;
            // A device with its own PbxLinkGuid is resolved by a direct lookup. Otherwise,
            // candidate links are listed for the device's domain, filtered by protocol unless the
            // protocol is DIRECT.
            if (!String.IsNullOrWhiteSpace(device.PbxLinkGuid))
                l_Link = CContext.Database.Queryable<CPbxLink>().FirstOrDefault(p => p.Guid == device.PbxLinkGuid);
            else //Default device
            {
                if (device.Protocole != EProtocol.DIRECT)
                    l_Links = CContext.Controllers.Admin.GetPbxLinksByProtocol(device.DomainGuid, device.Protocole);
                else
                {
                    //Si Direct
                    l_Links = CContext.Controllers.Admin.GetPbxLinksByDomain(device.DomainGuid); // la structure ne permet pas de récupérer le domaine dans la device
                }
            }

            // With no direct match, the first non-null entry of the candidate list is used. An
            // empty list leaves the type at DTI.
            if (l_Link == null && l_Links != null)
            {
                if (!String.IsNullOrWhiteSpace(device.PbxLinkGuid))
                    l_Link = l_Links.FirstOrDefault(p => p.Guid == device.PbxLinkGuid);
                else if (l_Links.Length > 0 && l_Links[0] != null)
                    l_Link = l_Links[0];
            }
            if (l_Link != null)
                t = l_Link.PbxType;

            return t;
        }

        /// <summary>
        /// Static counterpart of RuleShouldBePlayedInSoftphone that needs no CRules instance.
        /// Unlike the instance property, it also returns true when the guid has no device but
        /// matches a phone queue.
        /// </summary>
        public static Boolean GetRuleShouldBePlayedInSoftphone(String userGuid)
        {
           var userguid = userGuid;
           Boolean l_Val = false;

            CDevice l_dev = GetUserDevice(userguid);
            if (l_dev != null)
            {
                // A device that is not an unsupervised softphone gives false without reading the
                // parameter. An unsupervised softphone gives true unless ForcePBXActivation is set
                // for this user.
                l_Val = l_dev.IsSoftphoneNotSupervised;

                if (l_Val)
                {
                    l_Val = !CContext.Controllers.Parameters.GetValue<Boolean>(EParameterKeys.ForcePBXActivation, false, userguid, "");
                }

                CLogger.Debug("{0}, is Softphone = {1}, is DefaultNumber ActiveProfile {2} ={3}", userGuid, l_dev.Number, l_dev.IsSoftphoneNotSupervised, l_Val);
            }
            else
            {
                var phoneQueue = CContext.Database.Queryable<CPhoneQueue>().FirstOrDefault(obj => obj.Guid == userguid);
                l_Val = phoneQueue != null;
            }

            return l_Val;
        }


        public String UserDeviceNumber
        {
            get
            {
                // Cleared on every read, so the number is empty whenever no default device can be
                // found.
                m_userDeviceNumber = String.Empty;
                if (this.m_userDevice == null)
                    this.m_userDevice = GetUserDevice(this.m_UserGuid);

                if (this.m_userDevice != null)
                    m_userDeviceNumber = this.m_userDevice.Number;

                return m_userDeviceNumber;
            }
        }

        public Boolean IsTimeToUpdateCauseNewAdminRule
        {
            get => m_IsTimeToUpdateCauseNewAdminRule;
            set => m_IsTimeToUpdateCauseNewAdminRule = value;
        }

        public Boolean KeepRulesInCacheWhileAdminUpdateOrMultiUpdates
        {
            get => m_KeepRulesInCacheWhileAdminUpdateOrMultiUpdates;
            set => m_KeepRulesInCacheWhileAdminUpdateOrMultiUpdates = value;
        }

        
        public Boolean ForcePBXActivationForUser
        {
            get
            {
                // Read from the parameters controller on every access, with false as the default.
                // The stored field only keeps the last value read.
                m_ForcePBXActivationForUser = CContext.Controllers.Parameters.GetValue<Boolean>(EParameterKeys.ForcePBXActivation, false/*si le User n'est pas Broker*/, UserGuid, "");

                return m_ForcePBXActivationForUser;
            }
        }

        public Boolean IsUserAuthorizedToCreateWithAdminRuleParameter
        {
            get {
                // The default here is true, and every read overwrites the value the constructors
                // put in the field.
                m_IsUserAuthorizedToCreateWithAdminRuleParameter = CContext.Controllers.Parameters.GetValue<Boolean>(EParameterKeys.IsUserAuthorizedAddRule, true, UserGuid, "");

                return m_IsUserAuthorizedToCreateWithAdminRuleParameter;
            }
        }

        public Boolean IsUserAuthorizedToActivateInactivityRules
        {
            get
            {
                // Read from the parameters on every access with a default of false; nothing is
                // cached.
                Boolean l_Val = CContext.Controllers.Parameters.GetValue<Boolean>(EParameterKeys.ActivateInactivity, false, UserGuid, "");

                return l_Val;
            }
        }
        #endregion

        #endregion

        #region LE CONSTRUCTEUR

        public CRules() : base()
        {
            m_IsUserAuthorizedToCreateWithAdminRuleParameter = true;
            this.m_lastUpdate = DateTime.Now;
        }

        /// <summary>
        /// A null rules list gives an empty collection. Otherwise the rules are appended in the
        /// order given, and that order decides which rule FindTheRule returns first.
        /// </summary>
        public CRules(String guidUser, List<CRule> rules, EUserType userType = EUserType.USER) : base()
        {
            this.m_IsUserAuthorizedToCreateWithAdminRuleParameter = true;
            this.m_lastUpdate = DateTime.Now;

            m_UserGuid = guidUser;
            m_userType = userType;

            //Ajout des règles
            if (rules != null)
                rules.ForEach(AddRule);
        }
        #endregion

        #region LES METHODES

        #region Internal Method
        public CRule FindTheRule(String guidUser, DateTime dt, String caller, String caller2, ENumMapNumberType userNumberType)
        {
            // Shortcut for an incoming call with no contact phone type and no conflict resolution.
            return FindTheRule(guidUser, dt, caller, caller2, userNumberType, String.Empty, ECallDirectionType.IN, false);
        }
        public CRule FindTheRule(String guidUser, DateTime dt, String numberOfUser, String numberOfUser2, ENumMapNumberType userNumberType, String contactPhoneType, ECallDirectionType callDirection, Boolean resolveConflict)
        {
            CRule l_Rule = null;
            // Scans in list order and stops at the first applicable rule, so the list should be
            // sorted by priority first. The result is null when the list is empty or nothing
            // applies.
            for (Int32 index = 0; index < this.Count; index++)
            {
                l_Rule = this[index];
                if (CRuleIsApplicable.IsApplicable(guidUser, l_Rule, dt, numberOfUser, numberOfUser2, userNumberType, contactPhoneType, callDirection, resolveConflict))
                    break;
                else
                    l_Rule = null;
            }

            return l_Rule;
        }

        #endregion

        #region External calls

        public CRule GetRuleByGuid(String guid)
        {
            var filterGuid = guid;
            // Returns the first rule with that guid, or null if none matches.
            return this.FirstOrDefault(r => r.Guid == filterGuid);
        }

        public EError RuleMoveToRank(String guid, Int32 newpriority)
        {
            EError err = EError.NO_ERROR;
            CRule l_RuleOld;
            Boolean l_Up = false;
            int l_Oldpriority = -1;

            int l_NewIndex = -1;
            int numAdded = -1;

            IComparer<CRule> comparer;
            comparer = new CRulesSorter();

            // The list is sorted first so that positions match priorities before the target rule
            // is looked up.
            Sort(0, this.Count, comparer);

            // Recupération
            l_RuleOld = GetRuleByGuid(guid);
            if (l_RuleOld != null)
            {
                // Rules from the PHP application and DIRECT rules cannot be moved.
                if (l_RuleOld.ApplicationGuid == CTwsApplicationsGuids.PHP || l_RuleOld.RuleType == ERuleType.DIRECT)
                    return EError.ERROR_RULE_DELETE_INDEED;

                l_Oldpriority = l_RuleOld.Priority;
                // A rule with no valid priority (below 1) is treated as if it sat in the last
                // rank.
                if (l_Oldpriority < 1)
                    l_Oldpriority = Count; //Elle sera insérer sur la dn

            }

            // An unknown guid leaves the old priority at -1, which ends in
            // ERROR_RULE_PRIORITY_FORBIDDEN.
            if (l_Oldpriority >= 1)
            {
                // Determine ascending / descending
                if (newpriority <= 0 || newpriority >= Count)
                    newpriority = Count;

                if (l_Oldpriority > newpriority)
                    l_Up = false;
                else if (l_Oldpriority < newpriority)
                    l_Up = true;
                else
                    return 0;

                // The moved rule gets priority -100 and the list is re-sorted. The code then takes
                // this[0] as the moved rule, so it depends on the sorter placing the lowest
                // priority first.
                l_RuleOld.Priority = -100;
                Sort(0, this.Count, comparer);

                // Finds the rule of the same type that currently holds the target priority. Moving
                // down places the moved rule just before that rule, while moving up places it just
                // after.
                l_NewIndex = FindLastIndexRuleType(l_RuleOld.RuleType, newpriority);
                l_NewIndex = l_Up ? l_NewIndex : (l_NewIndex - 1);

                //Met la regle celon la destination
                l_RuleOld = this[0];
                l_RuleOld.Priority = newpriority;
                l_RuleOld.ToBeSaved = true;
                //////////////

                //Re affecte les rang inferieur au rang à inserer
                for (int i = 1; l_NewIndex >= 0 && i <= l_NewIndex; i++)
                {
                    l_RuleOld = this[i];
                    numAdded = i;
                    if (l_RuleOld.Priority != numAdded)
                    {
                        l_RuleOld.Priority = numAdded;
                        l_RuleOld.ToBeSaved = true;
                    }
                }

                //Re affecte les rang superieur au rang à inserer
                numAdded = newpriority;
                // Rules after the insertion point are numbered from newpriority + 1 upward.
                // Example: moving D from 4 to 2 gives D A B C with the target B at index 2, so
                // l_NewIndex is 1. A becomes 1, B becomes 3 and C becomes 4. If no rule of that
                // type held the target priority, l_NewIndex is negative and both loops are
                // skipped.
                for (int i = l_NewIndex + 1; l_NewIndex >= 0 && i < Count; i++)
                {
                    l_RuleOld = this[i];
                    if (l_RuleOld.Priority != (numAdded + 1))
                    {
                        l_RuleOld.Priority = numAdded + 1;
                        l_RuleOld.ToBeSaved = true;
                    }
                    numAdded++;
                }

                // This final sort puts the list back into the new priority order. Only rules whose
                // priority changed, plus the moved rule, are flagged ToBeSaved.
                Sort(0, this.Count, comparer);
            }
            else
                err = EError.ERROR_RULE_PRIORITY_FORBIDDEN;

            return err;
        }
        
        private Int32 FindLastIndexRuleType(ERuleType ruleType, Int32 newpriority)
        {
            // Returns -1 when no rule of the given type has exactly that priority.
            return FindLastIndex(r => (r.RuleType == ruleType && r.Priority == newpriority));
        }
        #endregion
        #endregion

        private void AddRule(CRule rule)
        {
            base.Add(rule);

        }
    }

}
