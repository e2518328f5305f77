// Stand-in for Freeswitch's event socket (mod_event_socket, inbound mode): the TCP port on which Freeswitch accepts the CTI part's
// FreeswitchProvider (003_TWSCSTAMonitorServiceDll, FreeswitchProvider.cs, through FreeswitchSocketService). Each frame is headers
// ending with a blank line, then Content-Length bytes of body (this stand-in ends each body with a blank line too, as the provider's
// socket cuts frames at blank lines). It asks for the password (auth/request), subscribes a connection to plain events by name
// (`event plain CHANNEL_STATE`) and filters them on a header's value (`filter <header> <value>`), and runs `api originate`:
// `originate [vars]user/<number> <destination> [XML <context>]` rings the number's phone for a call to the destination; every change of a
// call's state is sent as a CHANNEL_STATE event (Channel sofia/internal/<number>, Channel-Call-State RINGING or HANGUP) to the
// subscribed connections whose filter it passes.
// Console: `call <number> <destination>` makes the number's phone dial the destination (its channel rings as with originate);
// `hangup <number>` ends that number's call; `quit` ends it (without a console it serves until killed).
// Usage: FreeswitchEsl.exe --port 8021 --password ClueCon
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace FreeswitchEsl
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port = 8021;
            string password = "ClueCon";
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--port") port = int.Parse(args[i + 1]);
                else if (args[i] == "--password") password = args[i + 1];
            }

            var esl = new EventSocket(port, password);
            esl.Start();
            Console.WriteLine($"FreeswitchEsl: event socket on 127.0.0.1:{port}; commands: call <number> <destination>, hangup <number>, quit");
            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                string[] words = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 3 && words[0] == "call")
                {
                    Console.WriteLine(esl.Ring(words[1], words[2], "default"));
                }
                else if (words.Length == 2 && words[0] == "hangup")
                {
                    if (!esl.Hangup(words[1])) Console.WriteLine($"{words[1]} has no call");
                }
                else if (words.Length > 0)
                {
                    Console.WriteLine("commands: call <number> <destination>, hangup <number>, quit");
                }
            }

            if (line == null)
            {
                Thread.Sleep(Timeout.Infinite); // no console (started in the background): serve until killed
            }

            esl.Stop();
            return 0;
        }
    }

    /// <summary>A call that originate started: the caller's channel, ringing for a call to the destination in a dialplan context.</summary>
    public class Call
    {
        public string Uuid = Guid.NewGuid().ToString();
        public string Number;
        public string Destination;
        public string Context;
    }

    /// <summary>The event socket: its connections and the calls they started.</summary>
    public class EventSocket
    {
        private readonly TcpListener m_listener;
        private readonly string m_password;
        private readonly List<Connection> m_connections = new List<Connection>();
        private readonly List<Call> m_calls = new List<Call>();

        public EventSocket(int port, string password)
        {
            m_listener = new TcpListener(IPAddress.Loopback, port);
            m_password = password;
        }

        /// <summary>The commands received, in order (first line of each), on every connection.</summary>
        public List<string> Commands { get; } = new List<string>();

        public void Start()
        {
            m_listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            m_listener.Stop();
            lock (m_connections)
            {
                foreach (Connection connection in m_connections) connection.Close();
            }
        }

        /// <summary>Ends the number's call: its channel hangs up. False when the number has no call.</summary>
        public bool Hangup(string number)
        {
            Call call;
            lock (m_calls)
            {
                call = m_calls.FirstOrDefault(c => c.Number == number || c.Destination == number);
                if (call == null) return false;
                m_calls.Remove(call);
            }

            Publish(call, "HANGUP", "CS_HANGUP");
            return true;
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    var connection = new Connection(this, m_listener.AcceptTcpClient());
                    lock (m_connections) m_connections.Add(connection);
                    new Thread(connection.Run) { IsBackground = true }.Start();
                }
            }
            catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
            {
                // the listener was stopped
            }
        }

        internal void Closed(Connection connection)
        {
            lock (m_connections) m_connections.Remove(connection);
        }

        internal bool CheckPassword(string password) => password == m_password;

        internal void Received(string command)
        {
            lock (Commands) Commands.Add(command);
        }

        /// <summary>`originate [vars]user/<number> <destination> [XML <context>]`: the number's phone rings; "+OK uuid" or an error.</summary>
        internal string Originate(string arguments)
        {
            string[] words = arguments.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            string url = words.Length >= 2 ? words[0].Substring(words[0].LastIndexOf(']') + 1) : "";
            if (!url.StartsWith("user/") || url.Length == 5)
            {
                return "-USAGE: <call url> <exten> [<dialplan>] [<context>]";
            }

            return Ring(url.Substring(5), words[1], words.Length >= 4 ? words[3] : "default");
        }

        /// <summary>The number's phone rings for a call to the destination, unless it has a call: "+OK uuid" or "-ERR USER_BUSY".</summary>
        public string Ring(string number, string destination, string context)
        {
            var call = new Call { Number = number, Destination = destination, Context = context };
            lock (m_calls)
            {
                if (m_calls.Any(c => c.Number == call.Number || c.Destination == call.Number)) return "-ERR USER_BUSY";
                m_calls.Add(call);
            }

            ThreadPool.QueueUserWorkItem(_ => Publish(call, "RINGING", "CS_ROUTING"));
            return "+OK " + call.Uuid;
        }

        /// <summary>Sends the call's channel state to the connections subscribed to CHANNEL_STATE whose filter it passes.</summary>
        private void Publish(Call call, string callState, string channelState)
        {
            var headers = new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("Event-Name", "CHANNEL_STATE"),
                new KeyValuePair<string, string>("Event-Calling-Context", call.Context),
                new KeyValuePair<string, string>("Unique-ID", call.Uuid),
                new KeyValuePair<string, string>("Channel", "sofia/internal/" + call.Number),
                new KeyValuePair<string, string>("Channel-State", channelState),
                new KeyValuePair<string, string>("Channel-Call-State", callState),
                new KeyValuePair<string, string>("Channel-Call-UUID", call.Uuid),
                new KeyValuePair<string, string>("Call-Direction", "outbound"),
                new KeyValuePair<string, string>("Caller-Caller-ID-Number", call.Number),
                new KeyValuePair<string, string>("Caller-Destination-Number", call.Destination),
            };
            Connection[] connections;
            lock (m_connections) connections = m_connections.ToArray();
            foreach (Connection connection in connections)
            {
                connection.Event(headers);
            }
        }
    }

    /// <summary>One client of the event socket: reads its commands (lines up to a blank line) and answers them.</summary>
    public class Connection
    {
        private readonly EventSocket m_socket;
        private readonly TcpClient m_client;
        private readonly NetworkStream m_stream;
        private readonly HashSet<string> m_events = new HashSet<string>();
        private readonly List<KeyValuePair<string, string>> m_filters = new List<KeyValuePair<string, string>>();
        private bool m_authenticated;

        public Connection(EventSocket socket, TcpClient client)
        {
            m_socket = socket;
            m_client = client;
            m_stream = client.GetStream();
        }

        public void Run()
        {
            Console.WriteLine($"connection from {m_client.Client.RemoteEndPoint}");
            try
            {
                Send("Content-Type: auth/request", null);
                string command;
                while ((command = ReadCommand()) != null && Serve(command))
                {
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException)
            {
                // the client went away
            }
            finally
            {
                Close();
                m_socket.Closed(this);
                Console.WriteLine("connection closed");
            }
        }

        public void Close()
        {
            m_client.Close();
        }

        /// <summary>Sends the event if the connection subscribed to it and its filters (if any) let it through.</summary>
        internal void Event(List<KeyValuePair<string, string>> headers)
        {
            lock (m_filters)
            {
                if (!m_events.Contains(headers[0].Value)) return;
                if (m_filters.Count > 0 && !m_filters.Any(f => headers.Any(h => h.Key == f.Key && h.Value == f.Value))) return;
            }

            string body = string.Concat(headers.Select(h => h.Key + ": " + Uri.EscapeDataString(h.Value) + "\n"));
            try
            {
                Send("Content-Type: text/event-plain", body);
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException)
            {
                // that connection has gone
            }
        }

        /// <summary>Answers one command; false when the connection ends.</summary>
        private bool Serve(string command)
        {
            string[] lines = command.Split('\n');
            string[] words = lines[0].Split(new[] { ' ' }, 2);
            m_socket.Received(lines[0]);
            Console.WriteLine($"< {lines[0]}");
            if (words[0] == "auth")
            {
                m_authenticated = words.Length == 2 && m_socket.CheckPassword(words[1]);
                Reply(m_authenticated ? "+OK accepted" : "-ERR invalid");
                return m_authenticated;
            }

            if (!m_authenticated)
            {
                Reply("-ERR command not found");
                return true;
            }

            string arguments = words.Length == 2 ? words[1] : "";
            switch (words[0])
            {
                case "event":
                    string[] names = arguments.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    if (names.Length < 2 || names[0] != "plain")
                    {
                        Reply("-ERR invalid format");
                        break;
                    }

                    lock (m_filters) m_events.UnionWith(names.Skip(1));
                    Reply("+OK event listener enabled plain");
                    break;
                case "filter":
                    string[] filter = arguments.Split(new[] { ' ' }, 2);
                    if (filter.Length < 2)
                    {
                        Reply("-ERR invalid syntax");
                        break;
                    }

                    lock (m_filters) m_filters.Add(new KeyValuePair<string, string>(filter[0], filter[1]));
                    Reply($"+OK filter added. [{filter[0]}]=[{filter[1]}]");
                    break;
                case "api":
                    string[] api = arguments.Split(new[] { ' ' }, 2);
                    string answer = api[0] == "originate" && api.Length == 2 ? m_socket.Originate(api[1]) : $"-ERR {api[0]} Command not found!";
                    Send("Content-Type: api/response", answer + "\n");
                    break;
                case "exit":
                    Reply("+OK bye");
                    return false;
                default:
                    Reply("-ERR command not found");
                    break;
            }

            return true;
        }

        private void Reply(string text)
        {
            Send("Content-Type: command/reply\nReply-Text: " + text, null);
        }

        /// <summary>A frame: its headers (with the body's Content-Length), a blank line, the body ended by a blank line.</summary>
        private void Send(string headers, string body)
        {
            string frame = body == null ? headers + "\n\n" : $"Content-Length: {Encoding.UTF8.GetByteCount(body + "\n")}\n{headers}\n\n{body}\n";
            byte[] data = Encoding.UTF8.GetBytes(frame);
            lock (m_stream)
            {
                m_stream.Write(data, 0, data.Length);
            }
        }

        /// <summary>The next command: its lines up to a blank line (without it), or null at the end of the connection.</summary>
        private string ReadCommand()
        {
            var text = new StringBuilder();
            int b;
            while ((b = m_stream.ReadByte()) >= 0)
            {
                if (b == '\r') continue;
                text.Append((char)b);
                if (text.Length >= 2 && text[text.Length - 1] == '\n' && text[text.Length - 2] == '\n')
                {
                    string command = text.ToString().Trim('\n');
                    if (command.Length > 0) return command;
                    text.Clear();
                }
            }

            return null;
        }
    }
}
