/*
 * Checks each cleaning task against rows whose ages are set relative to now. Each test starts from
 * a fresh context holding one user contact, sets the task's parameters, and runs the task's Clean
 * once. It then compares the Guids that remain, sorted, with the expected survivors. The mail
 * tests also check media files on disk and the server log.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Telvirex.TWS.Server.TWS_GenericServices.Lib;
using TWS_Constants;
using TWS_Context;
using TWS_Database;
using Xunit;

namespace TWS_Server.Tests
{
    /// <summary>Each cleaning task deletes what its parameters say and keeps the rest.</summary>
    public class CleaningTasksTests
    {
        private const string User = "user-1";

        public CleaningTasksTests()
        {
            TestContext.Fresh();
            CContext.Database.Save(new CContact { Guid = User, IsUser = true });
        }

        /// <summary>
        /// Every value is stored as its ToString text, so true is saved as "True" and 30 as "30".
        /// </summary>
        private static void Set(string key, object value) => CContext.Controllers.Parameters.SetValueForInstall(key, value.ToString());

        /// <summary>
        /// Builds a document owned by User and created daysOld days before now. When a media path
        /// is given, it attaches a media file in state Readed.
        /// </summary>
        private static CDocument Doc(string guid, int actionType, int daysOld, string mediaPath = null)
        {
            var doc = new CDocument { Guid = guid, OwnerGuid = User, ActionType = actionType, CreateOn = DateTime.Now.AddDays(-daysOld), MediaFile = mediaPath == null ? null : new CMediaFile { Path = mediaPath, State = EMailMessageState.Readed.ToString() } };
            CContext.Database.Save(doc);
            return doc;
        }

        /// <summary>
        /// Reads Guid by reflection so one helper serves every entity type, and sorts the result so
        /// the assertions do not depend on storage order.
        /// </summary>
        private static string[] Left<T>() => CContext.Database.Queryable<T>().Select(x => (string)typeof(T).GetProperty("Guid").GetValue(x)).OrderBy(g => g).ToArray();

        [Fact]
        public void CallLog_KeepsToKeepThenDeletesBeyondMaxOrOlderThanDays()
        {
            // Calls a, b, c, d and e are 1, 2, 3, 40 and 50 days old. a is kept as the newest one.
            // c is third beyond the maximum of two, and d and e are older than 30 days, which
            // leaves a, b and the note, which is not a call.
            Set("TWS_CLEANING_CALL_LOG_DAYS", 30); Set("TWS_CLEANING_CALL_LOG_MAX", 2); Set("TWS_CLEANING_CALL_LOG_TO_KEEP", 1);
            int call = (int)DocumentActions.Call;
            Doc("a", call, 1); Doc("b", call, 2); Doc("c", call, 3); Doc("d", call, 40); Doc("e", call, 50);
            Doc("note", (int)EDocumentType.Note, 50);

            new CClean_CallLog().Clean();

            Assert.Equal(new[] { "a", "b", "note" }, Left<CDocument>());
        }

        [Fact]
        public void Chat_DeletesNotesOlderThanDaysBeyondToKeep()
        {
            // Notes o1 and o2, at 20 and 30 days, are older than 10 days and not the single newest
            // note, so they go. r1 and r2 are recent, and the 30-day call is not a note.
            Set("Chat_Cleaning_NbDaysKeep", 10); Set("Chat_Cleaning_NbToKeep", 1);
            int note = (int)EDocumentType.Note;
            Doc("r1", note, 1); Doc("r2", note, 2); Doc("o1", note, 20); Doc("o2", note, 30);
            Doc("call", (int)DocumentActions.Call, 30);

            new CClean_Chat().Clean();

            Assert.Equal(new[] { "call", "r1", "r2" }, Left<CDocument>());
        }

        [Fact]
        public void Stats_DeletesCallHistoryOlderThanDays()
        {
            // The key is used exactly as spelled. The 200-day row passes the 100-day limit, and
            // the 50-day row does not.
            Set("TWS_CLEANING_CAL_LOG_DAYS", 100);
            CContext.Database.Save(new CCallHistory { Guid = "old", TimeStart = DateTime.Now.AddDays(-200) });
            CContext.Database.Save(new CCallHistory { Guid = "recent", TimeStart = DateTime.Now.AddDays(-50) });

            new CClean_Stats().Clean();

            Assert.Equal(new[] { "recent" }, Left<CCallHistory>());
        }

        [Fact]
        public void Token_DeletesUnassignedTokensOlderThanThreeMinutes()
        {
            // Only "expired" is both older than three minutes and without a UserGuid. "assigned"
            // is just as old but has a user.
            CContext.Database.Save(new CToken { Guid = "expired", DeliveryTime = DateTime.Now.AddMinutes(-10) });
            CContext.Database.Save(new CToken { Guid = "fresh", DeliveryTime = DateTime.Now.AddMinutes(-1) });
            CContext.Database.Save(new CToken { Guid = "assigned", UserGuid = User, DeliveryTime = DateTime.Now.AddMinutes(-10) });

            new CClean_Token().Clean();

            Assert.Equal(new[] { "assigned", "fresh" }, Left<CToken>());
        }

        [Fact]
        public void Mail_DeletesOldMailsBeyondToKeepWithTheirMediaFiles()
        {
            // The three mails are 20, 25 and 30 days old. "kept" is the newest one and is kept by
            // the count of one. png and mp4 are past 10 days and are deleted.
            Set("Cleaning.DaysToKeepMail", 10); Set("Cleaning.NbToKeepMail", 1); Set("Cleaning.MediaFileRemoveWithMail", true);
            string dir = Path.Combine(CContext.DataPath, "Media"); // paths are case-sensitive here
            Directory.CreateDirectory(dir);
            string File_(string name) { string f = Path.Combine(dir, name); File.WriteAllText(f, "x"); return f; }
            Doc("kept", 5, 20, File_("kept.mp4"));
            Doc("png", 6, 25, File_("png.png"));
            Doc("mp4", 5, 30, File_("mp4.mp4")); File_("mp4.jpg");
            Doc("call", (int)DocumentActions.Call, 30);

            new CClean_Mail().Clean();

            Assert.Equal(new[] { "call", "kept" }, Left<CDocument>());
            // Polls up to 50 times at 100 ms, which is five seconds, so the file removal may
            // finish after Clean has returned.
            for (int i = 0; i < 50 && File.Exists(Path.Combine(dir, "mp4.jpg")); i++) Thread.Sleep(100);
            // The deleted mp4 mail takes both its own file and the jpg with the same name, while
            // png.png stays on disk.
            Assert.Equal(new[] { "kept.mp4", "png.png" }, Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(f => f).ToArray());
            Assert.DoesNotContain("Error when delete media file", TestContext.ReadLog(Path.Combine(CContext.DataPath, "TWS_Server.log")));
        }

        [Fact]
        public void Mail_WithoutMediaFileRemoval_DeletesOldMailsAndKeepsTheirMediaFiles()
        {
            // Keeping none means the only mail, 30 days old, is deleted. Media removal is not set
            // in this fresh context.
            Set("Cleaning.DaysToKeepMail", 10); Set("Cleaning.NbToKeepMail", 0);
            string media = Path.Combine(CContext.DataPath, "Media", "old.mp4");
            Directory.CreateDirectory(Path.GetDirectoryName(media));
            File.WriteAllText(media, "x");
            Doc("old", 5, 30, media);

            new CClean_Mail().Clean();

            Assert.Empty(Left<CDocument>());
            // Gives a delayed file removal time to happen before the file's presence is checked.
            Thread.Sleep(500);
            Assert.True(File.Exists(media));
        }

        [Fact]
        public void Presence_DeletesHistoryOlderThanDays()
        {
            // The 60-day row is past the 30-day limit, and the 1-day row is not.
            Set("Cleaning.DaysToKeepPresenceHistory", 30);
            CContext.Database.Save(new CPresenceHistory { Guid = "old", ConnectedTime = DateTime.Now.AddDays(-60) });
            CContext.Database.Save(new CPresenceHistory { Guid = "recent", ConnectedTime = DateTime.Now.AddDays(-1) });

            new CClean_Presence().Clean();

            Assert.Equal(new[] { "recent" }, Left<CPresenceHistory>());
        }
    }
}
