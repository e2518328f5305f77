// Stand-in for the SIPSorcery library (namespace SIPSorcery.SIP.App): keeps one SIP account registered with its
// registrar. Start runs it on a thread of its own: REGISTER (digest credentials when challenged), RegistrationSuccessful
// on a 2xx and a new REGISTER shortly before the granted expiry; RegistrationFailed on a failure answer (the agent then
// ends when exitOnUnequivocalFailure), RegistrationTemporaryFailure when no answer came in time; after maxRegisterAttempts
// failed attempts in a row RegistrationRemoved, and the agent ends. When the agent ends by itself it calls the action
// given to Start. Stop ends it (with a REGISTER of expiry 0 when asked).
using System;
using System.Linq;
using System.Net;
using System.Threading;

namespace SIPSorcery.SIP.App
{
    public class SIPRegistrationUserAgent
    {
        private readonly SIPTransport m_transport;
        private readonly SIPEndPoint m_outboundProxy;
        private readonly SIPURI m_aor;
        private readonly string m_authUsername;
        private readonly string m_password;
        private readonly string m_realm;
        private readonly string m_registrarHost;
        private readonly SIPURI m_contactURI;
        private readonly int m_expiry;
        private readonly string[] m_customHeaders;
        private readonly int m_attemptTimeout;
        private readonly int m_retryInterval;
        private readonly int m_maxRegisterAttempts;
        private readonly bool m_exitOnUnequivocalFailure;
        private readonly string m_callId = CallProperties.NewId();
        private readonly string m_fromTag = CallProperties.NewId();
        private readonly object m_sync = new object();
        private int m_cseq;
        private Thread m_thread;
        private ManualResetEvent m_stop;
        private Action m_cleanup;

        /// <summary>sipAccountAOR: the account (From and To); authUsername / password / realm (null: the challenge's): the
        /// digest credentials; registrarHost: host[:port] the REGISTERs go to (outboundProxy instead, when set);
        /// contactURI: the Contact (host 0.0.0.0: the transport's own address); expiry in seconds; customHeaders:
        /// "Name: value" lines; maxRegistrationAttemptTimeout: seconds to wait for an answer; registerFailureRetryInterval:
        /// seconds before trying again after a failure.</summary>
        public SIPRegistrationUserAgent(
            SIPTransport sipTransport,
            SIPEndPoint outboundProxy,
            SIPURI sipAccountAOR,
            string authUsername,
            string password,
            string realm,
            string registrarHost,
            SIPURI contactURI,
            int expiry,
            string[] customHeaders,
            int maxRegistrationAttemptTimeout,
            int registerFailureRetryInterval,
            int maxRegisterAttempts,
            bool exitOnUnequivocalFailure)
        {
            m_transport = sipTransport;
            m_outboundProxy = outboundProxy;
            m_aor = sipAccountAOR;
            m_authUsername = authUsername;
            m_password = password;
            m_realm = realm;
            m_registrarHost = registrarHost;
            m_contactURI = contactURI;
            m_expiry = expiry;
            m_customHeaders = customHeaders;
            m_attemptTimeout = maxRegistrationAttemptTimeout;
            m_retryInterval = registerFailureRetryInterval;
            m_maxRegisterAttempts = maxRegisterAttempts;
            m_exitOnUnequivocalFailure = exitOnUnequivocalFailure;
        }

        public event Action<SIPURI, SIPResponse> RegistrationSuccessful;

        public event Action<SIPURI, SIPResponse, string> RegistrationFailed;

        public event Action<SIPURI, SIPResponse, string> RegistrationTemporaryFailure;

        public event Action<SIPURI, SIPResponse> RegistrationRemoved;

        /// <summary>Starts registering; cleanup is called if the agent ends by itself. On a running agent it only
        /// replaces the cleanup action.</summary>
        public void Start(Action cleanup)
        {
            lock (m_sync)
            {
                m_cleanup = cleanup;
                if (m_thread != null && m_thread.IsAlive && !m_stop.WaitOne(0))
                {
                    return;
                }

                m_stop = new ManualResetEvent(false);
                m_thread = new Thread(Run) { IsBackground = true, Name = "SIP registration " + m_aor };
                m_thread.Start(m_stop);
            }
        }

        /// <summary>Stops the agent; sendZeroExpiryRegister: first removes the registration (REGISTER with expiry 0).</summary>
        public void Stop(bool sendZeroExpiryRegister)
        {
            lock (m_sync)
            {
                m_stop?.Set();
            }

            if (sendZeroExpiryRegister)
            {
                ThreadPool.QueueUserWorkItem(state => Register(0, out string unused));
            }
        }

        private void Run(object state)
        {
            var stop = (ManualResetEvent)state;
            int failures = 0;
            while (!stop.WaitOne(0))
            {
                SIPResponse response = Register(m_expiry, out string error);
                if (stop.WaitOne(0))
                {
                    return;
                }

                int wait = m_retryInterval;
                if (response != null && response.IsSuccess)
                {
                    failures = 0;
                    RegistrationSuccessful?.Invoke(m_aor, response);
                    int granted = GrantedExpiry(response);
                    wait = granted > 10 ? granted - 5 : Math.Max(1, granted / 2);
                }
                else
                {
                    failures++;
                    if (response == null)
                    {
                        RegistrationTemporaryFailure?.Invoke(m_aor, null, error);
                    }
                    else
                    {
                        // A 423 Interval Too Brief answer counts here as a plain failure, with no
                        // new REGISTER at the registrar's Min-Expires. SIPSorcery instead raises
                        // the expiry to that minimum and registers again.
                        RegistrationFailed?.Invoke(m_aor, response, error);
                        if (m_exitOnUnequivocalFailure)
                        {
                            End(stop);
                            return;
                        }
                    }

                    if (failures >= m_maxRegisterAttempts)
                    {
                        RegistrationRemoved?.Invoke(m_aor, response);
                        End(stop);
                        return;
                    }
                }

                stop.WaitOne(TimeSpan.FromSeconds(wait));
            }
        }

        private void End(ManualResetEvent stop)
        {
            stop.Set();
            m_cleanup?.Invoke();
        }

        /// <summary>One REGISTER (and its authenticated repeat when challenged); null when no final answer came.</summary>
        private SIPResponse Register(int expiry, out string error)
        {
            error = null;
            SIPResponse response = null;
            try
            {
                IPEndPoint registrar = m_outboundProxy?.EndPoint ?? SIPURI.ToEndPoint(m_registrarHost);
                for (int attempt = 0; attempt < 2; attempt++)
                {
                    SIPRequest register = NewRegister(expiry, registrar);
                    if (attempt == 1 && !SIPDigest.Authorize(register, response, m_authUsername, m_password, m_realm))
                    {
                        break;
                    }

                    response = m_transport.SendRequestAsync(register, TimeSpan.FromSeconds(m_attemptTimeout), CancellationToken.None, null).Result;
                    if (!SIPDigest.IsChallenge(response) || m_password == null)
                    {
                        break;
                    }
                }

                error = response == null
                    ? "Registration to " + m_registrarHost + " timed out"
                    : response.StatusCode + " " + response.ReasonPhrase;
            }
            catch (Exception ex)
            {
                error = "Registration to " + m_registrarHost + " failed: " + (ex.InnerException ?? ex).Message;
            }

            return response;
        }

        private SIPRequest NewRegister(int expiry, IPEndPoint registrar)
        {
            SIPRequest register = SIPRequest.Create(SIPMethodsEnum.REGISTER, new SIPURI(null, m_registrarHost, null),
                new SIPFromHeader(null, m_aor, m_fromTag), new SIPToHeader(null, m_aor, null), m_callId, Interlocked.Increment(ref m_cseq));
            register.Header.Contact.Add(new SIPContactHeader(m_contactURI, null));
            register.Header.Expires = expiry;
            if (m_customHeaders != null)
            {
                register.Header.UnknownHeaders.AddRange(m_customHeaders);
            }

            register.RemoteEndPoint = registrar;
            return register;
        }

        /// <summary>The expiry the registrar granted: our contact's expires parameter, else Expires, else what was asked.</summary>
        private int GrantedExpiry(SIPResponse response)
        {
            SIPContactHeader ours = response.Header.Contact.FirstOrDefault(c => c.ContactURI?.User == m_contactURI.User && c.Expires >= 0);
            if (ours != null)
            {
                return ours.Expires;
            }

            return response.Header.Expires >= 0 ? response.Header.Expires : m_expiry;
        }
    }
}
