/*
 * Serves toolkit requests by turning a token or user guid into a user, picking the running monitor
 * for that user's device, and handing the request to it. The user found is kept in a thread-static
 * field, so each request's helpers must run on the thread that set it. Most operations go through
 * the onDevice helpers, which return INVALIDARGUMENT for an unknown token, Error_Missing_Device
 * when no monitor serves the device, or the monitor's own answer. Call data is a shared string
 * map. Event clients get their events from queues that the event hub fills as it sends each event.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Remoting.Messaging;
using System.ServiceModel;
using System.Threading;
using Telvirex.TWS.GenericClass;
using TWS_Constants;
using TWS_Context;
using TWS_Database;
using TWS_Logger;

namespace TWS_ToolkitWebSvc
{
    /// <summary>The toolkit web service: each operation finds the caller's context by its token (a stored CToken's user) and
    /// asks the code that does the job: the monitor serving the device (Monitors, filled by the program's monitor starts),
    /// the controllers of CContext, the event hub (EventProvider). Call data and the event clients are kept here.</summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class CToolkitWebSvc : IToolkitWebSvc
    {
        /// <summary>The running monitors (SIP and CTI); each monitor's start adds it, its stop removes it.</summary>
        public static List<IGenericMonitor> Monitors { get; } = new List<IGenericMonitor>();

        /// <summary>How long an event client's request waits for an event.</summary>
        private const int c_EventWaitMs = 10000;

        /// <summary>An event client that has not asked for its events for this long has gone: it is dropped at the next event.</summary>
        private const int c_EventClientIdleMs = 60000;

        /// <summary>Lifetime of an API key created for a server: a year.</summary>
        private const string c_ApiKeyLifetimeMinutes = "525600";

        /// <summary>
        /// The hub whose GenericEventSent event fills the event clients' queues. It is also where
        /// TWS_SendMessageEvent sends and where TWs_WaitForGenricEvent listens.
        /// </summary>
        private readonly CGenericEventProvider m_eventProvider;
        /// <summary>
        /// Cache of token guid to user, filled by InitContext. A token's user is looked up in the
        /// database on its first use only; later calls reuse this entry.
        /// </summary>
        private readonly ConcurrentDictionary<string, CContact> m_contexts = new ConcurrentDictionary<string, CContact>();
        /// <summary>
        /// Call data by key, shared by all callers. The map lives as long as this single service
        /// instance and is never emptied here.
        /// </summary>
        private readonly ConcurrentDictionary<string, string> m_callData = new ConcurrentDictionary<string, string>();
        /// <summary>
        /// Event clients by the event id that TWS_ConnectToEventService returns. An entry leaves on
        /// disconnect, or when it has been idle longer than c_EventClientIdleMs and an event comes.
        /// </summary>
        private readonly ConcurrentDictionary<string, CEventClient> m_eventClients = new ConcurrentDictionary<string, CEventClient>();

        /// <summary>The user whose context the current request works in.</summary>
        [ThreadStatic]
        private static CContact t_user;

        /// <summary>An event client (ConnectToEventService): its user's events, kept until it gets them; when it last asked for them.</summary>
        private class CEventClient
        {
            /// <summary>
            /// Guid of the user whose events this client receives. The constructor's handler
            /// matches it against each event's userGuid.
            /// </summary>
            public string UserGuid;
            /// <summary>
            /// Set at creation and again by each TWS_GetEvent call. A client that never asks is
            /// dropped by the first event that comes more than a minute after its connection.
            /// </summary>
            public DateTime LastAsked = DateTime.Now;
            /// <summary>
            /// Unbounded queue. Events wait here until TWS_GetEvent or TWS_WaitForGenericEvent
            /// takes them.
            /// </summary>
            public BlockingCollection<CGenericEvent> Events = new BlockingCollection<CGenericEvent>();
        }

        /// <summary>
        /// The service and the hub share one handler, registered here for the service's lifetime.
        /// </summary>
        public CToolkitWebSvc(CGenericEventProvider eventProvider)
        {
            m_eventProvider = eventProvider;
            // Runs on whatever thread sends the event. It prunes idle clients first and then
            // queues the event for each remaining client of the event's user.
            m_eventProvider.GenericEventSent += genericEvent =>
            {
                CEventClient gone;
                // Keys are copied to an array before removal. For example, a client that last
                // asked 61 s ago (61000 > 60000 ms) is removed, while one that asked 59 s ago gets
                // the event.
                foreach (string idle in m_eventClients.Where(c => (DateTime.Now - c.Value.LastAsked).TotalMilliseconds > c_EventClientIdleMs).Select(c => c.Key).ToArray())
                {
                    m_eventClients.TryRemove(idle, out gone);
                }

                // An event whose userGuid matches no client is not queued anywhere. Two clients of
                // the same user each get the same event object.
                foreach (CEventClient client in m_eventClients.Values.Where(c => c.UserGuid == genericEvent.userGuid))
                {
                    client.Events.Add(genericEvent);
                }
            };
        }

        #region contexts

        /// <summary>
        /// Looks up the token, then the user it names. It caches the pair and, when asked, starts
        /// CTI monitoring of each of the user's devices.
        /// </summary>
        public CResult InitContext(string tokenGuid, bool withMonitor, EWhereToExecute where = EWhereToExecute.None)
        {
            // A token without a UserGuid, or a user guid that is not a user contact, gives the
            // Unknown token result below.
            CToken token = CContext.Database.Queryable<CToken>().FirstOrDefault(t => t.Guid == tokenGuid);
            CContact user = token?.UserGuid == null ? null : userByGuid(token.UserGuid);
            if (user == null)
            {
                return new CResult { ErrorMessage = "Unknown token " + tokenGuid };
            }

            // Fills both the cache and the current thread's user, so calls made next on this
            // thread work in this user's context.
            m_contexts[tokenGuid] = t_user = user;
            if (withMonitor)
            {
                // A user with no device list starts nothing. Each device uses its own domain, or
                // the user's domain when the device has none. A device with no matching monitor is
                // skipped, and the start results are not checked.
                foreach (CDevice device in user.Devices ?? new List<CDevice>())
                {
                    getGenericMonitor(device.Protocole, device.DomainGuid ?? user.DomainGuid)?.WebStartCTIMonitor(where.ToString(), device.Number);
                }
            }

            return new CResult();
        }

        /// <summary>
        /// Sets the current thread's user to that user, or to null when the guid is not a user. No
        /// token is checked.
        /// </summary>
        public void InitContextByUserGuid(string userGuid)
        {
            t_user = userByGuid(userGuid);
        }

        /// <summary>
        /// Searches every domain for the device number.
        /// </summary>
        public CResult InitDeviceContext(string deviceNumber, EGuidType deviceType)
        {
            return InitDeviceContext(null, deviceNumber);
        }

        /// <summary>
        /// Sets the current thread's user to userFound when given. Otherwise it uses the first user
        /// contact in that domain (any domain when domainGuid is null) that has a device with the
        /// number. It fails with a message when none does.
        /// </summary>
        public CResult InitDeviceContext(string domainGuid, string deviceNumber, EWhereToExecute where = EWhereToExecute.None, CContact userFound = null)
        {
            t_user = userFound ?? CContext.Database.Queryable<CContact>().FirstOrDefault(c => c.IsUser && (domainGuid == null || c.DomainGuid == domainGuid)
                && c.Devices != null && c.Devices.Any(d => d.Number == deviceNumber));
            return t_user != null ? new CResult() : new CResult { ErrorMessage = "No user has the device " + deviceNumber };
        }

        /// <summary>
        /// Returns the domain's monitor with a provider of the protocol, else any monitor of the
        /// domain. It returns null when the domain has none. Monitors that are not CGenericMonitor
        /// are never chosen.
        /// </summary>
        public IGenericMonitor getGenericMonitor(EProtocol protocol, string domainGuid)
        {
            // The list is searched while its lock is held.
            lock (Monitors)
            {
                // the domain's monitor whose links speak the protocol, else the domain's monitor (a CTI link serves its users' phones)
                return (Monitors.OfType<CGenericMonitor>().FirstOrDefault(m => m.m_domain?.Guid == domainGuid
                    && m.genericProvider.Values.OfType<CGenericProvider>().Any(p => p.m_ProtocolType == protocol))
                    ?? Monitors.OfType<CGenericMonitor>().FirstOrDefault(m => m.m_domain?.Guid == domainGuid)) as IGenericMonitor;
            }
        }

        /// <summary>
        /// A protocol string that does not parse as an EProtocol gives null.
        /// </summary>
        public IGenericMonitor getGenericMonitorByString(string protocol, string domainGuid)
        {
            EProtocol value;
            // Enum.TryParse is case-sensitive here. It accepts an EProtocol name or a number
            // string.
            return Enum.TryParse(protocol, out value) ? getGenericMonitor(value, domainGuid) : null;
        }

        /// <summary>
        /// Null when no contact has that guid or the contact is not a user.
        /// </summary>
        private static CContact userByGuid(string userGuid)
        {
            return CContext.Database.Queryable<CContact>().FirstOrDefault(c => c.Guid == userGuid && c.IsUser);
        }

        /// <summary>The token's user (its context is computed on the token's first use), null for an unknown token.</summary>
        private CContact context(string tokenGuid)
        {
            // Cached tokens skip the database. A null token goes straight to InitContext.
            CContact user;
            if (tokenGuid != null && m_contexts.TryGetValue(tokenGuid, out user))
            {
                return t_user = user;
            }

            // An uncached token is looked up without starting any monitor. On failure the result
            // is null, and the thread's user is left as it was.
            return InitContext(tokenGuid, false).Ok ? t_user : null;
        }

        /// <summary>
        /// Returns the user's DefaultDevice, else the first device in the list, else null. A null
        /// user gives null.
        /// </summary>
        private static CDevice defaultDevice(CContact user)
        {
            return user?.DefaultDevice ?? user?.Devices?.FirstOrDefault();
        }

        /// <summary>The monitor serving the user's device of that number (the default device when null, szDevice then set to it):
        /// the monitor of the device's protocol and domain; for a number that is not the user's, the one of the user's default device.</summary>
        private IGenericMonitor monitorOf(CContact user, ref string szDevice)
        {
            // The ref parameter is copied to a local because a lambda cannot capture a ref
            // parameter.
            string number = szDevice;
            // A number that is not one of the user's devices falls back to the default device. So
            // for user devices 201 and 202 with default 201, asking for 999 routes to 201's
            // monitor, and szDevice stays 999.
            CDevice device = user?.Devices?.FirstOrDefault(d => d.Number == number) ?? defaultDevice(user);
            // Only a null request is rewritten. In the example, null becomes 201, and the monitor
            // is asked about 201.
            if (szDevice == null) szDevice = device?.Number;
            // The device's domain is used first, then the user's domain.
            return device == null ? null : getGenericMonitor(device.Protocole, device.DomainGuid ?? user.DomainGuid);
        }

        /// <summary>The request on the monitor of the token's user's device (default device when szDevice is null):
        /// INVALIDARGUMENT for an unknown token, Error_Missing_Device when no monitor serves the device.</summary>
        private int onDevice(string tokenGuid, string szDevice, Func<IGenericMonitor, string, EError> request)
        {
            // Also sets the thread's user, which lambdas that call helpers such as NormalizeNumber
            // rely on.
            CContact user = context(tokenGuid);
            if (user == null) return (int)EError.INVALIDARGUMENT;
            IGenericMonitor monitor = monitorOf(user, ref szDevice);
            // The EError answer is cast to int for the web service.
            return (int)(monitor == null ? EError.Error_Missing_Device : request(monitor, szDevice));
        }

        /// <summary>The same for a request that answers with something else than an EError (the default value when it cannot be asked).</summary>
        private T onDevice<T>(string tokenGuid, string szDevice, Func<IGenericMonitor, string, T> request)
        {
            // Unlike the int version, an unknown token and a missing monitor both give default(T).
            // That is null for reference types and for int?.
            CContact user = context(tokenGuid);
            IGenericMonitor monitor = user == null ? null : monitorOf(user, ref szDevice);
            // Either failure gives default(T).
            return monitor == null ? default(T) : request(monitor, szDevice);
        }

        #endregion

        #region diagnostics

        /// <summary>
        /// Returns an empty connection, so clients can test the connection type's serialization.
        /// </summary>
        public CGenericConnection TWS_GetCGenericConnectionTest()
        {
            return new CGenericConnection();
        }

        /// <summary>
        /// Gives the EError member name. A number with no member comes back as its digits.
        /// </summary>
        public string TWS_GetErrorMsg(int error)
        {
            return ((EError)error).ToString();
        }

        /// <summary>
        /// Only a CTI CMonitor can log to a syslog host. Any other monitor, or none, makes this a
        /// no-op.
        /// </summary>
        public void TWS_StartSysLog(string domainGuid, string protocol, string Ip)
        {
            (getGenericMonitorByString(protocol, domainGuid) as Telvirex.TWS.Server.CTI.CMonitor)?.StartSysLog(Ip);
        }

        /// <summary>
        /// Likewise a no-op unless the monitor found is a CTI CMonitor.
        /// </summary>
        public void TWS_StopSysLog(string domainGuid, string protocol)
        {
            (getGenericMonitorByString(protocol, domainGuid) as Telvirex.TWS.Server.CTI.CMonitor)?.StopSysLog();
        }

        /// <summary>
        /// The device is set before tracing is turned on, so the trace starts with the device
        /// already chosen.
        /// </summary>
        public void TWS_StartPduTrace(string domainGuid, string protocol, string device)
        {
            var monitor = getGenericMonitorByString(protocol, domainGuid) as CGenericMonitor;
            if (monitor == null) return;
            monitor.m_pduDeviceToTrace = device;
            monitor.bPduTrace = true;
        }

        /// <summary>
        /// Only the flag is cleared. The traced device stays set until the next start.
        /// </summary>
        public void TWS_StopPduTrace(string domainGuid, string protocol)
        {
            var monitor = getGenericMonitorByString(protocol, domainGuid) as CGenericMonitor;
            if (monitor != null) monitor.bPduTrace = false;
        }

        /// <summary>
        /// Turns on raw PDU tracing in every CGenericMonitor in every domain, under the list lock.
        /// </summary>
        public void TWS_StartRawPduTrace()
        {
            lock (Monitors) foreach (CGenericMonitor monitor in Monitors.OfType<CGenericMonitor>()) monitor.bRawPduTrace = true;
        }

        /// <summary>
        /// Turns raw PDU tracing off in every CGenericMonitor.
        /// </summary>
        public void TWS_StopRawPduTrace()
        {
            lock (Monitors) foreach (CGenericMonitor monitor in Monitors.OfType<CGenericMonitor>()) monitor.bRawPduTrace = false;
        }

        #endregion

        #region resolution, numbering, presence

        /// <summary>
        /// Uses the thread's current user, so a context must have been set earlier on this thread.
        /// The == true turns a null user or device list into false.
        /// </summary>
        public bool IsMyDevice(string Device)
        {
            return t_user?.Devices?.Any(d => d.Number == Device) == true;
        }

        /// <summary>
        /// The token's context is set first, then the device is checked against that user.
        /// </summary>
        public bool TWS_IsMyDevice(string tokenGuid, string Device)
        {
            return context(tokenGuid) != null && IsMyDevice(Device);
        }

        /// <summary>
        /// Passing a null number makes monitorOf use the user's default device and write its number
        /// back. An unknown user gives null.
        /// </summary>
        public string getMyvmNumber(string userGuid)
        {
            CContact user = userByGuid(userGuid);
            string number = null;
            // The number here is the default device's number that monitorOf wrote back.
            return monitorOf(user, ref number)?.GetDevicevmNumber(number);
        }

        /// <summary>
        /// Returns the contact found for the number as the token's user sees it. It returns null
        /// for an unknown token or a failed resolution.
        /// </summary>
        public CContact TWS_Resolve(string tokenGuid, string number)
        {
            CContact user = context(tokenGuid);
            CContact contact = null;
            return user != null && CContext.Controllers.Contacts.Resolve(ref contact, number, user.Guid, user.DomainGuid).Ok ? contact : null;
        }

        /// <summary>The party to call: the number to dial, with the contact card found for it.</summary>
        public CGenericUser TWS_ResolveForCall(string tokenGuid, string number)
        {
            // Null only for an unknown token.
            CContact user = context(tokenGuid);
            if (user == null) return null;
            // The party keeps both the normalized number to dial and the number as given.
            var party = new CGenericUser { m_publicUserNumber = NormalizeNumber(number), m_rawUserNumber = number };
            // The party object itself is handed to Resolve. The party is returned whether or not a
            // contact was found, with its two numbers always set.
            CContact contact = party;
            CContext.Controllers.Contacts.Resolve(ref contact, number, user.Guid, user.DomainGuid);
            return party;
        }

        /// <summary>The contact of searchNumber as the user of the supervised device sees it.</summary>
        public CContact TWS_ResolveForSupervistion(string tokenGuid, string supervisedNumber, string searchNumber)
        {
            // context sets the token's user first, so its domain is the one searched.
            // InitDeviceContext then replaces the thread's user with the user owning the
            // supervised device in that domain.
            if (context(tokenGuid) == null || InitDeviceContext(t_user.DomainGuid, supervisedNumber).ErrorMessage != null) return null;
            CContact contact = null;
            // The search runs as the supervised device's user, not as the token's user.
            return CContext.Controllers.Contacts.Resolve(ref contact, searchNumber, t_user.Guid, t_user.DomainGuid).Ok ? contact : null;
        }

        /// <summary>
        /// Runs TWS_Resolve on a thread-pool thread through the delegate's BeginInvoke. The
        /// thread's user is set on that pool thread by context.
        /// </summary>
        public IAsyncResult BeginResolve(string tokenGuid, string number, AsyncCallback callback, object asyncState)
        {
            return new ResolveProcedureAsyncStub(TWS_Resolve).BeginInvoke(tokenGuid, number, callback, asyncState);
        }

        public CContact EndResolve(IAsyncResult result)
        {
            // The IAsyncResult from BeginInvoke is a remoting AsyncResult. Its AsyncDelegate is
            // the stub that started the call, and EndInvoke on it returns the contact or rethrows.
            return ((ResolveProcedureAsyncStub)((AsyncResult)result).AsyncDelegate).EndInvoke(result);
        }

        /// <summary>
        /// The token only sets the context. Normalization uses the thread's user's domain.
        /// </summary>
        public string TWS_NormalizeNumber(string tokenGuid, string szTo)
        {
            return context(tokenGuid) == null ? null : NormalizeNumber(szTo);
        }

        public string NormalizeNumber(string szTo)
        {
            // With no current user, a null domain is passed to the dialing plan.
            return CContext.Controllers.DialingPlan.NormalizeNumberFromCallerToPbx(t_user?.DomainGuid, szTo);
        }

        public string TWS_NormalizeSMSNumber(string tokenGuid, string szTo)
        {
            // context sets the thread's user, so its domain is used.
            return context(tokenGuid) == null ? null : NormalizeSMSNumber(t_user.DomainGuid, szTo);
        }

        /// <summary>An SMS goes to the number in its full form, the plus kept.</summary>
        public string NormalizeSMSNumber(string guidDomain, string szTo)
        {
            // Applies the domain's incoming connection rules. The last argument is true here, and
            // false in TWS_ResolveNumber.
            return CContext.Controllers.DialingPlan.NormalizeNumber(guidDomain, szTo, EDialingPlanRuleType.eConnection, EDialingPlanRuleDirection.eIn, true);
        }

        public string TWS_ResolveNumber(string tokenGuid, string szTo)
        {
            // Null for an unknown token. Otherwise the token's user's domain is used.
            return context(tokenGuid) == null ? null : TWS_ResolveNumber(szTo);
        }

        public string TWS_ResolveNumberByUserGuid(string tokenGuid, string userGuid, string szTo)
        {
            // A given userGuid replaces the token check. An unknown userGuid leaves no current
            // user, and the null domain is passed on.
            if (!string.IsNullOrEmpty(userGuid)) InitContextByUserGuid(userGuid);
            else if (context(tokenGuid) == null) return null;
            return TWS_ResolveNumber(szTo);
        }

        /// <summary>The number to dial for szTo: the PBX's prefixes of the user's domain applied.</summary>
        public string TWS_ResolveNumber(string szTo)
        {
            // Applies the outgoing connection rules of the current user's domain, with false as
            // the last argument.
            return CContext.Controllers.DialingPlan.NormalizeNumber(t_user?.DomainGuid, szTo, EDialingPlanRuleType.eConnection, EDialingPlanRuleDirection.eOut, false);
        }

        /// <summary>
        /// Takes the number from the device's monitor. With a null szDevice it uses the user's
        /// default device.
        /// </summary>
        public string TWS_GetDevicevmNumber(string tokenGuid, string szDevice)
        {
            return onDevice(tokenGuid, szDevice, (m, d) => m.GetDevicevmNumber(d));
        }

        public string TWS_GetBisNumber(string tokenGuid, string szDevice)
        {
            // Null for an unknown token or a device no monitor serves.
            return onDevice(tokenGuid, szDevice, (m, d) => m.GetBisNumber(d));
        }

        /// <summary>The presence of the user whose user name it is: connected when a Connection or Telecommuting presence says so.</summary>
        public CMiniPresence TWS_GetUserPresence(string username_or_email)
        {
            // Matches the username exactly. Null when no user has it.
            CContact user = CContext.Database.Queryable<CContact>().FirstOrDefault(c => c.IsUser && c.UserInfos != null && c.UserInfos.Username == username_or_email);
            if (user == null) return null;
            CResult<CPresence> connected = CContext.Controllers.Contacts.UserIsConnectedByPresence(user.Guid);
            // connected is the call's Ok flag. presence names the presence type found, and is null
            // when there is none.
            return new CMiniPresence { userGuid = user.Guid, connected = connected.Ok, presence = connected.Result?.Type.ToString() };
        }

        #endregion

        #region monitoring and state

        /// <summary>
        /// szApp names the application on whose behalf monitoring starts. The device falls back to
        /// the default device as in monitorOf.
        /// </summary>
        public int TWS_WebStartMonitor(string tokenGuid, string szApp, string szDevice) => onDevice(tokenGuid, szDevice, (m, d) => m.WebStartCTIMonitor(szApp, d));
        public int TWS_WebStopMonitor(string tokenGuid, string szApp, string szDevice) => onDevice(tokenGuid, szDevice, (m, d) => m.WebStopCTIMonitor(szApp, d));
        /// <summary>
        /// True only when the monitor answers EError.None. An unknown token or a missing monitor
        /// gives false.
        /// </summary>
        public bool TWS_StopMonitor(string tokenGuid, string szDevice) => onDevice(tokenGuid, szDevice, (m, d) => m.StopMonitor(d)) == (int)EError.None;
        public int TWS_WebResetDeviceMonitor(string tokenGuid, string szDevice) => onDevice(tokenGuid, szDevice, (m, d) => m.WebResetDeviceMonitor(d));
        public int TWS_WebRegisterVirtualSip(string tokenGuid, string szApp, string szDevice) => onDevice(tokenGuid, szDevice, (m, d) => m.WebRegisterVirtualSip(szApp, d));
        public int TWS_WebUnRegisterVirtualSip(string tokenGuid, string szApp, string szDevice) => onDevice(tokenGuid, szDevice, (m, d) => m.WebUnRegisterVirtualSip(szApp, d));
        public int TWS_SnapshotDevice(string tokenGuid, string szDevice) => onDevice(tokenGuid, szDevice, (m, d) => m.SnapshotDevice(d));

        /// <summary>
        /// The device number is the userGuid user's default device. Because onDevice then sets the
        /// token's user, the monitor is chosen from the token user's devices. A number not among
        /// them routes to the token user's default device.
        /// </summary>
        public int TWS_QueryDevice(string tokenGuid, string userGuid, short f)
        {
            InitContextByUserGuid(userGuid);
            long id;
            // An unknown userGuid gives INVALIDARGUMENT before the token is looked at. The query's
            // id output is discarded.
            return t_user == null ? (int)EError.INVALIDARGUMENT : onDevice(tokenGuid, defaultDevice(t_user)?.Number, (m, d) => m.QueryDevice(d, f, out id));
        }

        /// <summary>The device's calls now.</summary>
        public CGenericCCo[] TWS_QueryCCosByDevice(string tokenGuid, string szDevice)
        {
            // Null for an unknown token, a missing monitor, or a number the monitor has no
            // CGenericDevice for.
            CGenericDevice device = monitored(tokenGuid, szDevice);
            device?.getGenericActiveCco();
            return device?.genericCCos;
        }

        /// <summary>
        /// Uses the token user's default device.
        /// </summary>
        public CGenericCCo[] TWS_QueryCCosByDefaultDevice(string tokenGuid) => TWS_QueryCCosByDevice(tokenGuid, null);
        public CGenericConnection TWS_QueryConnection(string tokenGuid, string szDevice, string szCall) => monitored(tokenGuid, szDevice)?.getGenericConnection(szCall);
        /// <summary>
        /// Flattens the connections of all the device's calls, in call order. Null when the device
        /// is not found.
        /// </summary>
        public CGenericConnection[] TWS_QueryConnectionsByDevice(string togenGuid, string szDevice) => TWS_QueryCCosByDevice(togenGuid, szDevice)?.SelectMany(cco => cco.m_Connections).ToArray();
        public CGenericConnection TWS_GetActiveConnection(string tokenGuid, string szDevice) => monitored(tokenGuid, szDevice)?.getGenericActiveConnection();
        public CGenericCCo TWS_GetActiveCCo(string tokenGuid, string szDevice) => monitored(tokenGuid, szDevice)?.getGenericActiveCco();

        /// <summary>
        /// Searches every monitor of every domain, with no token. It returns the active connection
        /// of the first monitor, in list order, whose device has one.
        /// </summary>
        public CGenericConnection TWS_QueryConnectionActiveFromAllDomain(string szDevice)
        {
            lock (Monitors)
            {
                return Monitors.Select(m => (m.getDeviceByNumber(szDevice) as CGenericDevice)?.getGenericActiveConnection()).FirstOrDefault(c => c != null);
            }
        }

        /// <summary>The monitored device of that number (of the token's user's default device when null), null when none.</summary>
        private CGenericDevice monitored(string tokenGuid, string szDevice) => onDevice(tokenGuid, szDevice, (m, d) => m.getDeviceByNumber(d) as CGenericDevice);

        /// <summary>
        /// Only a CTI CMonitor reports provider state. Otherwise the result is an empty array,
        /// never null.
        /// </summary>
        public CProviderInfos[] TWS_GetProvidersState(string domainGuid, EProtocol protocol)
        {
            return (getGenericMonitor(protocol, domainGuid) as Telvirex.TWS.Server.CTI.CMonitor)?.GetProvidersState() ?? new CProviderInfos[0];
        }

        /// <summary>
        /// Reports devices between the two numbers from the CTI monitor, or an empty array.
        /// </summary>
        public CDeviceInfos[] TWS_GetDevicesState(string domainGuid, EProtocol protocol, string firstNumber, string lastNumber)
        {
            return (getGenericMonitor(protocol, domainGuid) as Telvirex.TWS.Server.CTI.CMonitor)?.GetDevicesState(firstNumber, lastNumber) ?? new CDeviceInfos[0];
        }

        #endregion

        #region call control

        /// <summary>
        /// Each call-control operation below returns the monitor's EError as int. A null szDevice
        /// uses the token user's default device.
        /// </summary>
        public int TWS_ActionSendDTMFActiveCall(string tokenGuid, string szDevice, string szDTMF) => onDevice(tokenGuid, szDevice, (m, d) => m.ActionSendDTMFCallActive(d, szDTMF));
        public int TWS_AcceptOfferingCall(string tokenGuid, string szCall, string szDevice) => onDevice(tokenGuid, szDevice, (m, d) => m.AcceptOfferingCall(szCall, d));
        /// <summary>
        /// The monitor is the active device's one. The held call and device are passed through
        /// unchanged.
        /// </summary>
        public int TWS_AlternateCall(string tokenGuid, string szActiveCall, string szActiveDev, string szHeldCall, string szHeldDev) => onDevice(tokenGuid, szActiveDev, (m, d) => m.AlternateCall(szActiveCall, d, szHeldCall, szHeldDev));
        public int TWS_AlternateCallActive(string tokenGuid, string szDevice) => onDevice(tokenGuid, szDevice, (m, d) => m.AlternateCallActive(d));
        /// <summary>
        /// The ByDefaultDevice forms pass a null device, which onDevice resolves to the default
        /// device.
        /// </summary>
        public int TWS_AlternateCallActiveByDefaultDevice(string tokenGuid) => TWS_AlternateCallActive(tokenGuid, null);
        public int TWS_Bis(string tokenGuid, string szDevice) => onDevice(tokenGuid, szDevice, (m, d) => m.Bis(d));
        public int TWS_BisByDefaultDevice(string tokenGuid) => TWS_Bis(tokenGuid, null);
        public int TWS_AnswerCall(string tokenGuid, string szCall, string szDevice) => onDevice(tokenGuid, szDevice, (m, d) => m.AnswerCall(szCall, d));
        public int TWS_AnswerCallQueued(string tokenGuid, string szDevice) => onDevice(tokenGuid, szDevice, (m, d) => m.AnswerCallQueued(d));
        public int TWS_AnswerCallQueuedByDefaultDevice(string tokenGuid) => TWS_AnswerCallQueued(tokenGuid, null);
        public int TWS_AutoAnswerCallFrom(string tokenGuid, string szDevice, string szFrom) => onDevice(tokenGuid, szDevice, (m, d) => m.AutoAnswerCallFrom(d, szFrom));
        public int TWS_AutoAnswerCallFromByDefaultDevice(string tokenGuid, string szFrom) => TWS_AutoAnswerCallFrom(tokenGuid, null, szFrom);
        public int TWS_CallbackConnection(string tokenGuid, string szCall, string szDevice) => onDevice(tokenGuid, szDevice, (m, d) => m.CallbackConnection(szCall, d));
        public int TWS_CallbackConnectionActive(string tokenGuid, string szDevice) => onDevice(tokenGuid, szDevice, (m, d) => m.CallbackConnectionActive(d));
        public int TWS_ClearConnection(string tokenGuid, string szCall, string szDevice) => onDevice(tokenGuid, szDevice, (m, d) => m.ClearConnection(szCall, d));
        public int TWS_ConferenceClearConnection(string tokenGuid, string szCall, string szDevice, string szotherDevice) => onDevice(tokenGuid, szDevice, (m, d) => m.ConferenceClearConnection(szCall, d, szotherDevice));
        public int TWS_ClearConnectionActive(string tokenGuid, string szDevice) => onDevice(tokenGuid, szDevice, (m, d) => m.ClearConnectionActive(d));
        public int TWS_ClearActiveCallByDefaultDevice(string tokenGuid) => TWS_ClearConnectionActive(tokenGuid, null);
        public int TWS_ClearConnectionActiveByDefaultDevice(string tokenGuid) => TWS_ClearConnectionActive(tokenGuid, null);
        public int TWS_ConferenceCall(string tokenGuid, string szActiveCall, string szActiveDev, string szHeldCall, string szHeldDev) => onDevice(tokenGuid, szActiveDev, (m, d) => m.ConferenceCall(szActiveCall, d, szHeldCall, szHeldDev));
        public int TWS_ConferenceCallActive(string tokenGuid, string szDevice) => onDevice(tokenGuid, szDevice, (m, d) => m.ConferenceCallActive(d));
        public int TWS_ConferenceCallActiveByDefaultDevice(string tokenGuid) => TWS_ConferenceCallActive(tokenGuid, null);
        public int TWS_ConsultationCall(string tokenGuid, string szCall, string szDevice, string szTo) => onDevice(tokenGuid, szDevice, (m, d) => m.ConsultationCall(szCall, d, szTo));
        public int TWS_ConsultationCallActive(string tokenGuid, string szDevice, string szTo) => onDevice(tokenGuid, szDevice, (m, d) => m.ConsultationCallActive(d, szTo));
        public int TWS_ConsultationCallActiveByDefaultDevice(string tokenGuid, string szTo) => TWS_ConsultationCallActive(tokenGuid, null, szTo);
        public int TWS_DivertCall(string tokenGuid, string szCall, string szDevice, string szTo) => onDevice(tokenGuid, szDevice, (m, d) => m.DivertCall(szCall, d, szTo));
        public int TWS_DivertCallFromQueue(string tokenGuid, string szCall, string szDevice, string szTo) => onDevice(tokenGuid, szDevice, (m, d) => m.DivertCallFromQueue(szCall, d, szTo));
        /// <summary>
        /// Same as TWS_DivertCallFromQueue. szCaller is not passed on.
        /// </summary>
        public int TWS_DivertCallFromQueue2(string tokenGuid, string szCall, string szDevice, string szTo, string szCaller) => TWS_DivertCallFromQueue(tokenGuid, szCall, szDevice, szTo);
        public int TWS_DivertCallActive(string tokenGuid, string szDevice, string szTo) => onDevice(tokenGuid, szDevice, (m, d) => m.DivertCallActive(d, szTo));
        public int TWS_DivertCallQueued(string tokenGuid, string szDevice, string szTo) => onDevice(tokenGuid, szDevice, (m, d) => m.DivertCallQueued(d, szTo));
        public int TWS_DivertCallQueuedByDefaultDevice(string tokenGuid, string szTo) => TWS_DivertCallQueued(tokenGuid, null, szTo);
        /// <summary>
        /// Another name for TWS_DivertCallFromQueue.
        /// </summary>
        public int TWS_DivertQueueCall(string tokenGuid, string szCall, string szDevice, string szTo) => TWS_DivertCallFromQueue(tokenGuid, szCall, szDevice, szTo);
        public int TWS_HoldCall(string tokenGuid, string szCall, string szDevice) => onDevice(tokenGuid, szDevice, (m, d) => m.HoldCall(szCall, d));
        public int TWS_HoldCallActive(string tokenGuid, string szDevice) => onDevice(tokenGuid, szDevice, (m, d) => m.HoldCallActive(d));
        public int TWS_HoldCallActiveByDefaultDevice(string tokenGuid) => TWS_HoldCallActive(tokenGuid, null);
        public int TWS_InterceptCall(string tokenGuid, string szDevice, string szTo) => onDevice(tokenGuid, szDevice, (m, d) => m.InterceptCall(d, szTo));
        public int TWS_InterceptCallByDefaultDevice(string tokenGuid, string szTo) => TWS_InterceptCall(tokenGuid, null, szTo);
        public int TWS_MakeCall(string tokenGuid, string szDevice, string szTo) => onDevice(tokenGuid, szDevice, (m, d) => m.MakeCall(d, szTo));
        public int TWS_MakeCallByDefaultDevice(string tokenGuid, string szTo) => TWS_MakeCall(tokenGuid, null, szTo);
        /// <summary>
        /// OpenMakeCall exists only on CGenericMonitor. A monitor of another type makes the cast
        /// throw InvalidCastException.
        /// </summary>
        public int TWS_OpenMakeCall(string tokenGuid, string szDevice, string szTo) => onDevice(tokenGuid, szDevice, (m, d) => ((CGenericMonitor)m).OpenMakeCall(d, szTo));
        public int TWS_OpenMakeCallByDefaultDevice(string tokenGuid, string szTo) => TWS_OpenMakeCall(tokenGuid, null, szTo);
        /// <summary>
        /// Only the call and the device reach the monitor.
        /// </summary>
        public int TWS_ReconnectCall(string tokenGuid, string szCall, string szDevice, string szHeldCall, string szHeldDevice) => onDevice(tokenGuid, szDevice, (m, d) => m.ReconnectCall(szCall, d));
        public int TWS_ReconnectCallActive(string tokenGuid, string szDevice) => onDevice(tokenGuid, szDevice, (m, d) => m.ReconnectCallActive(d));
        public int TWS_ReconnectCallActiveByDefaultDevice(string tokenGuid) => TWS_ReconnectCallActive(tokenGuid, null);
        public int TWS_RetrieveCall(string tokenGuid, string szCall, string szDevice) => onDevice(tokenGuid, szDevice, (m, d) => m.RetrieveCall(szCall, d));
        public int TWS_RetrieveCallHeld(string tokenGuid, string szDevice) => onDevice(tokenGuid, szDevice, (m, d) => m.RetrieveCallHeld(d));
        public int TWS_RetrieveCallHeldByDefaultDevice(string tokenGuid) => TWS_RetrieveCallHeld(tokenGuid, null);
        public int TWS_SingleStepTrans(string tokenGuid, string szCall, string szDevice, string szTo) => onDevice(tokenGuid, szDevice, (m, d) => m.SingleStepTransfer(szCall, d, szTo));
        public int TWS_SingleStepTransActive(string tokenGuid, string szDevice, string szTo) => onDevice(tokenGuid, szDevice, (m, d) => m.SingleStepTransferActive(d, szTo));
        public int TWS_SingleStepTransActiveByDefaultDevice(string tokenGuid, string szTo) => TWS_SingleStepTransActive(tokenGuid, null, szTo);
        public int TWS_TransferCall(string tokenGuid, string szCall, string szDevice, string szHeldCall, string szHeldDev) => onDevice(tokenGuid, szDevice, (m, d) => m.TransferCall(szCall, d, szHeldCall, szHeldDev));
        public int TWS_TransferCallTransActive(string tokenGuid, string szDevice) => onDevice(tokenGuid, szDevice, (m, d) => m.TransferCallActive(d));
        public int TWS_TransferCallActiveByDefaultDevice(string tokenGuid) => TWS_TransferCallTransActive(tokenGuid, null);
        public int TWS_ParkCall(string tokenGuid, string szCall, string szDevice, string szTo) => onDevice(tokenGuid, szDevice, (m, d) => m.ParkCall(szCall, d, szTo));
        /// <summary>
        /// Always uses the default device.
        /// </summary>
        public int TWS_ParkCallActiveByDefaultDevice(string tokenGuid, string szTo) => onDevice(tokenGuid, null, (m, d) => m.ParkCallActive(d, szTo));
        /// <summary>
        /// The facility is sent from the token user's default device.
        /// </summary>
        public int TWS_SendFacility(string tokenGuid, string szPrefix, string szArg) => onDevice(tokenGuid, null, (m, d) => m.SendFacility(d, szPrefix, szArg));

        /// <summary>
        /// True only on EError.None, as with TWS_StopMonitor.
        /// </summary>
        public bool TWS_SetNextActionCall(string tokenGuid, string szCall, string szDevice, string szAction) => onDevice(tokenGuid, szDevice, (m, d) => m.SetNextActionCall(szCall, d, szAction)) == (int)EError.None;
        public bool TWS_SetNextActionCallActive(string tokenGuid, string szDevice, string szAction) => onDevice(tokenGuid, szDevice, (m, d) => m.SetNextActionCallActive(d, szAction)) == (int)EError.None;

        /// <summary>No monitor carries out a call's next action on request: the PBX's own call handling reads it.</summary>
        public bool TWS_ExecNextActionCall(string tokenGuid, string szCall, string szDevice, string szTo) => false;
        /// <summary>
        /// Always false, like the method above.
        /// </summary>
        public bool TWS_ExecNextActionCallActive(string tokenGuid, string szDevice, string szTo) => false;

        /// <summary>No monitor of the build makes a callback between two numbers, a two-call transfer in a group, or dials a
        /// facility for a forward: NOT_IMPLEMENTED.</summary>
        public int TWS_MakeCallbackByDefaultDevice(string tokenGuid, string szNum1, string szNum2) => (int)EError.NOT_IMPLEMENTED;
        /// <summary>
        /// Always NOT_IMPLEMENTED, and no token is checked.
        /// </summary>
        public int TWS_Make2CallTransferInGroup(string DomainName, string GroupName, string FirstCall, string SecondCall) => (int)EError.NOT_IMPLEMENTED;
        /// <summary>
        /// Always NOT_IMPLEMENTED.
        /// </summary>
        public int TWS_SetForwardByFacility(string szTo, string szType) => (int)EError.NOT_IMPLEMENTED;

        /// <summary>Voice mail profiles are not served by the monitors of the build.</summary>
        public int TWS_vmExecByDefaulDevice(string vmProfile, string szSequence) => (int)EError.NOT_IMPLEMENTED;
        /// <summary>
        /// Always null.
        /// </summary>
        public string TWS_vmGetMyProfil(string vmNumber) => null;

        #endregion

        #region forwarding, message light, agents, device sets

        /// <summary>
        /// Uses the default device of the userGuid user. The monitor is then chosen among the token
        /// user's devices, as described in TWS_QueryDevice.
        /// </summary>
        public CForwardInfo TWS_QueryDeviceForwardInfo(string tokenGuid, string userGuid)
        {
            InitContextByUserGuid(userGuid);
            return TWS_QueryDeviceForwardInfoByDevice(tokenGuid, defaultDevice(t_user)?.Number);
        }

        /// <summary>
        /// Null for an unknown token or a missing monitor.
        /// </summary>
        public CForwardInfo TWS_QueryDeviceForwardInfoByDevice(string tokenGuid, string szDevice) => onDevice(tokenGuid, szDevice, (m, d) => m.QueryDeviceForwardInfo(d));

        /// <summary>
        /// Sets the forward on the userGuid user's default device number. A null userGuid user
        /// passes a null number, which falls back to the token user's default device.
        /// </summary>
        public int TWS_SetForwardOn(string tokenGuid, string userGuid, string szTo, short intType)
        {
            InitContextByUserGuid(userGuid);
            return TWS_SetForwardOnByDevice(tokenGuid, defaultDevice(t_user)?.Number, szTo, intType);
        }

        /// <summary>Sets the forward of that type (EForwards) to szTo, as the monitors' own callers do (feature PfImmediateForward).</summary>
        public int TWS_SetForwardOnByDevice(string tokenGuid, string szDevice, string szTo, short intType)
        {
            // The operation id from SetForward is not returned.
            long id;
            return onDevice(tokenGuid, szDevice, (m, d) => m.SetForward(d, (short)EProductFeatures.PfImmediateForward, intType, szTo, out id));
        }

        /// <summary>
        /// Same device choice as TWS_SetForwardOn.
        /// </summary>
        public int TWS_SetForwardOff(string tokenGuid, string userGuid, short intType)
        {
            InitContextByUserGuid(userGuid);
            return TWS_SetForwardOffByDevice(tokenGuid, defaultDevice(t_user)?.Number, intType);
        }

        /// <summary>Cancels the forward of that type (EForwards, e.g. a ...Delete one): no destination.</summary>
        public int TWS_SetForwardOffByDevice(string tokenGuid, string szDevice, short intType)
        {
            // A null destination with the type cancels the forward.
            long id;
            return onDevice(tokenGuid, szDevice, (m, d) => m.SetForward(d, (short)EProductFeatures.PfImmediateForward, intType, null, out id));
        }

        /// <summary>
        /// The monitor applies the deletions and the new forwards together and returns the
        /// resulting forward info, or null when it cannot be asked.
        /// </summary>
        public CForwardInfo TWS_SetAllForwards(string tokenGuid, string userGuid, CForwardInfo fwdToDelete, CForwardInfo fwdToSet)
        {
            InitContextByUserGuid(userGuid);
            return onDevice(tokenGuid, defaultDevice(t_user)?.Number, (m, d) => m.SetAllForwards(d, fwdToDelete, fwdToSet));
        }

        /// <summary>
        /// Same device choice as the other userGuid forms.
        /// </summary>
        public int TWS_ForwardUpdate(string tokenGuid, string userGuid)
        {
            InitContextByUserGuid(userGuid);
            return onDevice(tokenGuid, defaultDevice(t_user)?.Number, (m, d) => m.ForwardUpdate(d));
        }

        /// <summary>
        /// Sets or clears the message-waiting light of that device.
        /// </summary>
        public int TWS_SetMessageLight(string tokenGuid, string userGuid, bool bState)
        {
            InitContextByUserGuid(userGuid);
            return onDevice(tokenGuid, defaultDevice(t_user)?.Number, (m, d) => m.SetMessageLight(d, bState));
        }

        /// <summary>
        /// The agent's device is the token user's default device.
        /// </summary>
        public int TWS_SetAgentState(string tokenGuid, string agentId, int state) => onDevice(tokenGuid, null, (m, d) => m.SetAgentState(d, agentId, state));
        /// <summary>
        /// szDevice chooses the monitor. agentDevice, the agent's id, group and password go to it
        /// unchanged.
        /// </summary>
        public int TWS_AgentLogin(string tokenGuid, string szDevice, string agentDevice, string agentID, string agentGroup, string password) => onDevice(tokenGuid, szDevice, (m, d) => m.AgentLogin(d, agentDevice, agentID, agentGroup, password));
        public int TWS_AgentLogout(string tokenGuid, string szDevice, string agentID, string password) => onDevice(tokenGuid, szDevice, (m, d) => m.AgentLogout(d, agentID, password));

        /// <summary>The agent's state; -1 when it cannot be asked.</summary>
        public int TWS_QueryAgentState(string tokenGuid, string szDevice) => onDevice<int?>(tokenGuid, szDevice, (m, d) => m.QueryAgentState(d)) ?? -1;
        /// <summary>
        /// Uses the default device, so -1 when it cannot be asked.
        /// </summary>
        public int TWS_QueryAgentStateByDefaultDevice(string tokenGuid) => TWS_QueryAgentState(tokenGuid, null);

        /// <summary>
        /// Null when the monitor cannot be asked.
        /// </summary>
        public CGenericDeviceSet[] TWS_GetMyDeviceSetList(string tokenGuid, string szDevice) => onDevice(tokenGuid, szDevice, (m, d) => m.getMyDeviceSetList(d));
        public int TWS_SetMyActiveDeviceSet(string tokenGuid, string szDevice, string szId) => onDevice(tokenGuid, szDevice, (m, d) => m.setMyActiveDeviceSet(d, szId));
        public int TWS_SetMyActiveDeviceSetByName(string tokenGuid, string szDevice, string szName) => onDevice(tokenGuid, szDevice, (m, d) => m.setMyActiveDeviceSetByName(d, szName));

        #endregion

        #region call data

        /// <summary>add: a new key (-1 when it is there already); else the key's data replaced (-1 when it is not there).</summary>
        public int TWS_SetCallData(string key, string data, bool add)
        {
            // A null key is refused, since the concurrent map does not take null keys.
            if (key == null) return -1;
            // TryAdd fails on an existing key. For example, adding "c1" twice gives 0 and then -1.
            if (add) return m_callData.TryAdd(key, data) ? 0 : -1;
            string old;
            // Replaces only an existing key. TryUpdate also fails, giving -1, if another caller
            // changed the value between the read and the update.
            return m_callData.TryGetValue(key, out old) && m_callData.TryUpdate(key, data, old) ? 0 : -1;
        }

        /// <summary>
        /// Gives the stored data, or the string "-1" for a null or unknown key.
        /// </summary>
        public string TWS_GetCallData(string key)
        {
            string data;
            return key != null && m_callData.TryGetValue(key, out data) ? data : "-1";
        }

        /// <summary>
        /// Moves the data to newkey. It returns -1 and changes nothing when either key is null,
        /// newkey is already taken, or oldkey is absent.
        /// </summary>
        public int TWS_ChangeKeyCallData(string oldkey, string newkey)
        {
            string data;
            if (oldkey == null || newkey == null || m_callData.ContainsKey(newkey) || !m_callData.TryRemove(oldkey, out data)) return -1;
            // The old key is already removed at this point. With {a: x}, renaming a to b gives {b:
            // x} and 0.
            m_callData[newkey] = data;
            return 0;
        }

        #endregion

        #region events

        /// <summary>
        /// Returns a fresh id for a new client of the token's user. Each call makes a separate
        /// queue, so one user can have several clients.
        /// </summary>
        public string TWS_ConnectToEventService(string tokenGuid)
        {
            CContact user = context(tokenGuid);
            if (user == null) return null;
            string eventId = Guid.NewGuid().ToString();
            m_eventClients[eventId] = new CEventClient { UserGuid = user.Guid };
            return eventId;
        }

        /// <summary>
        /// 0 when the client existed, -1 for a null or unknown id. Events still queued for it are
        /// dropped with it.
        /// </summary>
        public int TWS_DisconnectFromEventService(string eventId)
        {
            CEventClient client;
            return eventId != null && m_eventClients.TryRemove(eventId, out client) ? 0 : -1;
        }

        /// <summary>The client's next event that the toolkit's event kinds carry (waits for one a while); null when none came.</summary>
        public CTLKGenericEvent TWS_GetEvent(string eventId)
        {
            // An unknown or null id gives null at once, without waiting.
            CEventClient client;
            if (eventId == null || !m_eventClients.TryGetValue(eventId, out client)) return null;
            client.LastAsked = DateTime.Now;
            CGenericEvent genericEvent;
            // All tries together wait at most c_EventWaitMs.
            DateTime end = DateTime.Now.AddMilliseconds(c_EventWaitMs);
            // Each try waits only for the time left. For example, if a skipped event is taken
            // after 3 s, the next try waits 7000 ms, and a negative remainder is clamped to 0.
            while (client.Events.TryTake(out genericEvent, Math.Max(0, (int)(end - DateTime.Now).TotalMilliseconds)))
            {
                CTLKGenericEvent tlkEvent = toTlkEvent(genericEvent);
                // Events of kinds the toolkit does not carry are taken from the queue and skipped.
                if (tlkEvent != null) return tlkEvent;
            }

            return null;
        }

        private static CTLKGenericEvent toTlkEvent(CGenericEvent genericEvent)
        {
            // The first kind present wins, in this order: call, call supervision, presence, DTMF.
            // An event with none of them, such as a text-only message event, gives null.
            CTLKGenericEvent tlkEvent = genericEvent.genericCallEvent != null ? new CTLKCallEvent { genericCCOs = genericEvent.genericCallEvent }
                : genericEvent.genericCallSupervisionEvent != null ? new CTLKConnectionSupervisionEvent { genericConnectionSupervision = genericEvent.genericCallSupervisionEvent }
                : genericEvent.genericPresenceEvent != null ? new CTLKPresenceEvent { genericPresences = genericEvent.genericPresenceEvent }
                : genericEvent.genericDTMFEvent != null ? (CTLKGenericEvent)new CTLKGenericDTMFEvent { genericDTMF = genericEvent.genericDTMFEvent }
                : null;
            if (tlkEvent == null) return null;
            // The common fields are copied onto whichever toolkit event was built.
            tlkEvent.eventType = genericEvent.eventType;
            tlkEvent.userGuid = genericEvent.userGuid;
            tlkEvent.objectGuid = genericEvent.objectGuid;
            tlkEvent.objectName = genericEvent.objectName;
            return tlkEvent;
        }

        /// <summary>The next event the hub sends (waits for one a while); null when none came.</summary>
        public CGenericEvent TWs_WaitForGenricEvent()
        {
            // Waits for any event the hub sends, for any user, and needs no token.
            CGenericEvent received = null;
            using (var arrived = new ManualResetEventSlim())
            {
                // Keeps only the first event, and sets the signal on each event received.
                Action<CGenericEvent> handler = genericEvent => { received = received ?? genericEvent; arrived.Set(); };
                m_eventProvider.GenericEventSent += handler;
                // Returns after the first event or after c_EventWaitMs. On timeout received stays
                // null.
                arrived.Wait(c_EventWaitMs);
                // The handler is removed before the signal is disposed, so later events are not
                // caught.
                m_eventProvider.GenericEventSent -= handler;
            }

            return received;
        }

        /// <summary>The token's user's next event, as XML; null when none came.</summary>
        public string TWS_WaitForGenericEvent(string tokenGuid)
        {
            // Uses a temporary event client, so only events sent after this call can be returned.
            string eventId = TWS_ConnectToEventService(tokenGuid);
            if (eventId == null) return null;
            try
            {
                CGenericEvent genericEvent;
                // Takes one event of any kind, waiting up to c_EventWaitMs, and gives its XML
                // form.
                return m_eventClients[eventId].Events.TryTake(out genericEvent, c_EventWaitMs) ? new CGenericEventSerializer().serializeGenericEventToXmlFromObject(genericEvent) : null;
            }
            finally
            {
                // Runs on both the return and an exception, so the temporary client never outlives
                // the request.
                TWS_DisconnectFromEventService(eventId);
            }
        }

        /// <summary>Sends the user a message event (its class, application and text) through the hub.</summary>
        public void TWS_SendMessageEvent(string tokenGuid, string _userGuid, string _class, string _application, string _xmlEvent)
        {
            // The token only has to be known. _userGuid may name any user, and the event reaches
            // that user's event clients and the hub's socket clients.
            if (context(tokenGuid) == null) return;
            // The event's class becomes its eventType and the application its objectName. The text
            // goes as genericTextEvent, which toTlkEvent does not turn into a toolkit event.
            m_eventProvider.sendGenericEvent(new CGenericEvent { eventType = _class, userGuid = _userGuid, objectName = _application, genericTextEvent = _xmlEvent });
        }

        public bool TWS_SendUdpMessage(string tokenGuid, string szDevice, string szSender, string szMessage, string szApp)
        {
            // The send is counted as EError.None, so the result is false only for an unknown token
            // or a missing monitor.
            return onDevice(tokenGuid, szDevice, (m, d) => { m.WebClientSendUdpMessage(d, szSender, szMessage, szApp); return EError.None; }) == (int)EError.None;
        }

        #endregion

        #region API keys

        public CResult<CApiKey[]> TWS_GetApiKeys(string guidCompany)
        {
            // Always wraps the controller's keys as Result. This method sets no error message.
            return new CResult<CApiKey[]> { Result = CContext.Controllers.ApiKeys.GetByCompany(guidCompany) };
        }

        public CApiKey TWS_CreateApiKey(string servername, string guidCompany, string ownerguid)
        {
            // Creates a daemon key scoped to the user interface, for the named server, lasting
            // c_ApiKeyLifetimeMinutes.
            return CContext.Controllers.ApiKeys.Create(EApiKeyType.Daemon, EApiKeyScope.UserInterface, c_ApiKeyLifetimeMinutes, servername, guidCompany, ownerguid);
        }

        public CResult TWS_DeleteApiKey(string apiKeyGuid)
        {
            // Returns the controller's own result.
            return CContext.Controllers.ApiKeys.Delete(apiKeyGuid);
        }

        #endregion
    }
}
