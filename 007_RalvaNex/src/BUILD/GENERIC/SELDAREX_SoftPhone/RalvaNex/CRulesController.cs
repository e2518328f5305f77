/*
 * Keeps a user's stored profile in step with their rule set and, around that, picks the
 * application a rule is delivered by, compares two rule sets, builds a replacement set from deny
 * rules and loads a user's rules. SyncProfileRules prunes rules without a role, matches the
 * profile's RulesGuids to the remaining rules, splits them into active and disabled lists and may
 * trigger a PABX refresh. FindRulesForUser queries rules by profile and application, and
 * AllRulesMatch and CreateOrReuseRules compare and rebuild sets from deny rules. All persistence
 * goes through CContext.Database, and role-less rule removal runs under the shared database lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TWS_Logger;
using TWS_Context;
using TWS_Constants;
using TWS_Database;
using TWS_Interfaces;

namespace RalvaNex
{
	public partial class CRulesController : IRulesController
	{
		/// <summary>
		/// Returns the profile whose Guid equals _UserGuid, with Rules and RulesDisabled filled
		/// from _rules, or null when no such profile exists; _rules itself is pruned and sorted
		/// along the way.
		/// </summary>
		private CProfile SyncProfileRules(string _UserGuid, CRules _rules, Boolean _disable_rule = true)
		{
			var _disabled_rules = _rules.ToList();
			var _copied_rules = (List<CRule>)null;
			var _is_forwarding_rule_profile_updated = false;
			if (_rules != null && _rules.Count > 0)
			{
				// Only for users lacking the admin rule parameter: rules with no UserRoleGuid are
				// detached from every profile, then each remaining rule flagged ToBeSaved is
				// persisted.
				if (!_rules.IsUserAuthorizedToCreateWithAdminRuleParameter)
				{
					var _rules_without_role = _rules.Where(rule => (string.IsNullOrEmpty(rule.UserRoleGuid))).ToList();
					if (_rules_without_role != null && _rules_without_role.ToList().Count() > 0)
					{
						var _role_rule_guids = _rules_without_role.Select(rule => rule.Guid);
						if (_role_rule_guids != null && _role_rule_guids.ToList().Count() > 0)
						{
							// The lock spans both the profile-wide removal and the custom contact
							// update, so they run together with other work on the same lock
							// object.
							lock (_get_database_lock_object())
							{
								var _result = CContext.Controllers.User.RemoveRulesFromAllProfile(_rules.UserGuid, _role_rule_guids.ToArray());
								if (_result == EError.NoError)
								{
									// Rules leave the in-memory list only when the database
									// removal reported NoError; otherwise they stay and are still
									// matched below.
									_rules_without_role.ToList().ForEach(rule => _rules.Remove(rule)); // remove rules without roles from the saved list
								}
								_update_custom_contact_rule_(_rules, _rules.UserGuid);
							}
						}
					}
					foreach (var _rule in _rules)
					{
						if (_rule.ToBeSaved)
							CContext.Database.Save(_rule);
					}
				}

				// Sorted here so the Rules and RulesDisabled lists built later keep the
				// RuleComparer order.
				_rules.Sort(RuleComparer);
			}

			// Despite its name, this snapshot holds every rule left after pruning, not only
			// disabled ones.
			_disabled_rules = _rules.ToList();
			var _profile_triggered = CContext.Database.Queryable<CProfile>().FirstOrDefault(_p => _p.Guid == _UserGuid);
			if (_profile_triggered != null)
			{
				var _is_profile_updated = false;
				// The All check skips the loop when every stored guid still has a matching rule;
				// otherwise stale guids are dropped.
				if (_profile_triggered.RulesGuids != null && _profile_triggered.RulesGuids.Count > 0 && _disabled_rules != null && !_profile_triggered.RulesGuids.All(_rule_guid => _disabled_rules.FirstOrDefault(_rule => _rule.Guid == _rule_guid) != null))
				{
					// Walking from the end means a removal never shifts an entry not yet visited.
					for (int i = _profile_triggered.RulesGuids.Count - 1; i >= 0; i--) // should do from end to le beginning
					{
						if (_disabled_rules.FirstOrDefault(_rule => _rule.Guid == _profile_triggered.RulesGuids[i]) == null)
						{
							_profile_triggered.RulesGuids.Remove(_profile_triggered.RulesGuids[i]);
							_is_profile_updated = true;
						}
					}
				}
				if (_disabled_rules != null)
				{
					// Rules missing from RulesGuids are added only if they are DisableRule rules
					// of the RUL application; other missing rules stay out and end up in
					// RulesDisabled.
					if (_profile_triggered.RulesGuids == null || !_disabled_rules.All(_disabled => (!string.IsNullOrEmpty(_profile_triggered.RulesGuids.FirstOrDefault(_current_rule_guid => _current_rule_guid == _disabled.Guid)))))
					{
						foreach (var _rule in _disabled_rules)
						{
							if (_profile_triggered.RulesGuids == null || string.IsNullOrEmpty(_profile_triggered.RulesGuids.FirstOrDefault(_current_rule_guid => _current_rule_guid == _rule.Guid)))
							{
								if (_rule.RuleType == ERuleType.DisableRule && _rule.ApplicationGuid == CTwsApplicationsGuids.RUL)
								{
									if (_profile_triggered.RulesGuids == null)
										_profile_triggered.RulesGuids = new List<string>();
									_profile_triggered.RulesGuids.Add(_rule.Guid);
									_is_profile_updated = true;
								}
							}
						}
					}
				}

				// Saved only when the pruning or the additions above changed RulesGuids.
				if (_is_profile_updated)
					CContext.Database.Save(_profile_triggered);

				if (_profile_triggered.RulesGuids != null && _profile_triggered.RulesGuids.Count > 0 && _disabled_rules != null && _disabled_rules.Count > 0)
				{
					if (_disable_rule)
					{
						// With _disable_rule set, each DisableRule owned by no profile or by this
						// one is made active; these additions come after the save above and set
						// the flag that triggers the PABX refresh.
						var _rule_collection = _disabled_rules.Where(_current_rule => (_current_rule.RuleType == ERuleType.DisableRule && ((string.IsNullOrEmpty(_current_rule.OwnerForProfileGuid)) || _current_rule.OwnerForProfileGuid == _profile_triggered.Guid)));
						if (_rule_collection != null && _rule_collection.ToList().Count() > 0)
						{
							_rule_collection.ToList().ForEach(delegate (CRule _applicable_rule)
							{
								var _rule_count = _profile_triggered.RulesGuids.Where(delegate (string _active_rule_guid)
								{
									if (_applicable_rule.Guid == _active_rule_guid)
										return true;

									return false;
								}).Count();
								if (_rule_count == 0)
								{
									_profile_triggered.RulesGuids.Add(_applicable_rule.Guid);
									_is_forwarding_rule_profile_updated = true;
								}
							});
						}
					}

					// Splits the rules by membership: with rules A, B, C and RulesGuids {A, C},
					// Rules becomes [A, C] and RulesDisabled [B].
					_profile_triggered.Rules = new List<CRule>((from _disabled_rule in _disabled_rules where _profile_triggered.RulesGuids.Contains(_disabled_rule.Guid) select _disabled_rule));
					_profile_triggered.RulesDisabled = _disabled_rules.Where(_disabled_rule => !_profile_triggered.RulesGuids.Contains(_disabled_rule.Guid)).ToList();
				}
				else if (_profile_triggered.RulesGuids == null || _profile_triggered.RulesGuids.Count == 0)
				{
					// With no active guids, only DisableRule rules are listed as disabled and
					// Rules is not reassigned.
					if (_disabled_rules != null && _disabled_rules.Count > 0)
					{
						_profile_triggered.RulesDisabled = _disabled_rules.Where(_current_rule => _current_rule.RuleType == ERuleType.DisableRule).ToList();
					}
				}

				if (_profile_triggered.Rules != null && _profile_triggered.Rules.Count > 0)
				{
					// The list is rebuilt because _set_rule_timezone_data_ takes each rule by ref
					// and may hand back a different object; the rebuilt list holds what it
					// returns.
					_copied_rules = new List<CRule>();
					_profile_triggered.Rules.ForEach(delegate (CRule _rule)
					{
						_set_rule_timezone_data_(ref _rule);
						_copied_rules.Add(_rule);
					});
					_profile_triggered.Rules = _copied_rules;
				}
				if (_profile_triggered.RulesDisabled != null && _profile_triggered.RulesDisabled.Count > 0)
				{
					_copied_rules = new List<CRule>();
					_profile_triggered.RulesDisabled.ForEach(delegate (CRule _rule)
					{
						_set_rule_timezone_data_(ref _rule);
						_copied_rules.Add(_rule);
					});
					_profile_triggered.RulesDisabled = _copied_rules;
				}

				// When not disabling, the spam flag is cleared on every active rule.
				if (!_disable_rule)
				{
					if(_profile_triggered.Rules != null && _profile_triggered.Rules.Count > 0)
						_profile_triggered.Rules.ForEach(_rule => _rule.IsRuleSpam = false);
				}

				if (_profile_triggered.RulesDisabled != null && _profile_triggered.RulesDisabled.Count > 0)
				{
					// Each disabled rule is passed to _remove_user_guid_to_rule_.
					_profile_triggered.RulesDisabled.ForEach(_rule => _remove_user_guid_to_rule_(_rule));
				}

				if (_is_forwarding_rule_profile_updated)
				{
					// Runs only if a DisableRule was added at the forwarding step, for the CAL
					// application.
					_RefreshRulesForPABXSipProfile(CTwsApplicationsGuids.CAL, _UserGuid, _profile_triggered.UserGuid, _disable_rule);
				}

				if (_rules.RuleShouldBePlayedInSoftphone && !_is_user_an_sip_peer_user(_rules.UserGuid))
				{
					// Marks every remaining rule for softphone playback when the set asks for it
					// and the user is not a SIP peer.
					_disabled_rules.ForEach(_rule => _rule.IsSoftphone = true);
				}
			}

			return _profile_triggered;
		}

		/// <summary>
		/// Returns an empty string for a null rule, PHP when the rule is simple enough for the PBX,
		/// and RUL otherwise.
		/// </summary>
		private String ResolveRuleApplication(CRule _rule, EPbxType _pbx_type)
		{
			var _application_guid = CTwsApplicationsGuids.RUL;
			if(_rule == null)
			{
				return String.Empty;
			}

			// Softphone playback counts as on if either the per-user parameter or CRules says so.
			bool _rule_should_be_played_in_softphone = CContext.Controllers.Parameters.GetValue<Boolean>(CParametersId.ASTERISK_PLAY_RULES_IN_SOFTPHONE.Id, false, _rule.UserGuid, "softphone") || CRules.GetRuleShouldBePlayedInSoftphone(_rule.UserGuid);
			// PHP needs all of: no softphone playback, no include or exclude filters, a forward
			// media file that is null or empty, or else voicemail forwarding for a user authorized
			// for MAL, no date filter, not a DisableRule, and a forward type the PBX type can
			// handle.
			if (!_rule_should_be_played_in_softphone && (_rule.RuleFiltersExclude == null || _rule.RuleFiltersExclude.Count == 0) &&
				(_rule.RuleFiltersInclude == null || _rule.RuleFiltersInclude.Count == 0) && (_rule.ForwardMediaFile == null || string.IsNullOrEmpty(_rule.ForwardMediaFile.ApplicationGuid)
				 && string.IsNullOrEmpty(_rule.ForwardMediaFile.OwnerGuid) && string.IsNullOrEmpty(_rule.ForwardMediaFile.Path)
				 && string.IsNullOrEmpty(_rule.ForwardMediaFile.URL) && _rule.ForwardMediaFile.MediaType == EMediaSELDAREXType.NONE
				  || ((_rule.ForwardToVoiceMail || _rule.ForwardNumber == ETWSGlobalName.ASTERISK_VOICEMAIL.ToString())
				   && (!string.IsNullOrEmpty(_rule.UserGuid) && CContext.Controllers.Authorizations.IsUserAuthorizedToApplication(CTwsApplicationsGuids.MAL, _rule.UserGuid )))) &&
				(!_rule.IsDateFiltered && _rule.RuleType != ERuleType.DisableRule && ERuleForwardPBXLimit.IsForwardAbleOnPBX(_rule.ForwardType, _pbx_type))
				)
			{
				_application_guid = CTwsApplicationsGuids.PHP;
			}
			CLogger.Info("_get_application_guid_for_rule, fRuleGuid: {0}, fUserGuid: {1}, fShouldBePlayedInSoftphone: {2}, fApplication: {3}", _rule.Guid, _rule.UserGuid, _rule_should_be_played_in_softphone, _application_guid);
			return _application_guid;
		}

		/// <summary>
		/// Returns true when both inputs are null or both empty; a null set paired with an empty
		/// one, in either order, returns false.
		/// </summary>
		private bool AllRulesMatch(CRules _rules, CRule[] _deny_rules)
		{
			bool _should_create = true;

			if ((_rules == null && _deny_rules == null) || (_rules != null && _rules.Count == 0 && _deny_rules != null && _deny_rules.Length == 0))
			{
				_should_create = true;
			}
			else if (_rules != null && _rules.Count > 0 && _deny_rules != null && _deny_rules.Length > 0)
			{
				// Both directions must match by Guid: each non-DisableRule rule needs a deny rule,
				// and each deny rule needs a rule, including DisableRule ones.
				_should_create &= (_rules.Where(_rule => _rule.RuleType != ERuleType.DisableRule).All(_rule => _deny_rules.Any(_deny_rule => _deny_rule.Guid == _rule.Guid)));
				if (_should_create)
				{
					_should_create &= (_deny_rules.ToList().All(_deny_rule => _rules.Any(_rule => _rule.Guid == _deny_rule.Guid)));
				}
			}
			else
			{
				if (_rules != null && _rules.Count > 0)
				{
					if (_deny_rules == null || _deny_rules.Length == 0)
					{
						// With no deny rules the answer is true only if no non-DisableRule rule
						// forwards to anything but VM or NONE.
						_should_create &= !(_rules.Any(_rule => _rule.RuleType != ERuleType.DisableRule && (_rule.ForwardType != EForwardType.VM && _rule.ForwardType != EForwardType.NONE)));
					}
					else
					{
						_should_create = false;
					}
				}
				else
				{
					_should_create = false;
				}
			}
			return _should_create;
		}

		/// <summary>
		/// Builds a new SIP rule set from the deny rules, or an empty one, and releases media files
		/// held by the old rules; any exception is logged and the original set is returned.
		/// </summary>
		private CRules CreateOrReuseRules(string _user_guid, CRules _rules, CRule[] _deny_rules)
		{
			var _original_rules = _rules;
			try
			{
				var _new_rules = (CRules)null;
				if (_deny_rules != null && _deny_rules.Length > 0)
				{
					_new_rules = new CRules(_user_guid, _deny_rules.ToList(), EUserType.SIP);
				}
				else
				{
					_new_rules = new CRules();
				}

				if(_new_rules != null)
				{
					if(_new_rules.Count > 0)
					{
						// Only a non-empty new set gets its CustomContact forwarding rules' dates
						// and profile updated.
						_update_only_forwarding_rule_date_and_profile_entity(_new_rules, ERuleType.CustomContact);
					}

					// Each media file referenced by an old rule is looked up, cleared of its user
					// guid and last-used flag, and saved; missing files are skipped.
					_rules.Where(_rule => _rule.ForwardMediaFile != null && !string.IsNullOrEmpty(_rule.ForwardMediaFile.Guid)).Select(_rule => _rule.ForwardMediaFile.Guid).ToList().ForEach(delegate (string _media_file_guid)
					{
						var _media_file = TWS_Context.CContext.Database.Queryable<TWS_Database.CCustomMediaFiles>().FirstOrDefault(_current_media_file => _current_media_file.Guid == _media_file_guid);
						if (_media_file != null)
						{
							TWS_Logger.CLogger.Info("_rules_with_forwarding_rules > Reset media file (remove user guid and deflag as last used media) {0}", _media_file.Guid);
							_media_file.ResetIsLastMediaFileUsed();
							_media_file.ResetUserGuid();
							TWS_Context.CContext.Database.Save(_media_file);
						}
					});

					_new_rules.ToList().ForEach(delegate (TWS_Database.CRule _rule)
					{
						// Every new rule inherits the spam flag of the set it replaces.
						_rule.IsRuleSpam = _original_rules.IsRuleSpam;
					});
				}
				return _new_rules;
			}
			catch (Exception ex)
			{
				CLogger.Error(ex);
			}

			return _original_rules;
		}

		/// <summary>
		/// Here _user_guid selects the application: CAL reads the profile's PHP rules, plus RUL
		/// rules for SIP peers or softphone users, and any other value must equal the rule's
		/// ApplicationGuid.
		/// </summary>
		private CRules FindRulesForUser(string _user_guid, string _profile_id, Boolean _disable_rule)
		{
			CLogger.Info("_profile_for_id: userGuid [{0}], profileGuid [{1}], disableRule [{2}]", _user_guid, _profile_id, _disable_rule);
			try
			{
				var _triggered_rules = (CRules)null;
				// Guid.Parse throws on a malformed or null profile id, which the catch turns into
				// a logged error and a null result.
				Guid.Parse(_profile_id);
				IEnumerable<CRule> _rules = null;
				if (_user_guid == TWS_Constants.CTwsApplicationsGuids.CAL)
				{
					if(_is_user_an_sip_peer_user(_profile_id) || CRules.GetRuleShouldBePlayedInSoftphone(_profile_id))
					{
						_rules = CContext.Database.Queryable<CRule>().Where
							(
								_current_rule => (
										(_current_rule.UserGuid == _profile_id && (_current_rule.ApplicationGuid == TWS_Constants.CTwsApplicationsGuids.PHP)) ||
										(_current_rule.UserGuid == _profile_id && _current_rule.ApplicationGuid == CTwsApplicationsGuids.RUL)
									)
								);
					}
					else
					{
						_rules = CContext.Database.Queryable<CRule>().Where
							(
								_current_rule => (_current_rule.UserGuid == _profile_id && _current_rule.ApplicationGuid == CTwsApplicationsGuids.PHP)
							);
					}
				}
				else
				{
					_rules = CContext.Database.Queryable<CRule>().Where
						(
							_current_rule => (_current_rule.UserGuid == _profile_id && _current_rule.ApplicationGuid == _user_guid)
						);
				}
				
				// Returns null rather than an empty set when the query finds no rules.
				if (_rules != null && _rules.ToList().Count() > 0)
				{
					CLogger.Info("_profile_for_id: user has rules in DB altogether");
					_triggered_rules = new CRules(_profile_id, _rules.ToList(), TWS_Constants.EUserType.SIP);
				}
				return _triggered_rules;
			}
			catch (Exception ex)
			{
				CLogger.Error(ex);
				return null;
			}
		}
	}
}
