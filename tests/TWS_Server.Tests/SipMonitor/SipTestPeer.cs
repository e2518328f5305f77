/*
 * Runs one background thread that reads every datagram on a loopback UDP socket and routes it.
 * Responses go to per-Call-ID queues that Request creates. Final INVITE responses are
 * acknowledged, and a 2xx one is recorded as a dialogue that SendInDialogue reuses. Requests are
 * queued for WaitRequest and answered at once, and a REGISTER also updates Registered. A user must
 * be in Registered before Request or Invite can address it, and a call needs a 2xx answer before
 * SendInDialogue.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace TWS_Server.Tests
{
    /// <summary>A SIP peer over UDP on 127.0.0.1 (plain SIP text) for the SIP monitor tests: the registrar the virtual phones
    /// register with (REGISTER answered 200, contacts kept per user) and the caller that calls them (INVITE, ACK, in-dialogue
    /// NOTIFY / BYE). Every request it receives is kept; REFER is answered 202, any other request 200 (ACK none).</summary>
    internal sealed class SipTestPeer : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system choose a free port; Port reads it back for the Via and Contact
        /// headers.
        /// </summary>
        private readonly UdpClient m_udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        /// <summary>
        /// Maps each Call-ID to its response queue. Only Call-IDs created by Request get one, so
        /// responses for any other Call-ID are neither queued nor acknowledged.
        /// </summary>
        private readonly ConcurrentDictionary<string, BlockingCollection<string>> m_responses = new ConcurrentDictionary<string, BlockingCollection<string>>();
        /// <summary>
        /// Holds, per Call-ID, the 2xx response's To header, Contact URI and From header, in that
        /// order.
        /// </summary>
        private readonly ConcurrentDictionary<string, string[]> m_dialogues = new ConcurrentDictionary<string, string[]>();
        private readonly BlockingCollection<string> m_requests = new BlockingCollection<string>();
        /// <summary>
        /// Shared by all dialogues and incremented before use, so the first in-dialogue request
        /// carries CSeq 2, above the 1 of every out-of-dialogue request.
        /// </summary>
        private int m_cseq = 1;

        public SipTestPeer()
        {
            new Thread(Receive) { IsBackground = true }.Start();
        }

        public int Port => ((IPEndPoint)m_udp.Client.LocalEndPoint).Port;

        /// <summary>Registered contacts: user → the contact's end point.</summary>
        public ConcurrentDictionary<string, IPEndPoint> Registered { get; } = new ConcurrentDictionary<string, IPEndPoint>();

        /// <summary>Calls the registered user from the number (INVITE with an audio offer); returns the call's Call-ID.</summary>
        public string Invite(string user, string from)
        {
            return Request(user, "INVITE", from, "Content-Type: application/sdp\r\n", "v=0\r\no=- 1 0 IN IP4 127.0.0.1\r\ns=-\r\nc=IN IP4 127.0.0.1\r\nt=0 0\r\nm=audio 4000 RTP/AVP 0\r\n");
        }

        /// <summary>Sends a request outside any dialogue (INVITE, OPTIONS, MESSAGE ...) to the registered user; returns its Call-ID.</summary>
        public string Request(string user, string method, string from, string extraHeaders = "", string body = "")
        {
            string callId = Guid.NewGuid().ToString("N");
            // The queue exists before the request goes out, so a fast answer is not dropped by
            // Receive.
            m_responses[callId] = new BlockingCollection<string>();
            Send(Registered[user], method + " sip:" + user + "@" + Registered[user] + " SIP/2.0\r\n" + Via() +
                "From: <sip:" + from + "@127.0.0.1>;tag=peer\r\nTo: <sip:" + user + "@127.0.0.1>\r\nCall-ID: " + callId + "\r\nCSeq: 1 " + method + "\r\n" +
                "Contact: <sip:" + from + "@127.0.0.1:" + Port + ">\r\n" + extraHeaders, body);
            return callId;
        }

        /// <summary>The next response of the call with a code at least minCode (earlier ones are skipped), or null.</summary>
        public string WaitResponse(string callId, int minCode, int timeoutMs = 5000)
        {
            DateTime end = DateTime.Now.AddMilliseconds(timeoutMs);
            // The remaining time is recomputed each round and clamped at zero, so after the
            // deadline responses already queued are still examined without waiting.
            while (m_responses[callId].TryTake(out string response, Math.Max(0, (int)(end - DateTime.Now).TotalMilliseconds)))
            {
                // Characters 8 to 10 hold the status code, e.g. 180 in "SIP/2.0 180 Ringing".
                // Skipped responses are consumed, so a later wait does not see them.
                if (int.Parse(response.Substring(8, 3)) >= minCode) return response;
            }

            return null;
        }

        /// <summary>The next request received with the method (others before it are dropped), or null.</summary>
        public string WaitRequest(string method, int timeoutMs = 5000)
        {
            DateTime end = DateTime.Now.AddMilliseconds(timeoutMs);
            while (m_requests.TryTake(out string request, Math.Max(0, (int)(end - DateTime.Now).TotalMilliseconds)))
            {
                if (request.StartsWith(method + " ")) return request;
            }

            return null;
        }

        /// <summary>Sends a request (NOTIFY, BYE ...) in the dialogue of a call the other side answered 200.</summary>
        public void SendInDialogue(string callId, string method, string extraHeaders = "", string body = "")
        {
            // d[1] is the callee's Contact URI: both the request URI and, through Endpoint, the
            // destination.
            string[] d = m_dialogues[callId];
            Send(Endpoint(d[1]), method + " " + d[1] + " SIP/2.0\r\n" + Via() + "From: " + d[2] + "\r\nTo: " + d[0] + "\r\nCall-ID: " + callId +
                "\r\nCSeq: " + Interlocked.Increment(ref m_cseq) + " " + method + "\r\n" + extraHeaders, body);
        }

        public static string Header(string message, string name)
        {
            // Matches the first line, case-insensitively, that starts with the name and a colon;
            // the lazy group drops a trailing carriage return, and a missing header gives null.
            Match m = Regex.Match(message, "^" + name + @":\s*(.*?)\r?$", RegexOptions.Multiline | RegexOptions.IgnoreCase);
            return m.Success ? m.Groups[1].Value : null;
        }

        public void Dispose() => m_udp.Close();

        private void Receive()
        {
            while (true)
            {
                IPEndPoint from = null;
                string text;
                try { text = Encoding.UTF8.GetString(m_udp.Receive(ref from)); }
                catch (ObjectDisposedException) { return; }
                catch (SocketException) { continue; }

                string callId = Header(text, "Call-ID");
                if (text.StartsWith("SIP/2.0 "))
                {
                    int code = int.Parse(text.Substring(8, 3));
                    // Only final responses to INVITEs this peer sent are acknowledged; provisional
                    // ones are just queued.
                    if (code >= 200 && Header(text, "CSeq").EndsWith("INVITE") && m_responses.TryGetValue(callId, out var responses))
                    {
                        string contact = Regex.Match(Header(text, "Contact") ?? "", "<([^>]*)>").Groups[1].Value;
                        if (code < 300) m_dialogues[callId] = new[] { Header(text, "To"), contact, Header(text, "From") };
                        // A 2xx is acknowledged in a new transaction to its Contact URI with a
                        // fresh Via. Any other final response, such as a 302, reuses the
                        // response's Via and targets the To URI.
                        string uri = code < 300 ? contact : Regex.Match(Header(text, "To"), "<([^>]*)>").Groups[1].Value;
                        Send(from, "ACK " + uri + " SIP/2.0\r\n" + (code < 300 ? Via() : "Via: " + Header(text, "Via") + "\r\n") +
                            "From: " + Header(text, "From") + "\r\nTo: " + Header(text, "To") + "\r\nCall-ID: " + callId + "\r\nCSeq: 1 ACK\r\n", "");
                    }

                    // Queued after the ACK is sent, so a waiting test never sees a final INVITE
                    // response before it has been acknowledged.
                    if (m_responses.TryGetValue(callId, out var list)) list.Add(text);
                    continue;
                }

                m_requests.Add(text);
                string method = text.Substring(0, text.IndexOf(' '));
                if (method == "ACK") continue;
                string extra = "";
                if (method == "REGISTER")
                {
                    string user = Regex.Match(Header(text, "To"), @"sip:([^@>;]+)@").Groups[1].Value;
                    Match contact = Regex.Match(Header(text, "Contact"), @"sip:(?:[^@>]*@)?([\d.]+):(\d+)");
                    // Expires: 0 removes the binding; any other value, or none, stores it,
                    // replacing an earlier one for the same user.
                    if (Header(text, "Expires") == "0") Registered.TryRemove(user, out _);
                    else Registered[user] = new IPEndPoint(IPAddress.Parse(contact.Groups[1].Value), int.Parse(contact.Groups[2].Value));
                    extra = "Contact: " + Header(text, "Contact") + ";expires=" + (Header(text, "Expires") ?? "60") + "\r\n";
                }

                string to = Header(text, "To");
                // Every Via line is copied in its order, and To gets the tag peer unless it
                // already has one.
                Send(from, "SIP/2.0 " + (method == "REFER" ? "202 Accepted" : "200 OK") + "\r\n" +
                    string.Join("", text.Split('\n').Where(l => l.StartsWith("Via:", StringComparison.OrdinalIgnoreCase)).Select(l => l.TrimEnd('\r') + "\r\n")) +
                    "From: " + Header(text, "From") + "\r\nTo: " + to + (to.Contains(";tag=") ? "" : ";tag=peer") + "\r\nCall-ID: " + callId +
                    "\r\nCSeq: " + Header(text, "CSeq") + "\r\n" + extra, "");
            }
        }

        private string Via() => "Via: SIP/2.0/UDP 127.0.0.1:" + Port + ";branch=z9hG4bK" + Guid.NewGuid().ToString("N") + "\r\nMax-Forwards: 70\r\n";

        private static IPEndPoint Endpoint(string uri)
        {
            Match m = Regex.Match(uri, @"@?([\d.]+):(\d+)");
            return new IPEndPoint(IPAddress.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value));
        }

        private void Send(IPEndPoint to, string head, string body)
        {
            // Content-Length is the body's UTF-8 byte count, and the blank line ends the head, so
            // every header passed in must already end with CRLF.
            byte[] bytes = Encoding.UTF8.GetBytes(head + "Content-Length: " + Encoding.UTF8.GetByteCount(body) + "\r\n\r\n" + body);
            m_udp.Send(bytes, bytes.Length, to);
        }
    }
}
