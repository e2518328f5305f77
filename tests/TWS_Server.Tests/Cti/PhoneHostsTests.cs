/*
 * Drives the Aastra and Android REST phone links end to end after the program starts.
 * StartMonitoring writes the three phone seeds, starts the program, and waits until the device is
 * monitored and ports 3090, 3091 and 3092 accept connections. Each test then plays the phone with
 * HTTP GET callbacks to the link's host. It reads the resulting call and message events from the
 * event port through JsonSocketClient and checks the device's connection list through the monitor.
 * Both tests stop the program in finally, whether or not an assertion failed.
 */
using System.Net;
using System.Net.Sockets;
using Newtonsoft.Json.Linq;
using Telvirex.TWS.GenericClass;
using Telvirex.TWS.Server.CTI;
using TWS_Constants;
using TWS_Context;
using Xunit;
using static TWS_Server.Tests.SipTestData;

namespace TWS_Server.Tests
{
    /// <summary>The seed's Aastra phones' link (CTI_AASTRA: REST host on 127.0.0.1:3091, user 561) and Android phones' link (CTI_ANDROID:
    /// 127.0.0.1:3092, user 571) from the program's start. The test plays the phone calling the host back; these links do not send
    /// to the phones themselves: the device's commands go to the client application as message events.</summary>
    public class PhoneHostsTests
    {
        [Fact]
        public void AastraPhone_CallbacksReachTheDeviceAndTheClients_AnswerCallGoesToTheClient()
        {
            string host = "http://127.0.0.1:3091/TWSSipProvider/lp/rest/CAastraPhoneProvider/";
            try
            {
                // Returns only once device 561 is monitored and all three phone hosts listen, so
                // the callbacks below do not hit a closed port.
                IGenericMonitor monitor = StartMonitoring("domain-cti-aastra", "561");
                using (var events = new JsonSocketClient(CContext.Ports[EPortsName.JSON.ToString()]))
                {
                    // An incoming call is reported before the phone has sent offkook, and the
                    // device still gets an alerting connection whose id is the callid a1.
                    Callback(host + "incommingcall?device=561&ip=127.0.0.1:7001&callid=a1&local=561&remote=0611223344");
                    JToken alerting = events.Next(m => (string)m["eventType"] == "CallEvent" && (string)m["objectName"] == "561")["genericCallEvent"][0]["m_Connections"][0];
                    Assert.Equal("a1", (string)alerting["m_connectionId"]);
                    Assert.Equal((int)EConnectionState.Alerting, (int)alerting["m_currentState"]);

                    // the phone has not announced itself (offkook): the link does not know its address, the device is out of service
                    Assert.Equal(EError.eOUTOFSERVICE, monitor.AnswerCall("a1", "561"));

                    // Once offkook gives the link the phone's model and address, the same
                    // AnswerCall returns Success and the client gets a MessageEvent of type
                    // IP-Phone with empty text.
                    Callback(host + "offkook?device=561&ip=127.0.0.1:7001&model=6867i&firmware=5.1");
                    Assert.Equal(EError.Success, monitor.AnswerCall("a1", "561"));
                    JToken message = events.Next(m => (string)m["eventType"] == "MessageEvent" && (string)m["objectName"] == "561")["genericObjectEvent"];
                    Assert.Equal("IP-Phone", (string)message["m_type"]);
                    Assert.Equal("", (string)message["m_text"]);

                    // terminatedcall with the same callid removes the connection. The check polls
                    // the device until its list is empty, since the GET may return before the
                    // device is updated.
                    Callback(host + "terminatedcall?device=561&ip=127.0.0.1:7001&callid=a1&local=561&remote=0611223344");
                    Assert.True(WaitFor(() => ((Device)CtiSeed.Monitor("domain-cti-aastra").Devices["561"]).p_genericConnections.Count == 0), "the call was not cleared");
                }
            }
            finally
            {
                TWS_Server_Console.Program.Stop();
            }
        }

        [Fact]
        public void AndroidPhone_MakeCallGoesToTheClientAsItsUri_TheCallbacksReachTheDeviceAndTheClients()
        {
            string host = "http://127.0.0.1:3092/TWSSipProvider/lp/rest/CAndroidPhoneProvider/";
            try
            {
                IGenericMonitor monitor = StartMonitoring("domain-cti-android", "571");
                using (var events = new JsonSocketClient(CContext.Ports[EPortsName.JSON.ToString()]))
                {
                    Callback(host + "onready?device=571&ip=127.0.0.1:7002");
                    Assert.Equal(EError.Success, monitor.MakeCall("571", "0699887766"));
                    JToken message = events.Next(m => (string)m["eventType"] == "MessageEvent" && (string)m["objectName"] == "571")["genericObjectEvent"];
                    Assert.Equal("cstarequest.android://127.0.0.1:7002/usercommand?username=admin&password=admin&command=make-call&duration=300&callkeep=1&cstadial=0699887766&localdevice=571", (string)message["m_text"]);

                    Callback(host + "outgoingcall?device=571&ip=127.0.0.1:7002&callid=d1&local=571&remote=0699887766");
                    JToken call = events.Next(m => (string)m["eventType"] == "CallEvent" && (string)m["objectName"] == "571")["genericCallEvent"][0]["m_Connections"][0];
                    Assert.Equal("d1", (string)call["m_connectionId"]);

                    // Here local is sent as a SIP URI, unlike in outgoingcall, and the call must
                    // still be cleared from device 571.
                    Callback(host + "clearedcall?device=571&ip=127.0.0.1:7002&callid=d1&local=sip:571@127.0.0.1&remote=0699887766");
                    Assert.True(WaitFor(() => ((Device)CtiSeed.Monitor("domain-cti-android").Devices["571"]).p_genericConnections.Count == 0), "the call was not cleared");
                }
            }
            finally
            {
                TWS_Server_Console.Program.Stop();
            }
        }

        /// <summary>
        /// All three phone seeds are written whichever domain is wanted, because the method waits
        /// for every host port from 3090 to 3092 before returning.
        /// </summary>
        private static IGenericMonitor StartMonitoring(string domain, string device)
        {
            // the three phone links of the seed: their hosts open beside each other at the start, and each listens
            foreach (string phones in new[] { "domain-cti-ylk", "domain-cti-aastra", "domain-cti-android" })
                CtiSeed.Write(phones);
            TWS_Server_Console.Program.Start();
            CMonitor monitor = CtiSeed.Monitor(domain);
            Assert.True(WaitFor(() => (monitor.Devices[device] as Device)?.m_CrossId == device, 30), device + " not monitored");
            foreach (int port in new[] { 3090, 3091, 3092 })
                Assert.True(WaitFor(() => Listens(port)), "no phone host on " + port);
            return monitor;
        }

        /// <summary>
        /// A TCP connect probe returns true as soon as a connection succeeds and then closes it. A
        /// refused connection raises SocketException and gives false.
        /// </summary>
        private static bool Listens(int port)
        {
            try
            {
                using (new TcpClient("127.0.0.1", port))
                    return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        private static void Callback(string url)
        {
            using (var client = new WebClient())
            {
                // Only the request matters and the body is discarded. An HTTP error status makes
                // DownloadString throw WebException, which fails the test.
                client.DownloadString(url);
            }
        }
    }
}
