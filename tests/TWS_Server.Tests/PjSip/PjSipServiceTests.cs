using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Telvirex.TWS.Server.SIP;
using TWS_Constants;
using TWS_Context;
using Xunit;

namespace TWS_Server.Tests
{
    /// <summary>The PJSIP service (001) from the program's start: its JSON command socket, SIP accounts and calls, and the event port.</summary>
    public class PjSipServiceTests
    {
        private static int CommandPort => CContext.Ports[EPortsName.TWS_PJSIPServices.ToString()];

        /// <summary>A client of the command socket with a registered account: Init, InitAccount OK, Register OK.</summary>
        private static JsonSocketClient Account(string accountId, string number)
        {
            // The service speaks first with an Init message. It then sends one answer per command,
            // in order, with the command name in Command and OK or KO in Message.
            var client = new JsonSocketClient(CommandPort);
            Assert.Equal("Init", (string)client.Next()["Command"]);
            client.Send(new { Module = "SIP", Command = "InitAccount", AccountId = accountId, userGuid = "guid-" + accountId, UserName = number, Proxy = "127.0.0.1", Password = "pw" });
            AssertAck(client.Next(), "InitAccount", "OK");
            client.Send(new { Module = "SIP", Command = "Register", AccountId = accountId });
            AssertAck(client.Next(), "Register", "OK");
            return client;
        }

        private static void AssertAck(JObject message, string command, string result)
        {
            Assert.Equal(command, (string)message["Command"]);
            Assert.Equal(result, (string)message["Message"]);
        }

        /// <summary>The connection of the call the event is about (objectGuid).</summary>
        private static JToken Connection(JObject callEvent)
        {
            // objectGuid is the id of the connection the event concerns. Connections of every CCo
            // are searched, and exactly one must match or Single throws.
            string id = (string)callEvent["objectGuid"];
            return callEvent["genericCallEvent"].SelectMany(cco => cco["m_Connections"]).Single(c => (string)c["m_connectionId"] == id);
        }

        private static Func<JObject, bool> CallEvent(EConnectionState state)
        {
            // Used with Next(match), so events of other types or states are skipped. A CallEvent
            // with no connection matching its objectGuid makes Single throw out of Next.
            return m => (string)m["eventType"] == "CallEvent" && (int)Connection(m)["m_currentState"] == (int)state;
        }

        private static string Caller(JToken connection) => (string)connection["m_Users"][0]["m_publicUserNumber"];

        private static string WriteWav(string path, double seconds)
        {
            // The output is 8000 samples per second of 16-bit mono PCM. For 0.3 s that gives 2400
            // samples and 4800 data bytes, so the RIFF size is 36 + 4800 = 4836.
            int samples = (int)(8000 * seconds);
            using (var writer = new BinaryWriter(File.Create(path)))
            {
                writer.Write("RIFF".ToCharArray()); writer.Write(36 + samples * 2); writer.Write("WAVEfmt ".ToCharArray());
                // A standard fmt chunk: size 16, format 1 (PCM), 1 channel, 8000 Hz, 16000 bytes
                // per second, 2-byte blocks and 16 bits per sample.
                writer.Write(16); writer.Write((short)1); writer.Write((short)1); writer.Write(8000); writer.Write(16000); writer.Write((short)2); writer.Write((short)16);
                writer.Write("data".ToCharArray()); writer.Write(samples * 2);
                // A 440 Hz sine at amplitude 8000, well inside the 16-bit range.
                for (int i = 0; i < samples; i++) writer.Write((short)(8000 * Math.Sin(2 * Math.PI * 440 * i / 8000)));
            }

            return path;
        }

        [Fact]
        public void Call_MakeAnswerPlayRecordClear()
        {
            TWS_Server_Console.Program.Start();
            try
            {
                using (var a = Account("A", "200"))
                using (var b = Account("B", "201"))
                {
                    // resa_id comes back as the caller's objectName, while the callee's event is
                    // named by its number. Each side's connection id is its own objectGuid.
                    a.Send(new { Command = "MakeCall", AccountId = "A", Number = "201", resa_id = "resa-1" });
                    var calling = a.Next(CallEvent(EConnectionState.EConnectionState_Calling));
                    Assert.Equal("resa-1", (string)calling["objectName"]);
                    var incoming = b.Next(CallEvent(EConnectionState.Alerting));
                    Assert.Equal("201", (string)incoming["objectName"]);
                    Assert.Equal("200", Caller(Connection(incoming)));
                    Assert.Equal((int)EConnectionDirection.Incoming, (int)Connection(incoming)["m_connectionDirection"]);
                    string aCid = (string)calling["objectGuid"], bCid = (string)incoming["objectGuid"];

                    b.Send(new { Command = "AnswerCall", AccountId = "B", Cid = bCid });
                    a.Next(CallEvent(EConnectionState.Connected));
                    b.Next(CallEvent(EConnectionState.Connected));

                    string folder = Path.Combine(CContext.DataPath, "pjsip-test");
                    Directory.CreateDirectory(folder);
                    string played = WriteWav(Path.Combine(folder, "played.wav"), 0.3);
                    // The play is acknowledged first, then a PlayEofEvent names the file once its
                    // 0.3 s have played.
                    b.Send(new { Command = "PlayFileSendStart", AccountId = "B", cid = bCid, FileName = played, Loop = false });
                    AssertAck(b.Next(), "PlayFileSendStart", "OK");
                    var eof = b.Next();
                    AssertAck(eof, "PlayEofEvent", "OK");
                    Assert.Equal(played, (string)eof["FileName"]);

                    string recorded = Path.Combine(folder, "recorded.wav");
                    b.Send(new { Command = "RecordStart", AccountId = "B", Cid = bCid, FileName = recorded });
                    AssertAck(b.Next(), "RecordStart", "OK");
                    System.Threading.Thread.Sleep(300);
                    b.Send(new { Command = "RecordStop", AccountId = "B", Cid = bCid });
                    AssertAck(b.Next(), "RecordStop", "OK");
                    byte[] wav = File.ReadAllBytes(recorded);
                    Assert.Equal("RIFF", System.Text.Encoding.ASCII.GetString(wav, 0, 4));
                    // A canonical WAV header takes 44 bytes, so more than 1044 bytes means at
                    // least 1000 bytes of audio were recorded in the 300 ms.
                    Assert.True(wav.Length > 44 + 1000, "recorded " + wav.Length + " bytes");

                    // Clearing from A must end both legs: each side gets a Terminated event whose
                    // CCo, found by objectGuid, is Destroyed.
                    a.Send(new { Command = "ClearCall", AccountId = "A", Cid = aCid });
                    foreach (var side in new[] { a, b })
                    {
                        var cleared = side.Next(CallEvent(EConnectionState.Terminated));
                        Assert.Equal((int)ECCoState.ECCoState_Destroyed, (int)cleared["genericCallEvent"].Single(c => (string)c["m_ccoId"] == (string)cleared["objectGuid"])["m_ccoState"]);
                    }
                }
            }
            finally { TWS_Server_Console.Program.Stop(); }
        }

        [Fact]
        public void DivertCallAndSingleStepTrans_MoveTheCall()
        {
            TWS_Server_Console.Program.Start();
            try
            {
                using (var a = Account("A", "300"))
                using (var b = Account("B", "301"))
                using (var c = Account("C", "302"))
                {
                    a.Send(new { Command = "MakeCall", AccountId = "A", Number = "301", resa_id = "" });
                    string bCid = (string)b.Next(CallEvent(EConnectionState.Alerting))["objectGuid"];

                    // B diverts while still alerting. C sees caller 300 with 301 as the last
                    // redirecting user, and B's leg is then reported Terminated.
                    b.Send(new { Command = "DivertCall", AccountId = "B", Cid = bCid, szTo = "302" });
                    var diverted = c.Next(CallEvent(EConnectionState.Alerting));
                    Assert.Equal("300", Caller(Connection(diverted)));
                    Assert.Equal("301", (string)Connection(diverted)["genericLastRedirectedUser"]["m_publicUserNumber"]);
                    string cCid = (string)diverted["objectGuid"];
                    c.Send(new { Command = "AnswerCall", AccountId = "C", Cid = cCid });
                    c.Next(CallEvent(EConnectionState.Connected));
                    Assert.Equal(bCid, (string)b.Next(CallEvent(EConnectionState.Terminated))["objectGuid"]);

                    // The answered call is transferred back to 301. B sees caller 300 redirected
                    // by 302, and C's leg terminates after B answers.
                    c.Send(new { Command = "SingleStepTrans", AccountId = "C", cid = cCid, szto = "301" });
                    var transferred = b.Next(CallEvent(EConnectionState.Alerting));
                    Assert.Equal("300", Caller(Connection(transferred)));
                    Assert.Equal("302", (string)Connection(transferred)["genericLastRedirectedUser"]["m_publicUserNumber"]);
                    b.Send(new { Command = "AnswerCall", AccountId = "B", Cid = (string)transferred["objectGuid"] });
                    Assert.Equal(cCid, (string)c.Next(CallEvent(EConnectionState.Terminated))["objectGuid"]);
                }
            }
            finally { TWS_Server_Console.Program.Stop(); }
        }

        [Fact]
        public void Commands_UnknownAccountIsIgnored_FailedRegistrationAnswersKO()
        {
            TWS_Server_Console.Program.Start();
            try
            {
                using (var a = new JsonSocketClient(CommandPort))
                {
                    Assert.Equal("Init", (string)a.Next()["Command"]);
                    // The .invalid top-level domain is reserved and never resolves, so this
                    // registration cannot succeed.
                    a.Send(new { Module = "SIP", Command = "InitAccount", AccountId = "A", userGuid = "guid-A", UserName = "500", Proxy = "registrar.invalid", Password = "pw" });
                    AssertAck(a.Next(), "InitAccount", "OK");
                    // No answer comes for an unknown account: the next message read is the
                    // Register answer, KO with Result -1.
                    a.Send(new { Command = "ClearCall", AccountId = "nobody", Cid = "0" });
                    a.Send(new { Command = "Register", AccountId = "A" });
                    var answer = a.Next();
                    AssertAck(answer, "Register", "KO");
                    Assert.Equal("-1", (string)answer["Result"]);
                }
            }
            finally { TWS_Server_Console.Program.Stop(); }
        }
    }
}
