using System.Linq;
using Telvirex.TWS.GenericClass;
using Telvirex.TWS.Server.CTI;
using TWS_Constants;
using Xunit;
using static TWS_Server.Tests.SipTestData;

namespace TWS_Server.Tests
{
    /// <summary>The CTI monitor's call helpers (OpenMakeCall with COpenCall, SendCSTAPdu, Make2CallTransfer with CCallback) on the seed's phase III domain CTI_P3, from
    /// the program's start, against the PBX stand-in (stubs/CstaPbx, flavour p3) run in this process.</summary>
    public class CtiCallHelpersTests
    {
        private const string Domain = "domain-cti-p3";

        public CtiCallHelpersTests() => TestEntryAssembly.Ensure();

        private static CMonitor Monitor => CtiSeed.Monitor(Domain);

        private static Device Phone(string number) => (Device)Monitor.Devices[number];

        private static CGenericConnection Connection(string number) => Phone(number)?.p_genericConnections.Values.OfType<CGenericConnection>().SingleOrDefault();

        [Fact]
        public void OpenMakeCall_MonitorsAnUnmonitoredDeviceForItsCall_ThenReleasesIt_SendCSTAPdu_SendsTheClientsPdu_Make2CallTransfer_CallsTheFirstNumber()
        {
            var pbx = new CstaPbx.Pbx(3000, "p3");
            pbx.Start();
            CtiSeed.Write(Domain);
            TWS_Server_Console.Program.Start();
            try
            {
                Assert.True(WaitFor(() => Phone("302")?.m_CrossId != null, 20), "302 is not monitored");
                Assert.Equal(EError.EN_WRONG_CALL_ID, Monitor.OpenMakeCall("399", "0123456789012345678901"));

                Assert.Equal(EError.EN_OK, Monitor.OpenMakeCall("399", "302"));
                Assert.True(WaitFor(() => Connection("302")?.m_currentState == EConnectionState.Alerting), "399's call does not ring at 302");
                Assert.True(WaitFor(() => Phone("399") == null), "399 is still monitored");
                ((IGenericMonitor)Monitor).ClearConnection(Connection("302").m_connectionId, "302");
                Assert.True(WaitFor(() => Connection("302") == null), "the call is not cleared");

                var ros = new CSTAp3V3.Remote_Operations_Generic_ROS_PDUs.ROS();
                ros.Invoke.Opcode.SetValue(CSTAp3V3.CSTA_make_call.makeCall_object.operationCode);
                var makeCall = new CSTAp3V3.CSTA_make_call.MakeCallArgument();
                makeCall.CallingDevice.DeviceIdentifier.DialingNumber = "301";
                makeCall.CalledDirectoryNumber.DeviceIdentifier.DialingNumber = "302";
                ros.Invoke.Argument = makeCall;
                Assert.Equal(-1, Monitor.SendCSTAPdu("399", ros));
                Monitor.SendCSTAPdu("301", ros);
                Assert.True(WaitFor(() => Connection("302")?.m_currentState == EConnectionState.Alerting), "the client's make call does not ring at 302");
                ((IGenericMonitor)Monitor).ClearConnection(Connection("302").m_connectionId, "302");
                Assert.True(WaitFor(() => Connection("302") == null && Connection("301") == null), "the client's call is not cleared"); // at both ends: the callback calls only from an idle 301

                // CCallback's first call (the consultation and transfer that follow need them at the PBX)
                Assert.Equal(0, Monitor.Make2CallTransfer("301", "302", "0699887766"));
                Assert.True(WaitFor(() => Connection("302")?.m_currentState == EConnectionState.Alerting), "the callback's first call does not ring at 302");
            }
            finally
            {
                TWS_Server_Console.Program.Stop();
                pbx.Stop();
            }
        }
    }
}
