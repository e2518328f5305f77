/*
 * Tests the rules controller's profile and rule jobs against a database that TestContext.Fresh
 * resets at the start of each test. Rule and Profile save rows straight through CContext.Database
 * and assert each save succeeded, so a broken setup stops the test before the controller is
 * called. Each test then calls one controller method and checks both its returned result and the
 * stored rows read back through Queryable, because several jobs change rules or profiles other
 * than the one they were given.
 */
using System;
using System.Linq;
using TWS_Constants;
using TWS_Context;
using TWS_Database;
using Xunit;

namespace TWS_Server.Tests
{
    /// <summary>The rules controller's jobs (007_RalvaNex), through CContext.Controllers.Rules over a fresh database.</summary>
    public class RulesControllerTests
    {
        /// <summary>
        /// A fresh guid per owner keeps each test's rows apart by user or domain.
        /// </summary>
        private static string NewGuid() => Guid.NewGuid().ToString();

        /// <summary>
        /// Saves an activated, user-type, unconditional rule for the owner, ranked by priority and
        /// named "r" plus that priority; set runs before the save so a test's changes reach the
        /// stored row, and a null set keeps these defaults.
        /// </summary>
        private static CRule Rule(string owner, int priority, Action<CRule> set = null)
        {
            var rule = new CRule { Name = "r" + priority, UserGuid = owner, ApplicationGuid = CTwsApplicationsGuids.PHP, RuleType = ERuleType.User, Priority = priority,
                ActivationState = ERuleActivationState.Activated, ForwardType = EForwardType.TYPE_UNCONDITIONAL, ForwardNumber = "200" };
            set?.Invoke(rule);
            Assert.True(CContext.Database.Save(rule).Ok);
            return rule;
        }

        /// <summary>
        /// The active flag sets both IsActive and IsDefault, so an active profile made here is also
        /// the user's default one.
        /// </summary>
        private static CProfile Profile(string user, bool active, params string[] rulesGuids)
        {
            var profile = new CProfile { UserGuid = user, IsActive = active, IsDefault = active, RulesGuids = rulesGuids.ToList() };
            Assert.True(CContext.Database.Save(profile).Ok);
            return profile;
        }

        [Fact]
        public void Profiles_SaveListActivateAndDelete_TheDefaultIsRefused()
        {
            TestContext.Fresh();
            string user = NewGuid();
            var rules = CContext.Controllers.Rules;

            // The user has no profile yet, and the count of 2 just below shows that saving the
            // first one also creates a default profile beside it.
            var saved = rules.SaveProfile(user, new CProfile { OutNumber = "0600" });
            Assert.True(saved.Ok, saved.ErrorMessage);
            var profiles = rules.GetProfiles(user).Result;
            Assert.Equal(2, profiles.Length);
            // Saving with the same Guid under another user must be refused and leave the first
            // user's OutNumber at 0600.
            Assert.False(rules.SaveProfile(NewGuid(), new CProfile { Guid = saved.Result.Guid, OutNumber = "0700" }).Ok);
            Assert.Equal("0600", rules.GetProfiles(user).Result.Single(p => p.Guid == saved.Result.Guid).OutNumber);
            string defaultGuid = profiles.Single(p => p.IsDefault).Guid;
            // Before any switch the default profile, not the newly saved one, is the active one.
            Assert.Equal(defaultGuid, rules.GetActiveProfile(user).Result.Guid);

            Assert.True(rules.SetActiveProfile(user, saved.Result.Guid).Ok);
            Assert.Equal(saved.Result.Guid, rules.GetActiveProfile(user).Result.Guid);

            // Deleting the active profile falls back to the default; deleting the default itself
            // is refused, and it stays as the user's only profile.
            Assert.True(rules.DeleteProfile(user, saved.Result.Guid).Ok);
            Assert.Equal(defaultGuid, rules.GetActiveProfile(user).Result.Guid);
            Assert.False(rules.DeleteProfile(user, defaultGuid).Ok);
            Assert.Equal(defaultGuid, rules.GetProfiles(user).Result.Single().Guid);
        }

        [Fact]
        public void SetActiveProfile_ActivatesTheProfilesRulesOnly()
        {
            TestContext.Fresh();
            string user = NewGuid();
            // inOld starts activated and sits in the active profile; inNew starts deactivated and
            // sits only in the inactive next profile.
            var inOld = Rule(user, 1);
            var inNew = Rule(user, 2, r => r.ActivationState = ERuleActivationState.Desactivated);
            Profile(user, true, inOld.Guid);
            var next = Profile(user, false, inNew.Guid);

            // Switching to next must swap the stored states, so inOld is deactivated and inNew
            // activated, and the result lists only next's rules.
            var result = CContext.Controllers.Rules.SetActiveProfile(user, next.Guid);

            Assert.True(result.Ok, result.ErrorMessage);
            Assert.Equal(new[] { inNew.Guid }, result.Result.Rules.Select(r => r.Guid));
            var stored = CContext.Database.Queryable<CRule>().ToDictionary(r => r.Guid, r => r.ActivationState);
            Assert.Equal(ERuleActivationState.Desactivated, stored[inOld.Guid]);
            Assert.Equal(ERuleActivationState.Activated, stored[inNew.Guid]);
        }

        [Fact]
        public void DeleteAdminRules_DeletesTheDomainsRulesNoLongerGivenToIt_AndTakesThemOutOfProfiles()
        {
            TestContext.Fresh();
            string domain = NewGuid(), user = NewGuid();
            // kept names its own domain in AdminAuthorizations, gone1 names only a user, and gone2
            // names nobody and is deactivated; only kept is expected to survive.
            var kept = Rule(domain, 1, r => { r.RuleType = ERuleType.Admin; r.ApplicationGuid = CTwsApplicationsGuids.RUL; r.AdminAuthorizations.Add(domain); });
            var gone1 = Rule(domain, 2, r => { r.RuleType = ERuleType.Admin; r.ApplicationGuid = CTwsApplicationsGuids.RUL; r.AdminAuthorizations.Add(user); });
            var gone2 = Rule(domain, 3, r => { r.RuleType = ERuleType.Admin; r.ApplicationGuid = CTwsApplicationsGuids.RUL; r.ActivationState = ERuleActivationState.Desactivated; });
            // gone1 sits in a user's profile so the test can check that its guid is also taken out
            // of that profile.
            var profile = Profile(user, true, gone1.Guid);

            var result = CContext.Controllers.Rules.DeleteAdminRules(CTwsApplicationsGuids.RUL, domain);

            Assert.True(result.Ok, result.ErrorMessage);
            Assert.Equal(new[] { kept.Guid }, result.Result.Select(r => r.Guid));
            Assert.Equal(new[] { kept.Guid }, CContext.Database.Queryable<CRule>().Select(r => r.Guid));
            Assert.Empty(CContext.Database.Queryable<CProfile>().Single(p => p.Guid == profile.Guid).RulesGuids);
        }

        [Fact]
        public void DeleteAdminRule_DeletesTheRuleAndRanksTheOthersAgain()
        {
            TestContext.Fresh();
            string domain = NewGuid();
            // Both rules share this admin setup and differ only in priority.
            Action<CRule> admin = r => { r.RuleType = ERuleType.Admin; r.ApplicationGuid = CTwsApplicationsGuids.RUL; };
            var first = Rule(domain, 1, admin);
            var second = Rule(domain, 2, admin);

            // Deleting the priority 1 rule leaves the priority 2 rule, which must be renumbered to
            // 1 so it takes the freed first rank.
            var result = CContext.Controllers.Rules.DeleteAdminRule(CTwsApplicationsGuids.RUL, domain, first.Guid);

            Assert.True(result.Ok, result.ErrorMessage);
            var left = CContext.Database.Queryable<CRule>().Single();
            Assert.Equal(second.Guid, left.Guid);
            Assert.Equal(1, left.Priority);
        }

        [Fact]
        public void SetOutNumberInProfile_StoresItAndKeepsTheRulesActivatedOnIt()
        {
            TestContext.Fresh();
            string user = NewGuid();
            // Only onOut is flagged for activation on a custom out number; the plain priority 2
            // rule is kept out of the profile.
            var onOut = Rule(user, 1, r => r.ActivationOnCustomOut = true);
            Rule(user, 2);
            var profile = Profile(user, true, onOut.Guid);

            var result = CContext.Controllers.Rules.SetOutNumberInProfile(user, profile.Guid, "0611");

            Assert.True(result.Ok, result.ErrorMessage);
            Assert.Equal("0611", CContext.Database.Queryable<CProfile>().Single(p => p.Guid == profile.Guid).OutNumber);
            Assert.Equal(new[] { onOut.Guid }, result.Result.Rules.Select(r => r.Guid));
            Assert.Equal(new[] { onOut.Guid }, CContext.Controllers.Rules.GetUserRulesActivatedOnOutNumber(user).Select(r => r.Guid));
            // An empty out number is refused, with the Empty_value_out error name as the message.
            Assert.Equal(EError.Empty_value_out.ToString(), CContext.Controllers.Rules.SetOutNumberInProfile(user, profile.Guid, "").ErrorMessage);
        }

        [Fact]
        public void GetActiveProfile_SyncsTheProfilesRules()
        {
            TestContext.Fresh();
            string user = NewGuid();
            // inProfile ranks 2 and other ranks 1, so profile membership, not priority, decides
            // the split; the profile also holds a random guid with no rule behind it.
            var inProfile = Rule(user, 2);
            var other = Rule(user, 1);
            var profile = Profile(user, true, inProfile.Guid, NewGuid());

            // Reading the active profile syncs it: the unknown guid is dropped from the stored
            // RulesGuids, and the user's rules outside the profile come back in RulesDisabled.
            var synced = CContext.Controllers.Rules.GetActiveProfile(user).Result;

            Assert.Equal(new[] { inProfile.Guid }, synced.Rules.Select(r => r.Guid));
            Assert.Equal(new[] { other.Guid }, synced.RulesDisabled.Select(r => r.Guid));
            Assert.Equal(new[] { inProfile.Guid }, CContext.Database.Queryable<CProfile>().Single(p => p.Guid == profile.Guid).RulesGuids);
        }

        [Fact]
        public void FindTheRuleForRULScript_FindsTheRuleThatAppliesByTimeCallerAndNumberType()
        {
            TestContext.Fresh();
            string user = NewGuid();
            DateTime now = DateTime.Now, yesterday = now.AddDays(-1);
            // The date window runs one hour either side of yesterday, so it covers the second
            // lookup's time but not now.
            var onlyYesterday = Rule(user, 1, r => { r.IsDateFiltered = true; r.DateStart = yesterday.AddHours(-1); r.DateEnd = yesterday.AddHours(1); });
            var fromCaller = Rule(user, 2, r => { r.RuleFiltersInclude.Add("100"); r.NumberType = ENumMapNumberType.External; });
            // A deactivated rule with no filters would match every lookup if it were active; no
            // lookup below may return it.
            Rule(user, 3, r => r.ActivationState = ERuleActivationState.Desactivated);
            var controller = CContext.Controllers.Rules;

            // At now onlyYesterday's window is closed, so fromCaller, priority 2, is the match.
            Assert.Equal(fromCaller.Guid, controller.FindTheRuleForRULScript(user, now, "100", "", ENumMapNumberType.External).Result?.Guid);
            // At yesterday both rules match, because fromCaller has no date filter, and
            // onlyYesterday wins with priority 1.
            Assert.Equal(onlyYesterday.Guid, controller.FindTheRuleForRULScript(user, yesterday, "100", "", ENumMapNumberType.External).Result?.Guid);
            // A caller outside the include filter, the wrong number type, or fromCaller's guid
            // passed in the last argument each leave no rule at all.
            Assert.Null(controller.FindTheRuleForRULScript(user, now, "101", "", ENumMapNumberType.External).Result);
            Assert.Null(controller.FindTheRuleForRULScript(user, now, "100", "", ENumMapNumberType.Internal).Result);
            Assert.Null(controller.FindTheRuleForRULScript(user, now, "100", "", ENumMapNumberType.External, new[] { fromCaller.Guid }).Result);
        }

        [Fact]
        public void GetOfficialForwardNumber_VoicemailThenTheContactsPhoneThenTheRulesNumber()
        {
            TestContext.Fresh();
            // The contact's work phone has a formatted Value and a RawValue; the forward number is
            // expected to be the RawValue.
            var contact = new CContact { Phones = new[] { new CContactInfo { Type = EContactInfoType.EContactInfoType_Work, Value = "+33 1 02", RawValue = "0102" } }.ToList() };
            CContext.Database.Save(contact);
            var controller = CContext.Controllers.Rules;

            // With the last flag true the Voicemail global name wins over the contact; with it
            // false the contact's work phone is used, and an unknown contact guid falls back to
            // the rule's number 300.
            Assert.Equal(ETWSGlobalName.Voicemail.ToString(), controller.GetOfficialForwardNumber(null, contact.Guid, "c", "300", "EContactInfoType_Work", true));
            Assert.Equal("0102", controller.GetOfficialForwardNumber(null, contact.Guid, "c", "300", "EContactInfoType_Work", false));
            Assert.Equal("300", controller.GetOfficialForwardNumber(null, NewGuid(), "c", "300", "EContactInfoType_Work", false));
        }
    }
}
