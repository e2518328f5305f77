/*
 * Checks two call-log exports: copying an ended call's history into a table of an external
 * PostgreSQL database reached through ODBC, and writing one file per template found in the config
 * folder's ExportTemplate directory. The constructor makes sure of the test entry assembly and a
 * fresh context before each test. Sql opens a new ODBC connection for every statement and is
 * shared with PostgresFactAttribute, which runs SELECT 1 when the attribute is built and marks the
 * fact as skipped if that throws.
 */
using System;
using System.Data.Odbc;
using System.IO;
using Telvirex.TWS.GenericClass;
using TWS_Context;
using TWS_Database;
using Xunit;

namespace TWS_Server.Tests
{
    public class CallLogExportTests
    {
        /// <summary>The external PostgreSQL database (ODBC, Debian's odbc-postgresql); .ci/run starts it and creates the role and database.</summary>
        internal static readonly string ExternalDb = Environment.GetEnvironmentVariable("TWS_TEST_PG_ODBC")
            ?? "Driver={PostgreSQL Unicode};Server=127.0.0.1;Port=5432;Database=tws;Uid=tws;Pwd=tws;";

        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets this reset.
        /// </summary>
        public CallLogExportTests() { TestEntryAssembly.Ensure(); TestContext.Fresh(); }

        [PostgresFact]
        public void Save_EndedCall_InsertsItsHistoryIntoTheExternalDatabase()
        {
            // A random eight-character suffix gives each run its own table, which finally drops
            // even when the assertions fail.
            string table = "calls_" + Guid.NewGuid().ToString("N").Substring(0, 8);
            Sql("CREATE TABLE " + table + " (guid varchar(64), deviceNumber varchar(32), connectionId varchar(64), success int, incomingCall int, internalCall int, "
                + "timeStart timestamp, timeStart1 timestamp, timeEnd timestamp, timeTotal int, timeRinging int, timeSpeaking int, callyear int, callmonth int, "
                + "callday int, callDayOfMonth int, callhour int, userguid varchar(64), contactguid varchar(64), contactlastname varchar(64), "
                + "contactfirstname varchar(64), contactphonenumber varchar(32))");
            try
            {
                // Both parameters are owned by dom1, the domain EndedCall uses, and point the
                // export at this database and table.
                CContext.Database.Save(new CParameter { Name = "PG_EXPORT_EXTERNAL_DB_CONNECTION", Value = ExternalDb, OwnerGuid = "dom1" });
                CContext.Database.Save(new CParameter { Name = "PG_EXPORT_EXTERNAL_DB_TABLE", Value = table, OwnerGuid = "dom1" });

                CGenericConnection.save(CallLogTests.EndedCall("0612345678", answered: true), false);

                // From EndedCall: device 201, 65 s from 10:00:00 to 10:01:05, day 14 of the month,
                // and the caller's number; joining five columns lets one scalar check them all,
                // and the table holds a single row.
                Assert.Equal("201|65|14|0612345678|2024-03-14 10:01:05", Sql("SELECT deviceNumber || '|' || timeTotal || '|' || callDayOfMonth || '|' || contactphonenumber || '|' || timeEnd FROM " + table));
            }
            finally { Sql("DROP TABLE " + table); }
        }

        [Fact]
        public void Export_RunsOneExporterPerTemplateOfTheConfigFolder()
        {
            string templates = Path.Combine(CContext.ConfigPath, "ExportTemplate");
            Directory.CreateDirectory(templates);
            // a.tmp has a comment line starting with #, a header, and placeholders for history
            // fields plus one connection field; b.tmp has no header and uses a date format; c.tmp
            // names no file.
            File.WriteAllText(Path.Combine(templates, "a.tmp"), "# calls for the billing\nFile=a.csv\nHeader=call;device;total\nLine={CallId};{m_deviceNumber};{TimeTotal}\n");
            File.WriteAllText(Path.Combine(templates, "b.tmp"), "File=b.txt\nLine={UserGuid} {TimeStart:yyyy-MM-dd}\n");
            File.WriteAllText(Path.Combine(templates, "c.tmp"), "Line=no file named\n");
            var history = new CCallHistory { CallId = "call1", UserGuid = "user1", TimeTotal = 65, TimeStart = new DateTime(2024, 3, 14) };

            // Exporting twice, the second time without a connection, appends to the same files;
            // the header appears once, and the connection placeholder turns empty.
            CGenericExportCallLog.Instance.Export(history, new CGenericConnection("dom1", "user1", "conn1") { m_deviceNumber = "201" });
            CGenericExportCallLog.Instance.Export(history, null);

            Assert.Equal(new[] { "call;device;total", "call1;201;65", "call1;;65" }, File.ReadAllLines(Path.Combine(templates, "a.csv")));
            Assert.Equal(new[] { "user1 2024-03-14", "user1 2024-03-14" }, File.ReadAllLines(Path.Combine(templates, "b.txt")));
        }

        internal static string Sql(string sql)
        {
            using (var connection = new OdbcConnection(ExternalDb))
            using (var command = new OdbcCommand(sql, connection))
            {
                connection.Open();
                // Convert.ToString turns a null or DBNull scalar into an empty string, so
                // statements with no result, such as CREATE and DROP, return "".
                return Convert.ToString(command.ExecuteScalar());
            }
        }
    }

    /// <summary>A fact that is skipped when the external PostgreSQL database cannot be reached through ODBC.</summary>
    public sealed class PostgresFactAttribute : FactAttribute
    {
        /// <summary>
        /// The constructor runs when xUnit builds the attribute, so an unreachable database becomes
        /// a skip that carries the error message, not a failure.
        /// </summary>
        public PostgresFactAttribute()
        {
            try { CallLogExportTests.Sql("SELECT 1"); }
            catch (Exception e) { Skip = "No PostgreSQL through ODBC (" + e.Message + ")"; }
        }
    }
}
