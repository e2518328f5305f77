using System.Collections.Generic;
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
    /// <summary>The CTI monitor's call helpers (OpenMakeCall with COpenCall, SendCSTAPdu, Make2CallTransfer with CCallback) on the seed's phase III domain CTI_P3, and
    /// the single step transfers of CSingleStepTransfer / CSingleStepTransfer2 on domains of their own whose phase III link has a PBX type that uses them, from
    /// the program's start, against the PBX stand-in (stubs/CstaPbx, flavour p3) run in this process.</summary>
    public class CtiCallHelpersTests
    {
        private const string Domain = "domain-cti-p3";

        public CtiCallHelpersTests() => TestEntryAssembly.Ensure();

        private static CMonitor Monitor => CtiSeed.Monitor(Domain);

        private static Device Phone(string number) => (Device)Monitor.Devices[number];

        /// <summary>
        /// This is null when the device is not monitored or holds no connection. SingleOrDefault
        /// throws on two connections, so it is used only where a device holds at most one call.
        /// </summary>
        private static CGenericConnection Connection(string number) => Phone(number)?.p_genericConnections.Values.OfType<CGenericConnection>().SingleOrDefault();

        [Fact]
        public void OpenMakeCall_MonitorsAnUnmonitoredDeviceForItsCall_ThenReleasesIt_SendCSTAPdu_SendsTheClientsPdu_Make2CallTransfer_CallsTheFirstNumberAndConsultsTheSecond()
        {
            var pbx = new CstaPbx.Pbx(3000, "p3");
            pbx.Start();
            CtiSeed.Write(Domain);
            TWS_Server_Console.Program.Start();
            try
            {
                Assert.True(WaitFor(() => Phone("302")?.m_CrossId != null, 20), "302 is not monitored");
                // The called number has 22 digits and is refused with EN_WRONG_CALL_ID.
                Assert.Equal(EError.EN_WRONG_CALL_ID, Monitor.OpenMakeCall("399", "0123456789012345678901"));

                // 399 is not monitored before this call. OpenMakeCall monitors it for the call's
                // length.
                Assert.Equal(EError.EN_OK, Monitor.OpenMakeCall("399", "302"));
                Assert.True(WaitFor(() => Connection("302")?.m_currentState == EConnectionState.Alerting), "399's call does not ring at 302");
                ((IGenericMonitor)Monitor).ClearConnection(Connection("302").m_connectionId, "302");
                Assert.True(WaitFor(() => Connection("302") == null), "the call is not cleared");
                // When its call is over, 399 leaves the monitor's devices.
                Assert.True(WaitFor(() => Phone("399") == null), "399 is still monitored once its call is over");

                // This builds a CSTA make call PDU by hand, from 301 to 302, as a client would
                // send it.
                var ros = new CSTAp3V3.Remote_Operations_Generic_ROS_PDUs.ROS();
                ros.Invoke.Opcode.SetValue(CSTAp3V3.CSTA_make_call.makeCall_object.operationCode);
                var makeCall = new CSTAp3V3.CSTA_make_call.MakeCallArgument();
                makeCall.CallingDevice.DeviceIdentifier.DialingNumber = "301";
                makeCall.CalledDirectoryNumber.DeviceIdentifier.DialingNumber = "302";
                ros.Invoke.Argument = makeCall;
                // 399 is no longer monitored, so the PDU is refused with -1.
                Assert.Equal(-1, Monitor.SendCSTAPdu("399", ros));
                // The result is not checked here; the ring at 302 proves the PDU went out.
                Monitor.SendCSTAPdu("301", ros);
                Assert.True(WaitFor(() => Connection("302")?.m_currentState == EConnectionState.Alerting), "the client's make call does not ring at 302");
                ((IGenericMonitor)Monitor).ClearConnection(Connection("302").m_connectionId, "302");
                Assert.True(WaitFor(() => Connection("302") == null && Connection("301") == null), "the client's call is not cleared"); // at both ends: the callback calls only from an idle 301

                // CCallback calls the first number; once answered, it holds that call and consults the second number. Its transfer
                // step looks for both calls in one CCo, which the device's serviceInitiatedEvent makes only for a transfer: it stops here.
                Assert.Equal(0, Monitor.Make2CallTransfer("301", "302", "0699887766"));
                Assert.True(WaitFor(() => Connection("302")?.m_currentState == EConnectionState.Alerting), "the callback's first call does not ring at 302");
                string first = Connection("302").m_connectionId;
                ((IGenericMonitor)Monitor).AnswerCall(first, "302");
                CGenericConnection[] calls() => Phone("301").p_genericConnections.Values.OfType<CGenericConnection>().ToArray();
                Assert.True(WaitFor(() => calls().Length == 2 && calls().Single(c => c.m_connectionId == first).m_currentState == EConnectionState.Hold), "the callback does not consult the second number");
                // Both calls are cleared so that later tests find 301 idle.
                foreach (CGenericConnection call in calls())
                    ((IGenericMonitor)Monitor).ClearConnection(call.m_connectionId, "301");
                Assert.True(WaitFor(() => calls().Length == 0), "the callback's calls are not cleared");
            }
            finally
            {
                TWS_Server_Console.Program.Stop();
                pbx.Stop();
            }
        }

        [Fact]
        public void SingleStepTransfer_OnAnInnovaphoneLink_ConsultsAndTransfersThroughCSingleStepTransfer()
        {
            // Each such domain has a port of its own: sst 3005, sst2 3006, cb 3007. CTI_P3 uses
            // 3000.
            var pbx = StartDomain("sst", "EPbxType_INNOVAPHONE", 3005, "311", "312");
            try
            {
                var monitor = (IGenericMonitor)CtiSeed.Monitor("domain-cti-sst");
                Assert.True(WaitFor(() => Phone("sst", "312")?.m_CrossId != null, 20), "312 is not monitored");
                // Before any call, 311 has no active call to transfer.
                Assert.Equal(EError.Fail_NoActiveCall, monitor.SingleStepTransferActive("311", "312"));

                string call = Answered(pbx, monitor, "sst", "311");
                Assert.Equal(EError.Success, monitor.SingleStepTransferActive("311", "312"));
                // The same connection id moves from 311 to 312.
                Assert.True(WaitFor(() => Connections("sst", "311").Length == 0 && Connections("sst", "312").Any(c => c.m_connectionId == call)), "the call is not transferred to 312");
            }
            finally
            {
                StopDomain(pbx, "sst", "311", "312");
            }
        }

        /// <summary>On a link whose PBX type has the PBX's own single step transfer (BROADSOFT), CCallback calls the first number and, once
        /// answered, transfers that call to the second.</summary>
        [Fact]
        public void Make2CallTransfer_OnABroadSoftLink_CallsTheFirstNumberThenTransfersItToTheSecond()
        {
            var pbx = StartDomain("cb", "BROADSOFT", 3007, "331", "332");
            try
            {
                var monitor = (IGenericMonitor)CtiSeed.Monitor("domain-cti-cb");
                Assert.True(WaitFor(() => Phone("cb", "332")?.m_CrossId != null, 20), "332 is not monitored");
                // 399 is no device of domain-cti-cb, so the callback is refused with -1.
                Assert.Equal(-1, CtiSeed.Monitor("domain-cti-cb").Make2CallTransfer("399", "332", "333"));

                Assert.Equal(0, CtiSeed.Monitor("domain-cti-cb").Make2CallTransfer("331", "332", "333"));
                Assert.True(WaitFor(() => Connections("cb", "332").SingleOrDefault()?.m_currentState == EConnectionState.Alerting), "the callback's first call does not ring at 332");
                monitor.AnswerCall(Connections("cb", "332")[0].m_connectionId, "332");
                // After the answer, the PBX's own transfer leaves 331 with no connection and 332
                // with one.
                Assert.True(WaitFor(() => Connections("cb", "331").Length == 0 && Connections("cb", "332").Length == 1), "the callback's call is not transferred to the second number");
            }
            finally
            {
                StopDomain(pbx, "cb", "331", "332");
            }
        }

        /// <summary>CSingleStepTransfer2 consults the number; its transfer waits for the consultation to be the child of the held call
        /// (connectionChild), which the device's serviceInitiatedEvent makes only for a transfer: it stops at the consultation.</summary>
        [Fact]
        public void SingleStepTransfer_OnACiscoLink_ConsultsThroughCSingleStepTransfer2()
        {
            var pbx = StartDomain("sst2", "EPbxType_CISCO_MCC", 3006, "321", "322");
            try
            {
                var monitor = (IGenericMonitor)CtiSeed.Monitor("domain-cti-sst2");
                Assert.True(WaitFor(() => Phone("sst2", "322")?.m_CrossId != null, 20), "322 is not monitored");

                string call = Answered(pbx, monitor, "sst2", "321");
                Assert.Equal(EError.Success, monitor.SingleStepTransferActive("321", "322"));
                // The held connection is the answered call, and the consultation rings at 322. No
                // transfer follows.
                Assert.True(WaitFor(() => Connections("sst2", "321").Length == 2 && Phone("sst2", "321").getGenericConnection(call).m_currentState == EConnectionState.Hold
                    && Connections("sst2", "322").SingleOrDefault()?.m_currentState == EConnectionState.Alerting), "no consultation of 322");
            }
            finally
            {
                StopDomain(pbx, "sst2", "321", "322");
            }
        }

        private static Device Phone(string domain, string number) => (Device)CtiSeed.Monitor("domain-cti-" + domain).Devices[number];

        private static CGenericConnection[] Connections(string domain, string number) => Phone(domain, number).p_genericConnections.Values.OfType<CGenericConnection>().ToArray();

        /// <summary>A number calls the device, which answers: its call.</summary>
        private static string Answered(CstaPbx.Pbx pbx, IGenericMonitor monitor, string domain, string number)
        {
            pbx.Call("0612345678", number);
            // The wait requires exactly one connection, so the [0] below is the incoming call.
            Assert.True(WaitFor(() => Connections(domain, number).Length == 1), number + " does not ring");
            string call = Connections(domain, number)[0].m_connectionId;
            monitor.AnswerCall(call, number);
            Assert.True(WaitFor(() => Connections(domain, number)[0].m_currentState == EConnectionState.Connected), "not answered");
            return call;
        }

        /// <summary>The PBX stand-in on the port and a domain of its own in the database, with one phase III link of the PBX type
        /// to it and two users with their devices; then the program.</summary>
        private static CstaPbx.Pbx StartDomain(string name, string pbxType, int port, string first, string second)
        {
            var pbx = new CstaPbx.Pbx(port, "p3");
            pbx.Start();
            InitDatabase();
            // With name "sst", this gives "domain-cti-sst", "pbxlink-cti-sst" and the domain name
            // "CTI_SST".
            string domain = "domain-cti-" + name, link = "pbxlink-cti-" + name;
            var documents = new List<(string, string)>
            {
                ("CDomain", $"{{Guid: '{domain}', Name: 'CTI_{name.ToUpper()}'}}"),
                ("CPbxLink", $"{{Guid: '{link}', DomainGuid: '{domain}', PbxType: '{pbxType}', Protocol: 'E_CSTA', Ip: '127.0.0.1', Port: {port}, Audit: 60}}"),
            };
            // For number "311", this gives user "user-cti-311", username "u311" and device
            // "device-cti-311", whose device points at the domain's link.
            foreach (string number in new[] { first, second })
                documents.Add(("CContact", $"{{Guid: 'user-cti-{number}', IsUser: true, DomainGuid: '{domain}', Lastname: 'User {number}', UserInfos: {{Username: 'u{number}', Enabled: true}}, " +
                    $"Presences: [{{Number: 1, Type: 'PhoneAvailability'}}], Devices: [{{_id: 'device-cti-{number}', Number: '{number}', DomainGuid: '{domain}', Type: 'DT_HARDIP', Protocole: 'E_SIP', PbxLinkGuid: '{link}'}}]}}"));
            // The documents go in before the program starts, so the program makes a monitor for
            // this domain.
            foreach ((string collection, string json) in documents)
                CContext.Database.Insert(collection, LiteDB.JsonSerializer.Deserialize(json).AsDocument);
            TWS_Server_Console.Program.Start();
            return pbx;
        }

        /// <summary>The program and the PBX stand-in stop; the domain leaves the database (the next tests start no monitor for it).</summary>
        private static void StopDomain(CstaPbx.Pbx pbx, string name, string first, string second)
        {
            TWS_Server_Console.Program.Stop();
            pbx.Stop();
            // CContext is initialised again after the stop, before the database is touched.
            InitDatabase();
            // Users, link and domain are deleted in this order, so no user is left pointing at a
            // deleted link.
            CContext.Database.Delete<CContact>(new[] { "user-cti-" + first, "user-cti-" + second });
            CContext.Database.Delete<CPbxLink>("pbxlink-cti-" + name);
            CContext.Database.Delete<CDomain>("domain-cti-" + name);
        }

        private static void InitDatabase()
        {
            var settings = System.Configuration.ConfigurationManager.AppSettings;
            CContext.Init(settings["DataPath"], settings["ConfigPath"], new Dictionary<string, int>());
        }
    }
}
