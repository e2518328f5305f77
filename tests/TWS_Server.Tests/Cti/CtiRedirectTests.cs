using System.Collections.Generic;
using System.Configuration;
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
    /// <summary>Redirecting a ringing call through the CTI monitor of the seed's phase III domain CTI_P3 (users 301 and 302), from the
    /// program's start, against the PBX stand-in (stubs/CstaPbx) in its p3 flavour, run in this process.</summary>
    public class CtiRedirectTests
    {
        private const string Domain = "domain-cti-p3";

        public CtiRedirectTests() => TestEntryAssembly.Ensure();

        private static IGenericMonitor Monitor => CtiSeed.Monitor(Domain);

        private static CGenericConnection[] Connections(string number) => ((Device)CtiSeed.Monitor(Domain).Devices[number]).p_genericConnections.Values.OfType<CGenericConnection>().ToArray();

        private static CGenericConnection In(string number, EConnectionState state) => Connections(number).FirstOrDefault(c => c.m_currentState == state);

        [Fact]
        public void DivertCallQueued_ThenDivertCallFromQueue_TheDestinationAnswersByItself()
        {
            var pbx = Start();
            try
            {
                Assert.True(WaitFor(() => ((Device)CtiSeed.Monitor(Domain).Devices["302"])?.m_CrossId != null, 20), "302 is not monitored");
                Assert.Equal(EError.BadConnectionID, Monitor.DivertCallQueued("301", "302"));

                pbx.Call("0612345678", "301");
                Assert.True(WaitFor(() => In("301", EConnectionState.Alerting) != null), "301 does not ring");
                Assert.Equal(EError.Success, Monitor.DivertCallQueued("301", "302"));
                Assert.True(WaitFor(() => Connections("301").Length == 0 && In("302", EConnectionState.Alerting) != null), "not diverted to 302");

                Assert.Equal(EError.Success, Monitor.DivertCallFromQueue(In("302", EConnectionState.Alerting).m_connectionId, "302", "301"));
                Assert.True(WaitFor(() => Connections("302").Length == 0 && In("301", EConnectionState.Connected) != null), "not diverted back to 301 and answered there");
            }
            finally
            {
                Stop(pbx);
            }
        }

        [Fact]
        public void AutoAnswerCallFrom_AnswersTheCallFromThatParty()
        {
            var pbx = Start();
            try
            {
                Assert.True(WaitFor(() => ((Device)CtiSeed.Monitor(Domain).Devices["302"])?.m_CrossId != null, 20), "302 is not monitored");
                Assert.Equal(EError.Success, Monitor.AutoAnswerCallFrom("302", "301"));
                Assert.Equal(EError.Success, Monitor.MakeCall("301", "302"));
                Assert.True(WaitFor(() => In("302", EConnectionState.Connected) != null), "302 does not answer the call from 301");
            }
            finally
            {
                Stop(pbx);
            }
        }

        private static CstaPbx.Pbx Start()
        {
            var pbx = new CstaPbx.Pbx(3000, "p3");
            pbx.Start();
            CtiSeed.Write(Domain);
            TWS_Server_Console.Program.Start();
            return pbx;
        }

        private static void Stop(CstaPbx.Pbx pbx)
        {
            TWS_Server_Console.Program.Stop();
            pbx.Stop();
            var settings = ConfigurationManager.AppSettings;
            CContext.Init(settings["DataPath"], settings["ConfigPath"], new Dictionary<string, int>());
            CContext.Database.Delete<CDocument>(CContext.Database.Queryable<CDocument>().Where(d => d.OwnerGuid == "user-cti-301" || d.OwnerGuid == "user-cti-302").Select(d => d.Guid).ToList(), 100);
            CContext.Database.Delete<CCallHistory>(CContext.Database.Queryable<CCallHistory>().Where(h => h.UserGuid == "user-cti-301" || h.UserGuid == "user-cti-302").Select(h => h.Guid).ToList(), 100);
        }
    }
}
