/*
 * Purges old documents whose action type is 5 or 6, reading the run time, the retention days and a
 * count of documents to spare from parameters, either per user or globally. Clean builds a query
 * ordered newest first and passes it, with _Clean and a user guid, to DoCleanWhilePages. _Clean
 * picks the guids to delete. When media removal is enabled, it also deletes their media files on a
 * background task and does not wait for that task to finish. Clean(ids) deletes the given
 * documents from the database and logs how many were affected.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using TWS_Constants;
using TWS_Context;
using TWS_Database;
using TWS_Logger;

namespace Telvirex.TWS.Server.TWS_GenericServices.Lib
{
    public class CClean_Mail : CTask
    {
        public override string GetTime()
        {
            return CContext.Controllers.Parameters.GetValue("Cleaning.TimeMail");
        }

        /// <summary>
        /// Retention in days, which may be set per user; the default is 365. An empty guid reads
        /// the general value.
        /// </summary>
        public  int GetDays(string userGuid="")
        {
            return CContext.Controllers.Parameters.GetValue<int>("Cleaning.DaysToKeepMail", 365, userGuid);
        }

        /// <summary>
        /// Number of the newest childless documents that are never deleted, which may be set per
        /// user; the default is 5.
        /// </summary>
        public int GetToKeep(string userGuid="")
        {
            return CContext.Controllers.Parameters.GetValue<int>("Cleaning.NbToKeepMail", 5, userGuid);
        }

        private string[] _Clean(IQueryable<CDocument> listCurrent, string userGuid2)
        {
            // All three settings are read for the same user guid, so a per-user run applies that
            // user's rules.
            var days = GetDays(userGuid2);
            var keep = GetToKeep(userGuid2);
            var md_remove = CContext.Controllers.Parameters.GetValue<bool>("Cleaning.MediaFileRemoveWithMail", false, userGuid2);
            // With days = 365, since is one year before the current local time, and only documents
            // created before it qualify.
            var since = DateTime.Now.AddDays(-days);
            // The query runs once here; everything after this works on the materialised array.
            var documents = listCurrent.ToArray();
            // Documents that have child documents are never selected for deletion.
            var del_fn = documents.Where(d => d.ChildDocuments == null || d.ChildDocuments.Count == 0).ToArray();
            // The set arrives newest first, so skipping keep spares the newest childless
            // documents. With keep = 5 and 12 childless documents, 7 remain as candidates.
            del_fn = del_fn.Skip(keep).ToArray();
            // When media removal is off, every candidate older than since is kept. When it is on,
            // a candidate also needs no media file, or a media file whose state is Readed.
            var del = del_fn.Where(u => u.CreateOn < since && (!md_remove || u.MediaFile == null || u.MediaFile.State == EMailMessageState.Readed.ToString())).Select(u => u.Guid).ToArray();

            // File removal runs on its own task, so the guids are returned without waiting for it.
            Task.Factory.StartNew(() =>
            {
               
                try
                {

                    foreach (var s in del)
                    {
                       CDocument doc = null;
                        try
                        {
                            // Looks the document up again by guid among the candidates to reach
                            // its media path.
                            doc = del_fn.Where(x=>x.Guid==s).FirstOrDefault();
                            if (md_remove && doc != null && doc.MediaFile!=null && !string.IsNullOrEmpty(doc.MediaFile.Path))
                            {
                                var ext = "";
                                // ext ends up as the last of the three extensions found in the
                                // path. It only decides whether the document has a known media
                                // type.
                                if (CTools.IsExtInFileName(doc.MediaFile.Path, ".jpg"))
                                {
                                    ext = "." + (EMediaFileType.Jpg.ToString().ToLower());
                                }
                                if (CTools.IsExtInFileName(doc.MediaFile.Path, ".mp4"))
                                {
                                    ext = "." + (EMediaFileType.Mp4.ToString().ToLower());
                                }
                                if (CTools.IsExtInFileName(doc.MediaFile.Path, ".wav"))
                                {
                                    ext = "." + (EMediaFileType.Wav.ToString().ToLower());
                                }
                                // A path with none of the three extensions skips file deletion for
                                // that document only.
                                if (ext == "") continue;

                                // All three sibling files sharing the path's base name are
                                // removed, whatever the original extension was. For example, a.mp4
                                // leads to deleting a.jpg, a.mp4 and a.wav where they exist.
                                if (System.IO.File.Exists(System.IO.Path.ChangeExtension(doc.MediaFile.Path, ".jpg")))
                                {
                                    System.IO.File.Delete(System.IO.Path.ChangeExtension(doc.MediaFile.Path, ".jpg"));
                                }
                                if (System.IO.File.Exists(System.IO.Path.ChangeExtension(doc.MediaFile.Path, ".mp4")))
                                {
                                    System.IO.File.Delete(System.IO.Path.ChangeExtension(doc.MediaFile.Path, ".mp4"));
                                }
                                if (System.IO.File.Exists(System.IO.Path.ChangeExtension(doc.MediaFile.Path, ".wav")))
                                {
                                    System.IO.File.Delete(System.IO.Path.ChangeExtension(doc.MediaFile.Path, ".wav"));
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            // Logged per document, so one failed file deletion does not stop the
                            // loop for the rest.
                            CLogger.Error(e, "Error when delete media file from '{0}' '{1}'",s ,(doc!=null && doc.MediaFile != null && !string.IsNullOrEmpty(doc.MediaFile.Path)) ? doc.MediaFile.Path : "Empty");
                        }
                    }

                }
                catch (Exception e)
                {
                    CLogger.Error(e);
                }
            });
            return del;
        }

        public override void Clean()
        {
            try
            {
                if (ByUser())
                {
                    // Per-user mode visits every contact flagged IsUser and queries only the
                    // documents that contact owns.
                    var users = CContext.Database.Queryable<CContact>().Where(x => x.IsUser).Select(x => x.Guid).ToArray();
                    foreach (var user in users)
                    {
                        var lsQuery = CContext.Database.Queryable<CDocument>()
                     .Where(x=>x.OwnerGuid== user && (x.ActionType==6 || x.ActionType==5))
                     .OrderByDescending(d=>d.CreateOn);

                        DoCleanWhilePages(lsQuery, _Clean, user);

                    }
                }
                else
                {
                   
                    // Global mode pre-filters by age using the general retention value. _Clean
                    // then applies the same age rule again with an empty guid.
                    var days = GetDays("");
                    
                    var since = DateTime.Now.AddDays(-days);

                    var lsQuery = CContext.Database.Queryable<CDocument>()
                    .Where(x => (x.ActionType==6 || x.ActionType==5) && x.CreateOn < since)
                    .OrderByDescending(d =>d.CreateOn);

                    DoCleanWhilePages(lsQuery, _Clean, "");

                }
             }
            catch (Exception e)
            {
                CLogger.Error(e);
            }
          
        }

        public override void Clean(string[] ids, string userGuid="")
        {

            // A null array counts as zero and leads to the nothing-deleted log line.
            var count = ids==null?0:ids.Length;
            if (count > 0)
            {
                var result = CContext.Database.Delete<CDocument>(ids);

               
                // Logs affected against requested, for example "Delete 7/8". A null result counts
                // as 0 affected.
                CLogger.Info("Delete " + (result?.AffectedDocuments??0).ToString() +"/" + count.ToString()+ " document(s), "+
                    "\r\n - remove more than " + GetDays(userGuid).ToString() + " day(s)"+
                        "\r\n - rule to '" + userGuid);
            }
            else
            {
                CLogger.Info("Delete noting");
            }
        }

        /// <summary>
        /// The task is reported as not repeatable and not launched on start.
        /// </summary>
        public override bool IsRepeatable
        {
            get
            {
                return false;
            }
        }

        public override bool LaunchOnStarted
        {
            get
            {
                return false;
            }
        }
    }
}
