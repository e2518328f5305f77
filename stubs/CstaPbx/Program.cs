// Stand-in for a PBX's CSTA computer link: the TCP port on which a PBX accepts the CTI link that the CTI part's CProvider opens
// (003_TWSCSTAMonitorServiceDll, PrividerCSTA.cs SendPDUToPbx / ReceivePdu). It speaks one flavour, chosen at start:
// - p3: CSTA phase III (ECMA-285) in BER with the CSTAp3V3 stand-in classes; each PDU framed by its length on 2 bytes (big endian);
//   the ACSE association request (AARQ) is answered with an AARE.
// - ed3: CSTA XML (ECMA-323 edition 3) with the CSTAp3XMLEd3 stand-in classes and the extended XER codec; each message framed by
//   ECMA-323's 8-byte header: 2 bytes 0, the message length header included on 2 bytes (big endian), the invoke id in 4 ASCII digits
//   (an answer repeats its request's; events carry 9999).
// It keeps a plain call model (Switch.cs), answers MonitorStart, MakeCall, AnswerCall, ClearConnection, HoldCall, RetrieveCall, the
// system status audit and (p3) the snapshot of a device or a call and the message-waiting query (other requests get an error), and
// sends the events that follow to the monitors of the devices involved.
// Console: `call <from> <to>` makes a number call a device; `quit` ends it (without a console it serves until killed).
// - p2: CSTA phase II (ECMA-218) in BER, framed as p3; only MonitorStart, the audit, the ACD agent requests and ParkCall, with the
//   agent-state events and the delivered and connection cleared events of the calls (Phase2Link.cs, Phase2Link.Calls.cs).
// - sip: the ed3 XML over SIP (uaCSTA, SipLink.cs): the PBX connects to the CTI server's port and registers each of --users there.
// Usage: CstaPbx.exe --port 3000 --flavour p3|ed3|p2, or --port 3003 --flavour sip --users 451,452
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace CstaPbx
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port = 3000;
            string flavour = "p3";
            string[] users = new string[0];
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--port") port = int.Parse(args[i + 1]);
                else if (args[i] == "--flavour") flavour = args[i + 1];
                else if (args[i] == "--users") users = args[i + 1].Split(',');
            }

            if (flavour != "p3" && flavour != "ed3" && flavour != "p2" && flavour != "sip")
            {
                Console.Error.WriteLine("Usage: CstaPbx.exe --port <port> --flavour p3|ed3|p2|sip [--users <n>,<n>]");
                return 1;
            }

            var pbx = new Pbx(port, flavour, users);
            pbx.Start();
            Console.WriteLine($"CstaPbx: CSTA {flavour} link on 127.0.0.1:{port}; commands: call <from> <to>, quit");
            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                string[] words = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 3 && words[0] == "call")
                {
                    pbx.Call(words[1], words[2]);
                }
                else if (words.Length > 0)
                {
                    Console.WriteLine("commands: call <from> <to>, quit");
                }
            }

            if (line == null)
            {
                Thread.Sleep(Timeout.Infinite); // no console (started in the background): serve until killed
            }

            pbx.Stop();
            return 0;
        }
    }

    /// <summary>The PBX: a switch and the CTI links it accepts on a loopback port.</summary>
    public partial class Pbx
    {
        private readonly TcpListener m_listener;
        private readonly string m_flavour;
        private readonly Switch m_switch = new Switch();
        private readonly List<Link> m_links = new List<Link>();

        public Pbx(int port, string flavour, params string[] users)
        {
            m_listener = new TcpListener(IPAddress.Loopback, port);
            m_flavour = flavour;
            m_users = users;
        }

        public void Start()
        {
            if (m_flavour == "sip")
            {
                Register(((IPEndPoint)m_listener.LocalEndpoint).Port);
                return;
            }

            m_listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        /// <summary>The PBX goes away: it stops listening and closes its CTI links.</summary>
        public void Stop()
        {
            m_stopped = true;
            m_listener.Stop();
            lock (m_links)
            {
                m_links.ForEach(link => link.Close());
            }
        }

        /// <summary>A number calls a device, as if it dialled it.</summary>
        public void Call(string from, string to)
        {
            var events = new List<Delivery>();
            m_switch.MakeCall(from, to, events);
            Link.Deliver(events);
        }

        /// <summary>The device's calls are lost: they end at the switch and no event tells the links.</summary>
        public void Lose(string device)
        {
            m_switch.Forget(device);
        }

        /// <summary>The digits a device has sent on its calls (GenerateDigits).</summary>
        public string Digits(string device)
        {
            return m_switch.Digits(device);
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    TcpClient client = m_listener.AcceptTcpClient();
                    Link link = m_flavour == "p3" ? (Link)new Phase3Link(m_switch, client) : m_flavour == "p2" ? new Phase2Link(m_switch, client) : new Ed3Link(m_switch, client);
                    lock (m_links)
                    {
                        m_links.Add(link);
                    }

                    new Thread(link.Run) { IsBackground = true }.Start();
                }
            }
            catch (SocketException)
            {
                // the listener was stopped
            }
            catch (ObjectDisposedException)
            {
            }
        }
    }

    /// <summary>One accepted CTI link: reads the requests of its flavour, answers them and reports events to its monitors.</summary>
    public abstract class Link
    {
        protected readonly Switch Switch;
        private readonly TcpClient m_client;
        private readonly NetworkStream m_stream;

        protected Link(Switch sw, TcpClient client)
        {
            Switch = sw;
            m_client = client;
            m_stream = client.GetStream();
        }

        public static void Deliver(List<Delivery> events)
        {
            foreach (Delivery delivery in events)
            {
                try
                {
                    delivery.Link.Report(delivery);
                }
                catch (Exception e) when (e is IOException || e is ObjectDisposedException)
                {
                    // that link has gone; it drops its monitors as it ends
                }
            }
        }

        public void Run()
        {
            Console.WriteLine($"link from {m_client.Client.RemoteEndPoint}");
            try
            {
                while (Serve())
                {
                }
            }
            catch (Exception e)
            {
                if (!(e is IOException || e is ObjectDisposedException))
                {
                    Console.WriteLine($"link dropped: {e.Message}"); // a message it cannot read: a PBX drops such a link
                }
            }
            finally
            {
                Switch.Drop(this);
                m_client.Close();
                Console.WriteLine("link closed");
            }
        }

        public void Close()
        {
            m_client.Close();
        }

        /// <summary>Reads one request, answers it and reports the events that follow; false at the end of the link.</summary>
        protected abstract bool Serve();

        public abstract void Report(Delivery delivery);

        /// <summary>count bytes from the link, or null if it ends first.</summary>
        protected byte[] Read(int count)
        {
            var data = new byte[count];
            for (int done = 0; done < count;)
            {
                int n = m_stream.Read(data, done, count - done);
                if (n == 0)
                {
                    return null;
                }

                done += n;
            }

            return data;
        }

        protected void Write(byte[] frame)
        {
            lock (m_stream)
            {
                m_stream.Write(frame, 0, frame.Length);
            }
        }
    }
}
