/*
 * Starts the program, then checks that its log reports the server up and that CContext's database
 * saves a record and reads it back by Guid. It stops the program in finally.
 */
using System.IO;
using System.Linq;
using TWS_Context;
using TWS_Database;
using Xunit;

namespace TWS_Server.Tests
{
    public class StartTests
    {
        [Fact]
        public void Start_InitialisesTheContextAndLogsThatTheServerIsUp()
        {
            TWS_Server_Console.Program.Start();
            try
            {
                // ReadLog opens the file with shared read-write access, so the running logger
                // keeps writing.
                string log = TestContext.ReadLog(Path.Combine(CContext.DataPath, "TWS_Server.log"));
                Assert.Contains("TWS Server is up", log);
                var saved = new CResultHolder { Name = "x" };
                Assert.True(CContext.Database.Save(saved).Ok);
                Assert.Equal("x", CContext.Database.Queryable<CResultHolder>().Single(h => h.Guid == saved.Guid).Name);
            }
            finally { TWS_Server_Console.Program.Stop(); }
        }

        public class CResultHolder { public string Guid { get; set; } public string Name { get; set; } }
    }
}
