/*
 * Drives call control between users 301 and 302 of domain CTI_P3 against the PBX on port 3000 in
 * its p3 flavour. Start brings up the PBX, writes the seed and starts the program. Each step calls
 * the IGenericMonitor, then polls with WaitFor the connection states the monitor keeps on the
 * devices. One test covers consultation, alternating, reconnecting, transfer and a conference that
 * 301 then leaves. The other moves one incoming call by deflection, interception and single-step
 * transfer. Stop undoes the start and deletes the records of both users.
 */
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
    /// <summary>Two-call control and redirecting through the CTI monitor of the seed's phase III domain CTI_P3 (users 301 and 302),
    /// from the program's start, against the PBX stand-in (stubs/CstaPbx) in its p3 flavour, run in this process.</summary>
    public class CtiCallControlTests
    {
        private const string Domain = "domain-cti-p3";

        public CtiCallControlTests() => TestEntryAssembly.Ensure();

        /// <summary>
        /// Read from the seed's monitor on every use rather than kept in a field.
        /// </summary>
        private static IGenericMonitor Monitor => CtiSeed.Monitor(Domain);

        /// <summary>
        /// A snapshot array of the device's current connections, taken at the moment of the call.
        /// </summary>
        private static CGenericConnection[] Connections(string number) => ((Device)CtiSeed.Monitor(Domain).Devices[number]).p_genericConnections.Values.OfType<CGenericConnection>().ToArray();

        /// <summary>
        /// The first connection in the given state, or null when there is none.
        /// </summary>
        private static CGenericConnection In(string number, EConnectionState state) => Connections(number).FirstOrDefault(c => c.m_currentState == state);

        [Fact]
        public void ConsultAlternateReconnect_ConsultAndTransfer_ThenConsultConferenceAndLeaveIt()
        {
            var pbx = Start();
            try
            {
                Assert.True(WaitFor(() => ((Device)CtiSeed.Monitor(Domain).Devices["302"])?.m_CrossId != null, 20), "302 is not monitored");
                Assert.Equal(EError.Success, Monitor.MakeCall("301", "302"));
                Assert.True(WaitFor(() => In("302", EConnectionState.Alerting) != null), "302 does not ring");
                // This connection id names the original call in every later step of this test.
                string call = In("302", EConnectionState.Alerting).m_connectionId;
                Monitor.AnswerCall(call, "302");
                Assert.True(WaitFor(() => In("302", EConnectionState.Connected) != null), "not answered");

                Assert.Equal(EError.Success, Monitor.ConsultationCall(call, "302", "0699887766"));
                // The consultation puts the original call on hold and adds a second connection at
                // 302.
                Assert.True(WaitFor(() => Connections("302").Length == 2 && In("302", EConnectionState.Hold)?.m_connectionId == call), "no consultation");
                // The consultation is the connection that is not the original call.
                string consult = Connections("302").Single(c => c.m_connectionId != call).m_connectionId;
                // Alternating makes the original call active and places the consultation on hold.
                Assert.Equal(EError.Success, Monitor.AlternateCall(consult, "302", call, "302"));
                Assert.True(WaitFor(() => In("302", EConnectionState.Hold)?.m_connectionId == consult), "not alternated");
                // Alternating again, without ids, puts the original call back on hold.
                Assert.Equal(EError.Success, Monitor.AlternateCallActive("302"));
                Assert.True(WaitFor(() => In("302", EConnectionState.Hold)?.m_connectionId == call), "not alternated back");
                // Reconnecting drops the consultation and leaves only the original call, in the
                // Retrieved state.
                Assert.Equal(EError.Success, Monitor.ReconnectCall(consult, "302"));
                Assert.True(WaitFor(() => Connections("302").Length == 1 && In("302", EConnectionState.Retrieved)?.m_connectionId == call), "not reconnected");

                Assert.Equal(EError.Success, Monitor.ConsultationCallActive("302", "0655443322"));
                Assert.True(WaitFor(() => Connections("302").Length == 2), "no second consultation");
                // The transfer removes 302 from both calls, and 301 keeps its single connection to
                // the consulted party.
                Assert.Equal(EError.Success, Monitor.TransferCallActive("302"));
                Assert.True(WaitFor(() => Connections("302").Length == 0 && Connections("301").Length == 1), "not transferred");
                // With no connection left at 302, a second transfer fails with the
                // missing-connection error.
                Assert.Equal(EError.Error_Conference_MissingConnection, Monitor.TransferCallActive("302"));

                Assert.Equal(EError.Success, Monitor.ConsultationCallActive("301", "302"));
                Assert.True(WaitFor(() => In("302", EConnectionState.Alerting) != null), "the consultation does not ring at 302");
                Monitor.AnswerCall(In("302", EConnectionState.Alerting).m_connectionId, "302");
                Assert.True(WaitFor(() => In("302", EConnectionState.Connected) != null), "the consultation is not answered");
                Assert.Equal(EError.Success, Monitor.ConferenceCallActive("301"));
                // The conference shows as a call-control object of type CONFERENCE on 301.
                Assert.True(WaitFor(() => ((Device)CtiSeed.Monitor(Domain).Devices["301"]).p_genericCCos.Values.OfType<CGenericCCo>().Any(c => c.m_ccoType == ECCoType.CONFERENCE)), "no conference");
                // The original call's id is cleared from 301, and 301 must no longer hold a
                // connection with that id.
                Assert.Equal(EError.Success, Monitor.ConferenceClearConnection(call, "301", "301"));
                Assert.True(WaitFor(() => Connections("301").All(c => c.m_connectionId != call)), "301 did not leave the conference");
            }
            finally
            {
                Stop(pbx);
            }
        }

        [Fact]
        public void Deflect_Intercept_AndSingleStepTransfer_MoveTheCallBetweenTheDevices()
        {
            var pbx = Start();
            try
            {
                Assert.True(WaitFor(() => ((Device)CtiSeed.Monitor(Domain).Devices["302"])?.m_CrossId != null, 20), "302 is not monitored");
                // The PBX places an outside call to 301 so that there is a ringing call to
                // deflect.
                pbx.Call("0612345678", "301");
                Assert.True(WaitFor(() => In("301", EConnectionState.Alerting) != null), "301 does not ring");
                // Deflecting the ringing call moves it to 302, where it rings while 301 has
                // nothing.
                Assert.Equal(EError.Success, Monitor.DivertCall(In("301", EConnectionState.Alerting).m_connectionId, "301", "302"));
                Assert.True(WaitFor(() => Connections("301").Length == 0 && In("302", EConnectionState.Alerting) != null), "not deflected");

                // Interception picks the ringing call up from 302 and connects it at 301.
                Assert.Equal(EError.Success, Monitor.InterceptCall("301", "302"));
                Assert.True(WaitFor(() => Connections("302").Length == 0 && In("301", EConnectionState.Connected) != null), "not picked up");

                // A single-step transfer sends 301's active call on to 302, where it rings again.
                Assert.Equal(EError.Success, Monitor.SingleStepTransferActive("301", "302"));
                Assert.True(WaitFor(() => Connections("301").Length == 0 && In("302", EConnectionState.Alerting) != null), "not transferred");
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

        /// <summary>
        /// The program stops before the PBX. The context is then initialised again so the documents
        /// and call histories of users 301 and 302 can be deleted.
        /// </summary>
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
