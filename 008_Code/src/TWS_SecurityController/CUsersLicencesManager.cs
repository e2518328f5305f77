/*
 * Keeps per-user licence records in step with group and application authorizations, and decides
 * whether a grant would exceed the available licence counts. Each public operation that changes
 * licences first reloads the cached CUserLicence list from the database and edits the in-memory
 * records, marking them HasChanged. It then either saves the changed records or, when a licence
 * limit would be exceeded, reloads the list to throw the edits away. Group guids are expanded to
 * their member users, and a user's applications are the licenced applications authorized to the
 * user directly or through any of the user's groups. Errors are logged and swallowed, and the
 * boolean checks return false on error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using TWS_Constants;
using TWS_Database;
using TWS_Interfaces;

namespace TWS_SecurityController
{
    public class CUsersLicencesManager
    {
        /// <summary>
        /// Created lazily on first access to Instance, so the cached licence list lives in this one
        /// object and is shared by all callers.
        /// </summary>
        static private CUsersLicencesManager _instance;
        /// <summary>
        /// Cache of the stored user licence records; update_db_records replaces it wholesale, and
        /// only entries with HasChanged set are written back.
        /// </summary>
        private List<CUserLicence> _userlicences; 
        private CLicencesManager _licences_manager;
        
        public static CUsersLicencesManager Instance { get { if (_instance == null) _instance = new CUsersLicencesManager(); return _instance; } }

        public bool CanAddUsersToGroup(string[] guidsUsers, string guidGroup)
        {
            try
            {
                update_db_records();

                string[] members = get_licenced_applications(guidGroup);
                bool result = true;
                foreach (string app in members)
                {
                    foreach (string user in guidsUsers)
                        add_application_to_user(user, app);
                    // Once result is false the && skips the remaining checks, but the remaining
                    // applications are still added to the users; the failed branch discards all of
                    // them anyway.
                    result = result && check_if_application_already_licenced(app);
                }
                // Saving only when every application stays within its limit makes the stored
                // change all-or-nothing for the whole group.
                if(result)
                    save_users_licences();
                else
                    update_db_records(); // a refused application does not stay in the users' licences
                return result;
            }
            catch (Exception e)
            {
                TWS_Logger.CLogger.Error(e);
                return false;
            }
        }

        public bool CanAddSomeonesToApplication(string[] guidsSomeones, string guidApplication)
        {
            try
            {
                string application = CTwsApplicationsGuids.Parse(guidApplication);
                // An application outside the licenced list is not counted, so the grant is allowed
                // and returns true without touching any licence record.
                if (_licences_manager.LicencedApplications.Contains(application))
                {
                    update_db_records();

                    // The mixed list of users and groups is expanded to user guids before the
                    // application is added.
                    foreach (string guid_some_one in drop_not_applicationable_someones(guidsSomeones))
                        add_application_to_user(guid_some_one, application);

                    bool ret = check_if_application_already_licenced(application);
                    if (ret)
                        save_users_licences();
                    else
                        update_db_records();
                    return ret;
                }
                return true;
            }
            catch(Exception e)
            {
                TWS_Logger.CLogger.Error(e);
                return false;
            }
        }

        public void RemoveUsersFromGroup(string[] guidsUsers, string guidGroup)
        {
            try
            {
                update_db_records();

                // Each user's applications are recomputed from the authorizations currently stored
                // for the user and the user's groups, rather than by removing the group's
                // applications, so an application still granted another way is kept.
                foreach (string guid_user in guidsUsers)
                    set_user_applications(guid_user, get_users_applications(guid_user));

                save_users_licences();
            }
            catch (Exception e)
            {
                TWS_Logger.CLogger.Error(e);
            }
        }

        public void RemoveSomeonesFromApplication(string[] guidsSomeones, string guidApplication)
        {
            try
            {
                string application = CTwsApplicationsGuids.Parse(guidApplication);
                if (_licences_manager.LicencedApplications.Contains(application))
                {
                    update_db_records();

                    foreach (string guid_some_one in drop_not_applicationable_someones(guidsSomeones))
                        set_user_applications(guid_some_one, get_users_applications(guid_some_one));

                    save_users_licences();
                }
            }
            catch (Exception e)
            {
                TWS_Logger.CLogger.Error(e);
            }
        }

        public void DeleteGroups(String[] guidsGroups)
        {
            try
            {
                update_db_records();

                foreach (string some_one in drop_not_applicationable_someones(guidsGroups))
                    set_user_applications(some_one, get_users_applications(some_one));
                save_users_licences();
            }
            catch (Exception e)
            {
                TWS_Logger.CLogger.Error(e);
            }
        }

        private bool check_if_application_already_licenced(string guid)
        {
            try
            {
                int count = get_licenced_users(guid);
                int[] values = new CSecurityManagerSvc().GetAvailableLicences();

                // For the audio and video channel applications, the count of users holding the
                // application is replaced by the channel usage count from CChannelLicencesManager.
                if (guid == CTwsApplicationsGuids.AudioChannel)
                    count = CChannelLicencesManager.GetAudioChannelUsedCount();
                if (guid == CTwsApplicationsGuids.VideoChannel)
                    count = CChannelLicencesManager.GetVideoChannelUsedCount();

                // The available-licence array is read at the guid's position in
                // LicencedApplications, so both must list applications in the same order. For
                // example, an application at index 2 with values[2] = 5 passes with 5 holders and
                // fails with 6. A guid missing from the list gives index -1, which throws and is
                // caught as false.
                return count <= values[CLicencesManager.Instance.LicencedApplications.IndexOf(guid)];
            }
            catch (Exception e)
            {
                TWS_Logger.CLogger.Error(e);
                return false;
            }
        }

        private int get_licenced_users(string guid)
        {
            try
            {
                return _userlicences.Where(ul => ul.Applications.Contains(guid)).Count();
            }
            catch (Exception e)
            {
                TWS_Logger.CLogger.Error(e);
                return -1;
            }
        }

        private string[] get_licenced_applications(string guidGroup)
        {
            try
            {
                // The first ToArray ends the database query, so Parse runs on the fetched guids in
                // memory; the result is then narrowed to licenced applications.
                var members = TWS_Context.CContext.Database.Queryable<CAuthorization>()
                    .Where(a => a.GuidWhatType == (int)ETwsObject.eApplication && a.GuidWho == guidGroup)
                    .Select(a => a.GuidWhat).ToArray()
                    .Select(guid => CTwsApplicationsGuids.Parse(guid))
                    .ToList();
                members.RemoveAll(guid => !_licences_manager.LicencedApplications.Contains(guid));
                return members.ToArray();
            }
            catch (Exception e)
            {
                TWS_Logger.CLogger.Error(e);
                return null;
            }
        }

        private string[] get_users_applications(string guidUser)
        {
            try
            {
                List<string> groups = TWS_Context.CContext.Controllers.Admin.GetGroupsGuidsByUser(guidUser).ToList();
                // The user's own guid is added so that direct authorizations count alongside those
                // given to any of the user's groups.
                groups.Add(guidUser);

                var result = TWS_Context.CContext.Database.Queryable<CAuthorization>()
                    .Where(a => a.GuidWhatType == (int)ETwsObject.eApplication
                                && groups.Contains(a.GuidWho))
                    .Select(a => a.GuidWhat).ToArray()
                    .Select(guid => CTwsApplicationsGuids.Parse(guid))
                    .ToList();
                result.RemoveAll(guid => !_licences_manager.LicencedApplications.Contains(guid));
                return result.ToArray();
            }
            catch (Exception e)
            {
                TWS_Logger.CLogger.Error(e);
                return null;
            }
        }

        /// <summary>
        /// Filters a requested list of applications for a user: licenced applications the user does
        /// not hold are removed, while applications outside licensing pass through. Held
        /// applications are converted with CTwsApplicationsGuids.Get to match the requested
        /// entries, and each request is converted with Parse for the licenced-list test. For
        /// example, if the user holds only A and B is licenced but X is not, a request of [A, B, X]
        /// yields [A, X]. The cache is used as last loaded, without a reload.
        /// </summary>
        public string[] DropUnauthorizedApplications(string guidUser, string[] guidsApplications)
        {
            try
            {
                // A user with no record gets a new empty one added to the cache, so every licenced
                // application is dropped for that user.
                CUserLicence userlicence = get_user_licence(guidUser);
                var applications = new List<string>();
                foreach (var guid in CLicencesManager.Instance.LicencedApplications)
                    if (userlicence.Applications.Contains(guid))
                        applications.Add(CTwsApplicationsGuids.Get(guid));
                List<string> ret = new List<string>(guidsApplications);
                ret.RemoveAll(guid => !applications.Contains(guid) && CLicencesManager.Instance.LicencedApplications.Contains(CTwsApplicationsGuids.Parse(guid)));
                return ret.ToArray();
            }
            catch (Exception e)
            {
                TWS_Logger.CLogger.Error(e);
                return null;
            }
        }

        private string[] drop_not_applicationable_someones(string[] guidsSomeones)
        {
            try
            {
                // Guids that match a contact are kept as user guids; any other guid is taken as a
                // group and replaced by that group's users, and groups that return null are
                // skipped.
                List<string> users = TWS_Context.CContext.Database.Queryable<CContact>()
                    .Where(c => guidsSomeones.Contains(c.Guid))
                    .Select(c => c.Guid).ToList();

                foreach (string someone in guidsSomeones)
                    if (!users.Contains(someone))
                    {
                        string[] some_persons = TWS_Context.CContext.Controllers.Admin.GetUsersGuidsByGroup(someone);
                        if(some_persons != null)
                            users.AddRange(some_persons);
                    }    
                return users.ToArray();
            }
            catch (Exception e)
            {
                TWS_Logger.CLogger.Error(e);
                return null;
            }
        }

        private CUserLicence get_user_licence(string guid)
        {
            CUserLicence userlicence = _userlicences.Where(ul => ul.Guid == guid).FirstOrDefault();
            if(userlicence == null)
            {
                userlicence = new CUserLicence();
                userlicence.Guid = guid;
                userlicence.Applications = new List<string>();
                // The new record is flagged so that the next save_users_licences stores it.
                userlicence.HasChanged = true;
                _userlicences.Add(userlicence);
            }
            return userlicence;
        }

        private void add_application_to_user(string guid, string app)
        {
            try
            {
                var userlicence = get_user_licence(guid);
                // Only an actual addition marks the record, so a user reached through several
                // groups causes no extra saves.
                if (!userlicence.Applications.Contains(app))
                {
                    userlicence.Applications.Add(app);
                    userlicence.HasChanged = true;
                }   
            }
            catch (Exception e)
            {
                TWS_Logger.CLogger.Error(e);
            }
        }

        private void set_user_applications(string guid, string[] guidApps)
        {
            try
            {
                var userlicence = get_user_licence(guid);
                // A null list, which get_users_applications returns on error, clears the user's
                // applications.
                userlicence.Applications = guidApps == null ? new List<string>() : new List<string>(guidApps);
                userlicence.HasChanged = true;
            }
            catch (Exception e)
            {
                TWS_Logger.CLogger.Error(e);
            }
        }

        private void update_db_records()
        {
            try
            {
                // If the query fails, the previous cache is kept and later steps work on the older
                // data.
                _userlicences = TWS_Context.CContext.Database.Queryable<CUserLicence>().ToList();
            }
            catch (Exception e)
            {
                TWS_Logger.CLogger.Error(e);
            }
        }

        private void save_users_licences()
        {
            try
            {

                foreach (var ul in _userlicences.Where(ul => ul.HasChanged))
                {
                    TWS_Context.CContext.Database.Save(ul);
                    // The flag is cleared right after each record's save, so if a save throws, the
                    // records not yet saved keep HasChanged.
                    ul.HasChanged = false;
                }
            }
            catch (Exception e)
            {
                TWS_Logger.CLogger.Error(e);
            }
        }

        public void Clean()
        {
            try
            {
                var guids_users = TWS_Context.CContext.Database.Queryable<CContact>().Where(c => c.IsUser).Select(c => c.Guid).ToArray();
                foreach(CGroup g in TWS_Context.CContext.Database.Queryable<CGroup>().ToArray())
                {
                    if(g.UsersGuids != null && g.UsersGuids.Count > 0)
                    {
                        int old_count = g.UsersGuids.Count;
                        // Intersect keeps only members that are users and also drops duplicate
                        // entries, so a group is saved when either change shortens its list.
                        g.UsersGuids = g.UsersGuids.Intersect(guids_users).ToList();
                        if (g.UsersGuids.Count != old_count)
                            TWS_Context.CContext.Database.Save(g);
                    }   
                }
                // Licence records whose guid is not a current user are collected here and deleted
                // in one call.
                string[] to_delete = TWS_Context.CContext.Database.Queryable<CUserLicence>().Select(ul=>ul.Guid).ToArray().Where(guid => !guids_users.Contains(guid)).ToArray();
                if (to_delete != null && to_delete.Length > 0)
                    TWS_Context.CContext.Database.Delete<CUserLicence>(to_delete, 10000);
            }
            catch (Exception e)
            {
                TWS_Logger.CLogger.Error(e);
            }
        }

        public CUsersLicencesManager() 
        {
            // Starts with an empty cache so that get_user_licence works before any reload.
            _userlicences = new List<CUserLicence>();
            _licences_manager = CLicencesManager.Instance;
        }
    }
}
