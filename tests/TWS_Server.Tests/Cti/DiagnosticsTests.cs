/*
 * Tests three CTI monitor diagnostics in the same way: switch one on, cause traffic, check that
 * output appears, then switch it off and check that nothing more is written. Phone events come
 * from HTTP GETs sent to the program's callback URL. Syslog is read from a UDP socket on port 514.
 * The phase III link is a plain TcpListener on port 3000 that the monitor connects to. Both seed
 * domains are written before the program starts, and the program is stopped before the sockets
 * close.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Telvirex.TWS.Server.CTI;
using Xunit;
using static TWS_Server.Tests.SipTestData;

namespace TWS_Server.Tests
{
    /// <summary>The CTI monitor's diagnostics from the program's start, each started and stopped through the monitor's members: syslog
    /// to the test's UDP listener, the PDU trace of one device (the seed's Yealink phone 551, played by the test), and the raw PDU trace
    /// of what a PBX sends (the seed's phase III link, whose PBX the test plays on 127.0.0.1:3000). The trace files are named as the
    /// code writes them (Windows back-slash paths, one file name here).</summary>
    public class DiagnosticsTests
    {
        private const string Host = "http://127.0.0.1:3090/TWSSipProvider/lp/rest/CYealinkProvider/";

        [Fact]
        public void SysLog_PduTraceOfADevice_RawPduTrace_WriteUntilStopped()
        {
            // The file name uses the day of the month, so on the 7th it is LogsCTI_YLK-7.pdu.
            string pduTrace = AppDomain.CurrentDomain.BaseDirectory + @"\Logs\LogsCTI_YLK-" + DateTime.Now.Day + ".pdu";
            string[] rawTraces = { AppDomain.CurrentDomain.BaseDirectory + @"\Logs\Logs0000.pdu", AppDomain.CurrentDomain.BaseDirectory + @"\Logs\Logs0001.pdu" };
            // Old files are deleted first, so the File.Exists waits can only be met by output from
            // this run.
            foreach (string file in rawTraces.Concat(new[] { pduTrace })) File.Delete(file);

            // The listener runs before the program starts so the phase III link has a place to
            // connect to; the connection is accepted later.
            var pbx = new TcpListener(IPAddress.Loopback, 3000);
            pbx.Start();
            var syslog = new UdpClient(new IPEndPoint(IPAddress.Loopback, 514)) { Client = { ReceiveTimeout = 5000 } };
            CtiSeed.Write("domain-cti-ylk");
            CtiSeed.Write("domain-cti-p3");
            TWS_Server_Console.Program.Start();
            try
            {
                CMonitor phones = CtiSeed.Monitor("domain-cti-ylk");
                // The wait needs m_CrossId to equal the phone's own number, not just to be set.
                Assert.True(WaitFor(() => (phones.Devices["551"] as Device)?.m_CrossId == "551", 30), "551 not monitored");
                Callback("offkook?device=551&ip=127.0.0.1:1&model=T46S&firmware=66.70");

                phones.StartSysLog("127.0.0.1");
                Callback("onkook?ip=127.0.0.1:1");
                Assert.NotNull(SysLogLine(syslog, "Device:127.0.0.1:1 On hook"));
                phones.StopSysLog();
                // The ip port 2 differs from the one used before, so a datagram left from the
                // first callback cannot match the check that expects nothing.
                Callback("onkook?ip=127.0.0.1:2");
                Assert.Null(SysLogLine(syslog, "Device:127.0.0.1:2 On hook"));

                phones.TWS_StartPduTrace("551");
                Callback("incommingcall?device=551&ip=127.0.0.1:1&callid=c7&local=551&remote=0611223344");
                Assert.True(WaitFor(() => File.Exists(pduTrace)), "no PDU trace");
                Assert.Contains("[CTI_YLK] Device 551 : ", TestContext.ReadLog(pduTrace));
                phones.TWS_StopPduTrace();
                // Once p_genericConnections is empty, the terminatedcall event has been handled,
                // so the unchanged length shows that nothing was written after the stop.
                long length = new FileInfo(pduTrace).Length;
                Callback("terminatedcall?device=551&ip=127.0.0.1:1&callid=c7&local=551&remote=0611223344");
                Assert.True(WaitFor(() => ((Device)phones.Devices["551"]).p_genericConnections.Count == 0));
                Assert.Equal(length, new FileInfo(pduTrace).Length);

                CMonitor phase3 = CtiSeed.Monitor("domain-cti-p3");
                Assert.True(WaitFor(() => pbx.Pending(), 30), "the phase III link did not connect");
                using (TcpClient link = pbx.AcceptTcpClient())
                {
                    phase3.TWS_StartRawPduTrace();
                    link.GetStream().Write(new byte[] { 0, 3, 0xA1, 1, 0 }, 0, 5);
                    Assert.True(WaitFor(() => File.Exists(rawTraces[0])), "no raw PDU trace");
                    // The file holds only the three bytes that follow the first two bytes sent.
                    Assert.Equal(new byte[] { 0xA1, 1, 0 }, File.ReadAllBytes(rawTraces[0]));
                    phase3.TWS_StopRawPduTrace();
                    link.GetStream().Write(new byte[] { 0, 3, 0xA1, 2, 0 }, 0, 5);
                    // After the stop, a second send must not create the next numbered file, so
                    // this WaitFor is expected to return false.
                    Assert.False(WaitFor(() => File.Exists(rawTraces[1]), 2));
                }
            }
            finally
            {
                TWS_Server_Console.Program.Stop();
                syslog.Close();
                pbx.Stop();
            }
        }

        /// <summary>The first syslog datagram that holds the text, within 5 s (null when none came).</summary>
        private static string SysLogLine(UdpClient syslog, string text)
        {
            var from = new IPEndPoint(IPAddress.Any, 0);
            try
            {
                // Datagrams without the text are skipped until the 5 s deadline passes.
                for (DateTime until = DateTime.Now.AddSeconds(5); DateTime.Now < until;)
                {
                    string line = Encoding.UTF8.GetString(syslog.Receive(ref from));
                    if (line.Contains(text)) return line;
                }
            }
            catch (SocketException)
            {
            }
            // A receive timeout, set to 5000 ms on the socket, throws a SocketException, which is
            // caught here and leads to null.
            return null;
        }

        private static void Callback(string query)
        {
            using (var client = new WebClient())
            {
                // The response body is ignored; a failed request throws a WebException, which
                // fails the test.
                client.DownloadString(Host + query);
            }
        }
    }
}
