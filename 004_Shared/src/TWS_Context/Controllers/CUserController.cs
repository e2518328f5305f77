using System.Collections.Generic;
using System.Linq;
using TWS_Constants;
using TWS_Database;

namespace TWS_Context
{
    public static partial class CContext
    {
        public static partial class Controllers
        {
            public static CUserController User { get; } = new CUserController();
        }
    }

    /// <summary>A user's profiles.</summary>
    public class CUserController
    {
        /// <summary>The user's active profile, null when none is active.</summary>
        public CProfile GetActiveProfile(string userGuid)
        {
            return CContext.Database.Queryable<CProfile>().FirstOrDefault(p => p.UserGuid == userGuid && p.IsActive);
        }

        /// <summary>The user's profiles, the default one made first when the user has none.</summary>
        /// <summary>The number the user's calls go out to now: the active profile's OutNumber (null when none).</summary>
        public string GetActualOutNumber(string userGuid)
        {
            return GetActiveProfile(userGuid)?.OutNumber;
        }

        public CProfile[] GetProfiles(string userGuid)
        {
            GetDefaultProfile(userGuid);
            return CContext.Database.Queryable<CProfile>().Where(p => p.UserGuid == userGuid).ToArray();
        }

        /// <summary>The user's default profile; made (and made active when no profile is) when the user has none.</summary>
        public CProfile GetDefaultProfile(string userGuid)
        {
            var profile = CContext.Database.Queryable<CProfile>().FirstOrDefault(p => p.UserGuid == userGuid && p.IsDefault);
            if (profile == null)
            {
                profile = new CProfile { UserGuid = userGuid, IsDefault = true, IsActive = GetActiveProfile(userGuid) == null, RulesGuids = new List<string>() };
                CContext.Database.Save(profile);
            }
            return profile;
        }

        /// <summary>Stores a profile of the user (a new one becomes the user's); whether it is active or default stays as stored.</summary>
        public CResult<CProfile> SaveProfile(string userGuid, CProfile profile)
        {
            var result = new CResult<CProfile>();
            var stored = CContext.Database.Queryable<CProfile>().FirstOrDefault(p => p.Guid == profile.Guid);
            if (string.IsNullOrEmpty(profile.UserGuid)) profile.UserGuid = stored?.UserGuid ?? userGuid;
            profile.IsActive = stored?.IsActive ?? false;
            profile.IsDefault = stored?.IsDefault ?? false;
            var saved = CContext.Database.Save(profile);
            result.ErrorMessage = saved.ErrorMessage;
            if (saved.Ok) result.Result = profile;
            return result;
        }

        /// <summary>Makes one of the user's profiles the active one.</summary>
        public CResult<CProfile> SetActiveProfile(string userGuid, string profileGuid)
        {
            var result = new CResult<CProfile>();
            var profiles = CContext.Database.Queryable<CProfile>().Where(p => p.UserGuid == userGuid).ToList();
            var profile = profiles.FirstOrDefault(p => p.Guid == profileGuid);
            if (profile == null)
            {
                result.ErrorMessage = "This profile isn't yours.";
                return result;
            }
            foreach (var p in profiles.Where(p => p.IsActive != (p == profile)))
            {
                p.IsActive = p == profile;
                var saved = CContext.Database.Save(p);
                if (!saved.Ok) result.ErrorMessage = saved.ErrorMessage;
            }
            if (result.Ok) result.Result = profile;
            return result;
        }

        /// <summary>Deletes one of the user's profiles; a default profile is never deleted.</summary>
        public CResult DeleteProfile(string userGuid, string profileGuid)
        {
            var profile = CContext.Database.Queryable<CProfile>().FirstOrDefault(p => p.Guid == profileGuid && p.UserGuid == userGuid);
            if (profile == null) return new CResult { ErrorMessage = "This profile isn't yours." };
            if (profile.IsDefault) return new CResult { ErrorMessage = "Impossble to delete a default profile." };
            return CContext.Database.Delete<CProfile>(profileGuid);
        }

        /// <summary>Takes the rules out of every profile of the user.</summary>
        public EError RemoveRulesFromAllProfile(string userGuid, string[] rulesGuids)
        {
            var error = EError.NoError;
            foreach (var profile in CContext.Database.Queryable<CProfile>().Where(p => p.UserGuid == userGuid && p.RulesGuids != null).ToList())
            {
                if (profile.RulesGuids.RemoveAll(rulesGuids.Contains) > 0 && !CContext.Database.Save(profile).Ok)
                    error = EError.Error_saving_rules;
            }
            return error;
        }
    }
}
