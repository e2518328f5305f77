using System;
using System.Linq;
using TWS_Constants;
using TWS_Context;
using TWS_Interfaces;
using TWS_Logger;

namespace Telvirex.TWS.Server.TWS_GenericServices.Lib
{
    /// <summary>
    /// This job cleans the chat of the database
    /// </summary>
    /// <remarks>
    /// Preconditions taken into account :
    /// -The chat contains 2 massages types :
    ///     - Action end on a document. With or without a note it doesn't matter.
    ///     - Note without action
    /// If we keep all the messages by contact, we will have a full chat => Don't do anything.
    /// /!\ : When we keep less of 100% messages by contact, then the contact that have not the action end chat, there is no way to send messages to him.
    /// We have to keep the real delete of messages and clean the chat between every user => We will take some messages and delete all older message than a date.
    /// </remarks>
    public class CClean_Chat : CTask
    {
        #region Parameters
        /// <summary>
        /// Get the time to launch the task
        /// </summary>
        public override string GetTime()
        {
            return CContext.Controllers.Parameters.GetValue<string>(EParameter.Chat_Cleaning_Time);
        }

        /// <summary>
        /// Get the count of days to keep from current date
        /// </summary>
        public Int32 GetDays(string userGuid="")
        {
            return CContext.Controllers.Parameters.GetValue<Int32>(EParameter.Chat_Cleaning_NbDaysKeep, 180, userGuid);
        }

        /// <summary>
        /// Get the count of messages to keep by contact. From 0 to N
        /// </summary>
        public Int32 GetToKeep(string userGuid = "")
        {
            return CContext.Controllers.Parameters.GetValue<Int32>(EParameter.Chat_Cleaning_NbToKeep, 300, userGuid);
        }

        #endregion


        /// <summary>
        /// Function to retrieve the ids to clean depending on the parameters values . DoCleanWhilePages will do the final query with the parameters
        /// </summary>
        private string[] ToClean(IQueryable<TWS_Database.CDocument> d,string o)
        {
            Int32 nbDaysKeep = GetDays(o);

            Int32 nbToKeep = GetToKeep(o);

            // Zero or negative days means nothing is cleaned: null is returned, not an empty
            // array.
            if (nbDaysKeep>0) // > 0 to do something...
            { 
                // With the default of 180 days, anything created before now minus 180 days can be
                // removed.
                DateTime dateToKeep = DateTime.Now.AddDays(-nbDaysKeep);

                // Rows come newest first, so Skip drops the newest nbToKeep and only the rest
                // older than dateToKeep are returned. With nbToKeep 300 and 500 notes, the 200
                // oldest are checked against the date. If nbToKeep is at least the row count, the
                // result is empty. ToArray loads every matching row into memory first.
                return d.ToArray().Skip(nbToKeep).ToArray().Where(u => u.CreateOn < dateToKeep).Select(v => v.Guid).ToArray();
            }

            return null;
        }

        /// <summary>
        /// Clean method that will launch the clean request on the database
        /// </summary>
        public override void Clean()
        {
            try
            {
                if (ByUser())
                {
                    // Only contacts flagged IsUser get their own pass, using their own parameter
                    // values.
                    string[] tabUsers = CContext.Database.Queryable<TWS_Database.CContact>().Where(d => d.IsUser).Select(d => d.Guid).ToArray();

                    for (Int32 i = 0; i < tabUsers.Length; i++)
                    {
                        String userGuid = tabUsers[i];

                        // Newest first per owner, so ToClean's Skip keeps each user's most recent
                        // notes.
                        IOrderedQueryable<TWS_Database.CDocument> id = CContext.Database.Queryable<TWS_Database.CDocument>().
                                Where(d => d.OwnerGuid == userGuid && (Int32)d.ActionType == (Int32)EDocumentType.Note).OrderByDescending(d => d.CreateOn);

                        DoCleanWhilePages(id, ToClean, userGuid);
                    }
                }
                else
                {
                    Int32 nbDaysKeep = GetDays("");

                    DateTime dateToKeep = DateTime.Now.AddDays(-nbDaysKeep);

                    // This query is already filtered by date, so the later Skip keeps nbToKeep of
                    // the old notes across all owners, not per contact.
                    IOrderedQueryable<TWS_Database.CDocument> id = CContext.Database.Queryable<TWS_Database.CDocument>().
                            Where(d => (Int32)d.ActionType == (Int32)EDocumentType.Note && d.CreateOn < dateToKeep).
                            OrderByDescending(d => d.CreateOn);

                    DoCleanWhilePages(id, ToClean,"");
                }

            }
            catch (Exception e)
            {
                // Any exception ends the whole run, including the remaining users, and is only
                // logged.
                CLogger.Error(e);
            }
        }

        /// <summary>
        /// Clean method that will launch the clean request on the database with an array of ids
        /// </summary>
        public override void Clean(string[] ids, string userGuid="")
        {
            // A null array counts as zero ids and is only logged.
            Int32 id = ids?.Length ?? 0;

            if (id > 0)
            {
                TWS_Database.CResult resultCount = CContext.Database.Delete<TWS_Database.CDocument>(ids, 10000);

                CLogger.Info("Cleaning Chat . Deleted " + (resultCount?.AffectedDocuments ?? 0).ToString() +
                    " / " + id.ToString() + " Messages older than " + GetDays("").ToString() + " days. User = " + userGuid);
            }
            else
            {
                CLogger.Info("Cleaning Chat . No Messages to clean.");
            }
        }

        /// <summary>
        /// Is this task repeatable ?(like a CRON task)
        /// </summary>
        public override bool IsRepeatable
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Should we started the task at the service startup ?
        /// </summary>
        public override bool LaunchOnStarted
        {
            get
            {
                return false;
            }
        }
    }
}
