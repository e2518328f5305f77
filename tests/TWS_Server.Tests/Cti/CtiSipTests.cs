using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using Telvirex.TWS.GenericClass;
using Telvirex.TWS.Server.CTI;
using TWS_Constants;
using TWS_Context;
using TWS_Database;
using Xunit;
using static TWS_Server.Tests.SipTestData;

namespace TWS_Server.Tests
{
    /// <summary>CSTA over SIP from the program's start: the seed's domain CTI_SIP has a uaCSTA link (UA_CSTA) listening on 3003, to
    /// which the PBX stand-in (stubs/CstaPbx, flavour sip, run in this process) registers its users 451 and 452; the server opens each
    /// user's CSTA dialog, asks for the monitoring and the calls in SIP INFO and gets the events in NOTIFY.</summary>
    public class CtiSipTests
    {
        public CtiSipTests() => TestEntryAssembly.Ensure();

        private const string Domain = "domain-cti-sip";
        /// <summary>
        /// Must be the port of the seed's UA_CSTA link. The PBX registers on it, and Register
        /// connects to it directly.
        /// </summary>
        private const int Port = 3003;

        private static CMonitor Monitor => CtiSeed.Monitor(Domain);

        private static Device Phone(string number) => (Device)Monitor.Devices[number];

        /// <summary>
        /// Cast rather than OfType, so a connection of another type throws instead of being
        /// skipped.
        /// </summary>
        private static EConnectionState[] States(string number) =>
            Phone(number).p_genericConnections.Values.Cast<CGenericConnection>().Select(c => c.m_currentState).ToArray();

        /// <summary>Waits until the device's connections are in these states (none when no state is given).</summary>
        private static void Expect(string step, string number, params EConnectionState[] states) =>
            Assert.True(WaitFor(() => States(number).SequenceEqual(states)), step + ": " + number + " " + string.Join(",", States(number)));

        [Fact]
        public void RegisteredUsers_AreMonitoredOverSip_AMadeCallRingsAndIsCleared_AnUnknownProfileIsRefused()
        {
            var console = new TestContext.ConsoleCapture();
            try
            {
                Run(() =>
                {
                    IGenericMonitor monitor = Monitor;
                    Assert.Equal(EError.Success, monitor.MakeCall("451", "452"));
                    Expect("make call", "451", EConnectionState.Alerting);
                    Expect("make call", "452", EConnectionState.Alerting);
                    // The keys of 452's connections are the call ids, and Single holds because
                    // only one call exists.
                    string call = Phone("452").p_genericConnections.Keys.Cast<string>().Single();
                    Assert.Equal(EError.Success, monitor.ClearConnection(call, "451"));
                    Expect("clear", "451");
                    Expect("clear", "452");
                    // The console is captured over the whole Run, so the request lines logged by
                    // the monitor are in it.
                    Assert.Matches(@"<- MakeCall #\d+: done", console.ToString());
                    Assert.Matches(@"<- ClearConnection #\d+: done", console.ToString());

                    // a UA registering for a user profile that the server does not know: 404
                    Assert.StartsWith("SIP/2.0 404 Not Found", Register(Guid.NewGuid().ToString("N") + "-451"));
                });
            }
            finally
            {
                console.Dispose();
            }
        }

        [Fact]
        public void SipTrace_OnWhenAUaConnects_WritesItsSipMessages_OffWhenOneConnectsWithTheParameterOff()
        {
            // The name must match the server's log file: Logs, then today's short date with "/"
            // made "_". The file is deleted so only this run's lines are read.
            string trace = AppDomain.CurrentDomain.BaseDirectory + "\\Logs\\" + DateTime.Now.ToShortDateString().Replace("/", "_") + ".txt";
            File.Delete(trace);
            // Run saves this after the seed and before the start, so the PBX's first connection
            // reads it as on.
            var parameter = new CParameter { Guid = "param-ua-csta-parser-trace", Name = "UA_CSTA_PARSER_TRACE", Value = "true" };
            var console = new TestContext.ConsoleCapture();
            try
            {
                Run(() =>
                {
                    Assert.Contains("REGISTER sip:127.0.0.1:3003;transport=tcp SIP/2.0", TestContext.ReadLog(trace));
                    Assert.Contains("MonitorStart", TestContext.ReadLog(trace));

                    // Changed in the database while running, and only a connection opened
                    // afterwards reads it.
                    CContext.Database.Save(new CParameter { Guid = parameter.Guid, Name = parameter.Name, Value = "false" });
                    // A bare connection that closes at once starts and ends a connection thread,
                    // which reads the parameter.
                    new TcpClient("127.0.0.1", Port).Close(); // a UA's connection reads the parameter as it starts
                    Assert.True(WaitFor(() => console.ToString().Contains("Tcp Thread END")), "the connection was not read");
                    // The length is taken after that connection ended. An unchanged length after
                    // the call shows nothing more was traced.
                    long length = new FileInfo(trace).Length;
                    Assert.Equal(EError.Success, ((IGenericMonitor)Monitor).MakeCall("451", "452"));
                    Expect("make call", "452", EConnectionState.Alerting);
                    Assert.Equal(length, new FileInfo(trace).Length);
                }, parameter);
            }
            finally
            {
                console.Dispose();
            }
        }

        /// <summary>A REGISTER for that user from a UA of its own; the server's answer's first line.</summary>
        private static string Register(string user)
        {
            using (var ua = new TcpClient("127.0.0.1", Port))
            {
                string local = ua.Client.LocalEndPoint.ToString();
                // The branch starts with z9hG4bK as SIP requires, the headers end with an empty
                // line, and Content-Length 0 means no body.
                byte[] register = Encoding.UTF8.GetBytes($"REGISTER sip:127.0.0.1:{Port};transport=tcp SIP/2.0\r\nVia: SIP/2.0/TCP {local};branch=z9hG4bK1\r\n"
                    + $"From: <sip:{user}@127.0.0.1>;tag=1\r\nTo: <sip:{user}@127.0.0.1:{Port}>\r\nCall-ID: unknown-profile\r\nCSeq: 1 REGISTER\r\n"
                    + $"Contact: <sip:{user}@{local};transport=tcp>\r\nContent-Length: 0\r\n\r\n");
                ua.GetStream().Write(register, 0, register.Length);
                // The read gives up after 5 s instead of hanging when the server does not answer.
                ua.ReceiveTimeout = 5000;
                var answer = new byte[512];
                // A single read of up to 512 bytes, enough for the status line the caller checks.
                int read = ua.GetStream().Read(answer, 0, answer.Length);
                return Encoding.UTF8.GetString(answer, 0, read);
            }
        }

        /// <summary>Starts the stand-in and the program with the seed's CTI_SIP domain (and the parameters), waits until both users are
        /// monitored, runs the job, then stops both and removes what the calls left.</summary>
        private static void Run(Action job, params CParameter[] parameters)
        {
            // The seed and the parameters are written before the PBX and the program start, so
            // both are read at start.
            CtiSeed.Write(Domain);
            foreach (CParameter parameter in parameters) CContext.Database.Save(parameter);
            var pbx = new CstaPbx.Pbx(Port, "sip", "451", "452");
            pbx.Start();
            TWS_Server_Console.Program.Start();
            try
            {
                // The job runs only when the monitor is Started and both users have their CrossId.
                Assert.True(WaitFor(() => TWS_Server_Console.Program.CtiMonitors.Any(m => m.m_domain.Guid == Domain && m.m_Status == EServerStatus.Started)
                    && Phone("451")?.m_CrossId != null && Phone("452")?.m_CrossId != null, 30), "the monitor did not start");
                job();
            }
            finally
            {
                TWS_Server_Console.Program.Stop();
                pbx.Stop();
                var settings = ConfigurationManager.AppSettings;
                CContext.Init(settings["DataPath"], settings["ConfigPath"], new Dictionary<string, int>());
                // Removes the parameters given, and the history and documents the calls left for
                // 451 and 452.
                CContext.Database.Delete<CParameter>(parameters.Select(p => p.Guid), 100);
                CContext.Database.Delete<CCallHistory>(CContext.Database.Queryable<CCallHistory>().Where(h => h.UserGuid == "user-cti-451" || h.UserGuid == "user-cti-452").Select(h => h.Guid).ToList(), 100);
                CContext.Database.Delete<CDocument>(CContext.Database.Queryable<CDocument>().Where(d => d.OwnerGuid == "user-cti-451" || d.OwnerGuid == "user-cti-452").Select(d => d.Guid).ToList(), 100);
            }
        }
    }
}
