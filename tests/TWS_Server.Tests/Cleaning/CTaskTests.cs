/*
 * Tests the CTask base class through CCountingTask, a subclass whose schedule time comes from a
 * delegate. Its parameterless Clean only sets an event, and its paged Clean removes ids from an
 * in-memory list. The tick test calls the non-public Start by reflection and waits for that event.
 * The paging test passes the same list, as a query, to DoCleanWhilePages with a page limit of two.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using Telvirex.TWS.Server.TWS_GenericServices.Lib;
using TWS_Context;
using Xunit;

namespace TWS_Server.Tests
{
    /// <summary>CTask: the schedule (a minute's tick runs the task at its configured time only) and the paged deletion.</summary>
    public class CTaskTests
    {
        private class CCountingTask : CTask
        {
            /// <summary>
            /// Called on every GetTime call, so each test chooses the schedule string when it
            /// builds the task.
            /// </summary>
            public Func<string> Time;
            public readonly ManualResetEventSlim Cleaned = new ManualResetEventSlim();
            public List<string> Rows = new List<string>();
            public override bool IsRepeatable => false;
            public override bool LaunchOnStarted => false;
            public override string GetTime() => Time();
            public override void Clean() => Cleaned.Set();
            /// <summary>
            /// Removes from the very list that DoCleanWhilePages queries, so each deleted page
            /// shrinks the source of the next page.
            /// </summary>
            public override void Clean(string[] ids, string userGuid = "") => Rows.RemoveAll(ids.Contains);
        }

        public CTaskTests() => TestContext.Fresh();

        private static bool RunsOnTick(string time, int waitMs)
        {
            var task = new CCountingTask { Time = () => time };
            // Start is non-public and takes two arguments, both passed as null here; the test only
            // waits for the tick to call Clean.
            typeof(CTask).GetMethod("Start", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(task, new object[] { null, null });
            return task.Cleaned.Wait(waitMs);
        }

        /// <summary>
        /// The schedule string holds several times separated by semicolons, and only the second,
        /// the current minute, can match.
        /// </summary>
        [Fact]
        public void Tick_RunsTheTaskAtItsTimeAndNotTwelveHoursLater()
        {
            // other tasks started by the program may hold the cleaning lock for a while
            Assert.True(RunsOnTick("07:00;" + DateTime.Now.ToString("HH:mm"), 60000));
            // "HH" is the 24-hour format, so twelve hours ahead never equals the current hour; two
            // seconds without Clean shows no match.
            Assert.False(RunsOnTick(DateTime.Now.AddHours(12).ToString("HH:mm"), 2000));
        }

        [Fact]
        public void DoCleanWhilePages_DeletesEveryPageOfALiveQuery()
        {
            // With a limit of two, the five rows can only all go if the deletion runs more than
            // one page; an empty list at the end proves that.
            CContext.Controllers.Parameters.SetValueForInstall("CleanRequestLimit", 2);
            var task = new CCountingTask { Rows = { "1", "2", "3", "4", "5" } };

            task.DoCleanWhilePages(task.Rows.AsQueryable(), (page, user) => page.ToArray());

            Assert.Empty(task.Rows);
        }
    }
}
