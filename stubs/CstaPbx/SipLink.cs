// Stand-in for a PBX's CSTA computer link (see Program.cs), flavour sip: the CSTA XML of ECMA-323 edition 3 (Ed3Link.cs) carried by
// SIP over TCP as a uaCSTA user agent does (the Unigone SipAPI stand-in reads the messages). The PBX connects to the CTI server's port
// and registers each of its users there on a connection of its own (REGISTER; tried again every half second while the server is away).
// The server opens the user's CSTA dialog with an INVITE and sends its requests as SIP INFO in that dialog: each request is answered
// by a 200 OK whose body is the CSTA answer (none for a request done without one); the events of the user's monitor go to the server
// as NOTIFY in the dialog.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Unigone.Asn1RT;
using Unigone.Asn1RT.Type;
using Unigone.SipAPI.Sip.Header;
using Unigone.SipAPI.Sip.Message;
using Unigone.SipAPI.Sip.Parser;

namespace CstaPbx
{
    public partial class Pbx
    {
        private readonly string[] m_users;
        private volatile bool m_stopped;

        /// <summary>Each user registers to the server's port on its own connection, again whenever that connection ends.</summary>
        private void Register(int port)
        {
            foreach (string user in m_users)
            {
                new Thread(() =>
                {
                    while (!m_stopped)
                    {
                        var client = new TcpClient();
                        try
                        {
                            client.Connect(IPAddress.Loopback, port);
                        }
                        catch (SocketException)
                        {
                            client.Close();
                            Thread.Sleep(500);
                            continue;
                        }

                        var link = new SipLink(m_switch, client, user);
                        lock (m_links)
                        {
                            m_links.Add(link);
                        }

                        if (!m_stopped)
                        {
                            link.Run();
                        }

                        lock (m_links)
                        {
                            m_links.Remove(link);
                        }
                    }
                }) { IsBackground = true }.Start();
            }
        }
    }

    public class SipLink : Ed3Link
    {
        private const string Namespace = "http://www.ecma-international.org/standards/ecma-323/csta/ed3";

        private readonly ExtendedXerEncoder m_encoder = new ExtendedXerEncoder(Namespace);
        private readonly SIPParser m_parser = new SIPParser();
        private readonly NetworkStream m_stream;
        private readonly string m_user;
        private readonly string m_local;
        private readonly string m_tag = Guid.NewGuid().ToString("N").Substring(0, 8);
        private readonly object m_lock = new object();
        /// <summary>The INVITE that opened the user's CSTA dialog (null before), the request being answered, an event being sent.</summary>
        private SIPRequest m_dialog;
        private SIPRequest m_request;
        private bool m_reporting;
        private int m_cseq = 1;

        public SipLink(Switch sw, TcpClient client, string user) : base(sw, client)
        {
            m_stream = client.GetStream();
            m_user = user;
            m_local = client.Client.LocalEndPoint.ToString();
            string server = client.Client.RemoteEndPoint.ToString();
            Write($"REGISTER sip:{server};transport=tcp", null, $"From: <sip:{user}@127.0.0.1>;tag={m_tag}", $"To: <sip:{user}@{server}>",
                $"Call-ID: {Guid.NewGuid():N}@{m_local}", "CSeq: 1 REGISTER", $"Contact: <sip:{user}@{m_local};transport=tcp>", "Expires: 3600");
        }

        /// <summary>The CSTA XML of the next INVITE or INFO; the other messages are answered (requests) or noted (responses) here.</summary>
        protected override byte[] ReadRequest(out int invokeId)
        {
            while (true)
            {
                SIPMessage message = m_parser.parse(m_stream);
                if (message is SIPResponse response)
                {
                    Console.WriteLine($"{m_user}: {response.getStatusCode()} to {response.getCSeq().getMethod()}");
                    continue;
                }

                var request = (SIPRequest)message;
                string method = request.getMethod();
                lock (m_lock)
                {
                    if (method == "INVITE")
                    {
                        m_dialog = request;
                    }
                    else if (method == "BYE")
                    {
                        m_dialog = null;
                    }
                }

                if ((method == "INVITE" || method == "INFO") && request.hasContent())
                {
                    m_request = request;
                    invokeId = request.getCSeqNumber();
                    return request.getRawContent();
                }

                Answer(request, null);
            }
        }

        public override void Report(Delivery delivery)
        {
            lock (m_lock)
            {
                m_reporting = true;
                try
                {
                    base.Report(delivery);
                }
                finally
                {
                    m_reporting = false;
                }
            }
        }

        /// <summary>An answer goes in the 200 OK of its request, an event in a NOTIFY of the CSTA dialog.</summary>
        protected override void Send(int invokeId, Asn1Type message)
        {
            byte[] xml = null;
            if (message != null)
            {
                lock (m_encoder)
                {
                    m_encoder.Encode(message);
                    xml = m_encoder.Data;
                }
            }

            lock (m_lock)
            {
                if (!m_reporting)
                {
                    Answer(m_request, xml);
                }
                else if (m_dialog != null && xml != null)
                {
                    string contact = m_dialog.getContactHeaders().getContacts().Length > 0
                        ? m_dialog.getContactHeaders().getContacts()[0].getAddress().getURI().ToString() : m_dialog.getFrom().getAddress().getURI().ToString();
                    Write($"NOTIFY {contact}", xml, $"From: {m_dialog.getTo().getValue()};tag={m_tag}", $"To: {m_dialog.getFrom().getValue()}",
                        $"Call-ID: {m_dialog.getCallId().getCallId()}", $"CSeq: {++m_cseq} NOTIFY", "Event: csta");
                }
            }
        }

        private void Answer(SIPRequest request, byte[] xml)
        {
            SIPResponse response = request.createResponse(200);
            if (xml != null)
            {
                response.setContent(Encoding.UTF8.GetString(xml), new HeaderFactory().createContentTypeHeader("application", "csta+xml"));
            }

            Write(response.encodeAsBytes());
        }

        /// <summary>Writes a request: its start line, a Via of this connection, the headers, then the CSTA XML body if any.</summary>
        private void Write(string startLine, byte[] xml, params string[] headers)
        {
            var head = new List<string> { startLine + " SIP/2.0", $"Via: SIP/2.0/TCP {m_local};branch=z9hG4bK{Guid.NewGuid():N}", "Max-Forwards: 70" };
            head.AddRange(headers);
            if (xml != null)
            {
                head.Add("Content-Type: application/csta+xml");
            }

            head.Add($"Content-Length: {xml?.Length ?? 0}");
            byte[] text = Encoding.UTF8.GetBytes(string.Join("\r\n", head) + "\r\n\r\n");
            var message = new byte[text.Length + (xml?.Length ?? 0)];
            text.CopyTo(message, 0);
            xml?.CopyTo(message, text.Length);
            Write(message);
        }
    }
}
