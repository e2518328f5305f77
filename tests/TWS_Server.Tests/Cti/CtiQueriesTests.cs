using System.Linq;
using Telvirex.TWS.GenericClass;
using Telvirex.TWS.Server.CTI;
using TWS_Constants;
using TWS_Context;
using TWS_Database;
using Xunit;
using static TWS_Server.Tests.SipTestData;

namespace TWS_Server.Tests
{
    /// <summary>Snapshot and queries of the seed's phase III domain CTI_P3 (users 301 and 302) from the program's start, against the
    /// PBX stand-in (stubs/CstaPbx) in its p3 flavour, run in this process.</summary>
    public class CtiQueriesTests
    {
        private const string Domain = "domain-cti-p3";

        public CtiQueriesTests() => TestEntryAssembly.Ensure();

        private static CGenericConnection Connection(string number) =>
            ((Device)CtiSeed.Monitor(Domain).Devices[number]).p_genericConnections.Values.OfType<CGenericConnection>().SingleOrDefault();

        [Fact]
        public void SnapshotDevice_ReplaysACallInProgress_QueryDeviceAsksTheLight_TheWatchdogClearsACallThePbxHasLost()
        {
            var pbx = new CstaPbx.Pbx(3000, "p3");
            pbx.Start();
            // This call rings before the program starts, so no delivered event reaches the
            // monitor. Only the snapshot can show it, which is why 301 has no connection at first.
            pbx.Call("0612345678", "301"); // rings before the program watches 301
            CtiSeed.Write(Domain);
            TWS_Server_Console.Program.Start();
            try
            {
                IGenericMonitor monitor = CtiSeed.Monitor(Domain);
                Assert.True(WaitFor(() => ((Device)CtiSeed.Monitor(Domain).Devices["301"])?.m_CrossId != null, 20), "301 is not monitored");
                Assert.Null(Connection("301"));

                Assert.Equal(EError.Success, monitor.SnapshotDevice("301"));
                Assert.Equal(EConnectionState.Alerting, Connection("301")?.m_currentState);
                // An unknown number is refused with Error_Missing_Device, and no snapshot is
                // attempted.
                Assert.Equal(EError.Error_Missing_Device, monitor.SnapshotDevice("399"));

                Assert.Equal(EError.EOK, monitor.QueryDevice("301", 0, out long id));
                // A positive id shows a request went to the PBX.
                Assert.True(id > 0, "the light was not asked");

                // The watchdog checks the calls at each audit period (its parameter's name is a hidden string: 60 s).
                pbx.Lose("301");
                Assert.True(WaitFor(() => Connection("301") == null, 80), "the watchdog left the lost call");
                // The PBX's empty answer adds no connection.
                Assert.Equal(EError.Success, monitor.SnapshotDevice("301")); // idle: the PBX's result holds no call
                Assert.Null(Connection("301"));
            }
            finally
            {
                TWS_Server_Console.Program.Stop();
                pbx.Stop();
            }
        }
    }
}
