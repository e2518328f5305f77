/*
 * Removes old call documents, either per user or across all owners, using day-limit, maximum and
 * keep-count parameters. Clean queries call documents newest first and passes them with
 * ClearHistory to DoCleanWhilePages. ClearHistory picks the GUIDs to delete, and the ids overload
 * of Clean deletes given GUIDs and logs the outcome. Parameter keys come from the Fields enum
 * descriptions, optionally per user GUID.
 */
using System;
using System.Linq;
using Telvirex.TWS.Server.TWS_GenericServices.Helpers;

using TWS_Database;
using TWS_Constants;
using TWS_Logger;
using TWS_Context;

namespace Telvirex.TWS.Server.TWS_GenericServices.Lib
{
    public class CClean_CallLog : CTask
    {
        public override string GetTime()
        {
            return CContext.Controllers.Parameters.GetValue(CClean_CallLog_Parameters.Fields.Time.GetEnumDescription());
        }

        public int GetDays(string userGuid = "")
        {
            return CContext.Controllers.Parameters.GetValue(CClean_CallLog_Parameters.Fields.Days.GetEnumDescription(), 30, userGuid);
        }

        public int GetMax(string userGuid = "")
        {
            return CContext.Controllers.Parameters.GetValue(CClean_CallLog_Parameters.Fields.Max.GetEnumDescription(), 300, userGuid);
        }

        public int GetToKeep(string userGuid = "")
        {
            return CContext.Controllers.Parameters.GetValue(CClean_CallLog_Parameters.Fields.ToKeep.GetEnumDescription(), 30, userGuid);
        }

        /// <summary>
        /// Expects newest-first input, as Clean supplies. The first toKeep documents are spared,
        /// and of the rest it returns whichever list is longer: those older than the day limit, or
        /// those beyond the max newest.
        /// </summary>
        private string[] ClearHistory(IQueryable<CDocument> listDoc, string o)
        {
            int days = GetDays(o);
            int max = GetMax(o);
            int toKeep = GetToKeep(o);

            DateTime d = DateTime.Now.AddDays(-days);

            CDocument[] docArray = listDoc.ToArray();
            // In per-user mode, documents with child documents are dropped first, so they are
            // never deleted and do not count toward toKeep or max.
            if (ByUser())
                docArray = docArray.Where(x => x.ChildDocuments == null || x.ChildDocuments.Count == 0).ToArray();

            var docForDelete = docArray.Skip(toKeep).ToArray();

            string[] string1 = docForDelete.Where(u => u.CreateOn < d).Select(x => x.Guid).ToArray();

            // With max 300, toKeep 30 and 500 documents, 30 are skipped and then 270 more, leaving
            // the 200 oldest. If max <= toKeep, this rule selects nothing.
            string[] string2 = (max > toKeep) ? docForDelete.Skip(max - toKeep).Select(x => x.Guid).ToArray() : Array.Empty<string>();

            return (string1.Length < string2.Length) ? string2 : string1;
        }

        public override void Clean()
        {
            try
            {
                if (ByUser())
                {
                    string[] usersGuid = CContext.Database.Queryable<TWS_Database.CContact>().Where(x => x.IsUser).Select(x => x.Guid).ToArray();

                    for (int i = 0; i < usersGuid.Length; i++)
                    {
                        var ownerGuid = usersGuid[i];
                        // Each user's call documents are sorted newest first, which ClearHistory
                        // relies on for toKeep and max.
                        var documentList = CContext.Database.Queryable<CDocument>().Where(x => x.OwnerGuid == ownerGuid && (int)x.ActionType == (int)DocumentActions.Call)
                            .OrderByDescending(x => x.CreateOn);

                        DoCleanWhilePages(documentList, ClearHistory, ownerGuid);
                    }
                }
                else
                {
                    int days = GetDays("");
                    DateTime d = DateTime.Now.AddDays(-days);

                    // The query already keeps only documents past the day limit, and ClearHistory
                    // reads its parameters with an empty user GUID.
                    var documentList = CContext.Database.Queryable<CDocument>().Where(x => (int)x.ActionType == (int)DocumentActions.Call && x.CreateOn < d)
                        .OrderByDescending(x => x.CreateOn);

                    DoCleanWhilePages(documentList, ClearHistory, "");
                }
            }
            catch (Exception ex)
            {
                // Any failure is logged and swallowed, so Clean does not throw.
                TWS_Logger.CLogger.Error(ex);
            }
        }

        public override void Clean(string[] ids, string userGuid = "")
        {
            int count = ids?.Length ?? 0;

            if (count > 0)
            {
                CResult result = CContext.Database.Delete<CDocument>(ids, 10000);
                // The affected count comes from the database result (0 if null), while the deleted
                // count is just the number of ids requested.
                TWS_Logger.CLogger.Info($"Clean documents of type DocumentAction.Call, affected documents: {result?.AffectedDocuments ?? 0}, deleted {count}, days kept {GetDays(userGuid)}, max {GetMax(userGuid)}, owner {userGuid}");
            }
            else
            {
                TWS_Logger.CLogger.Info($"Try to clean documents of type DocumentAction.Call but no one has been found");
            }
        }

        public override bool IsRepeatable => false;
        public override bool LaunchOnStarted => false;
    }
}
