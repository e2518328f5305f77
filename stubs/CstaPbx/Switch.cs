// Stand-in for a PBX's CSTA computer link (see Program.cs): the switch's plain call model. Devices are numbers; a monitor is a cross
// reference id given to a link for one device; a call holds one connection per device with its state. Each change of state makes a
// CSTA event, reported to every monitor of every device that has a connection in the call, after the request's answer.
using System.Collections.Generic;
using System.Linq;

namespace CstaPbx
{
    /// <summary>A connection's state, numbered as ECMA-269's LocalConnectionState.</summary>
    public enum ConnectionState
    {
        Null = 0,
        Initiated = 1,
        Alerting = 2,
        Connected = 3,
        Held = 4,
        Failed = 6
    }

    public enum EventKind
    {
        ServiceInitiated,
        Originated,
        Delivered,
        Established,
        Held,
        Retrieved,
        ConnectionCleared,
        Failed,
        Transferred,
        Conferenced,
        Diverted
    }

    /// <summary>ECMA-285 event causes.</summary>
    public static class Cause
    {
        public const int Busy = 3;
        public const int NewCall = 22;
        public const int NormalClearing = 48;
    }

    public class Connection
    {
        public Call Call;
        public string Device;
        public ConnectionState State;
    }

    public class Call
    {
        public int Id;
        public string Calling;
        public string Called;
        public List<Connection> Connections = new List<Connection>();

        public Connection At(string device)
        {
            return Connections.FirstOrDefault(c => c.Device == device);
        }
    }

    /// <summary>An event on one connection (its device is the event's subject device: alerting, answering, holding ...).</summary>
    public class CallEvent
    {
        public EventKind Kind;
        public Call Call;
        public Connection Connection;
        public int Cause;
        /// <summary>Transferred and conferenced: the device's other call (0 for a single step transfer); diverted: the call's new
        /// destination, transferred: the device it goes to, conferenced: the added party.</summary>
        public int OtherCall;
        public string Other;
    }

    /// <summary>An event to report to one monitor; Local is the state of the monitored device's connection in the call.</summary>
    public class Delivery
    {
        public Link Link;
        public int CrossRef;
        public CallEvent Event;
        public ConnectionState Local;
        public string Device;
    }

    public partial class Switch
    {
        private class Monitor
        {
            public Link Link;
            public string Device;
        }

        private readonly object m_lock = new object();
        private readonly Dictionary<int, Monitor> m_monitors = new Dictionary<int, Monitor>();
        private readonly List<Call> m_calls = new List<Call>();
        private readonly HashSet<string> m_messageWaiting = new HashSet<string>();
        private int m_lastCrossRef;
        private int m_lastCallId;

        public int StartMonitor(Link link, string device)
        {
            lock (m_lock)
            {
                m_monitors[++m_lastCrossRef] = new Monitor { Link = link, Device = device };
                return m_lastCrossRef;
            }
        }

        /// <summary>Drops the monitors of a link that has gone.</summary>
        public void Drop(Link link)
        {
            lock (m_lock)
            {
                foreach (int crossRef in m_monitors.Where(m => m.Value.Link == link).Select(m => m.Key).ToList())
                {
                    m_monitors.Remove(crossRef);
                }
            }
        }

        /// <summary>The calls in which the device has a connection (a snapshot of the device).</summary>
        public List<int> CallsOf(string device)
        {
            lock (m_lock)
            {
                return m_calls.Where(c => c.At(device) != null).Select(c => c.Id).ToList();
            }
        }

        /// <summary>A call the switch holds, or null.</summary>
        public Call CallOf(int callId)
        {
            lock (m_lock)
            {
                return m_calls.FirstOrDefault(c => c.Id == callId);
            }
        }

        /// <summary>The device's calls end without any event, as when the PBX's call processing restarts behind its links.</summary>
        public void Forget(string device)
        {
            lock (m_lock)
            {
                m_calls.RemoveAll(c => c.At(device) != null);
            }
        }

        /// <summary>Whether the device's message-waiting light is on.</summary>
        public bool MessageWaiting(string device)
        {
            lock (m_lock)
            {
                return m_messageWaiting.Contains(device);
            }
        }

        /// <summary>The calling device goes off hook and dials: it is connected at once; the called device rings, or the call fails
        /// when the called device is busy in another call (or is the calling device).</summary>
        public Call MakeCall(string calling, string called, List<Delivery> events)
        {
            lock (m_lock)
            {
                var call = new Call { Id = ++m_lastCallId, Calling = calling, Called = called };
                m_calls.Add(call);
                Connection origin = Add(call, calling, ConnectionState.Initiated);
                Report(EventKind.ServiceInitiated, origin, Cause.NewCall, events);
                bool busy = called == calling || m_calls.Any(c => c.At(called)?.State == ConnectionState.Connected);
                origin.State = busy ? ConnectionState.Failed : ConnectionState.Connected;
                Report(EventKind.Originated, origin, Cause.NewCall, events);
                if (busy)
                {
                    Report(EventKind.Failed, origin, Cause.Busy, events);
                }
                else
                {
                    Report(EventKind.Delivered, Add(call, called, ConnectionState.Alerting), Cause.NewCall, events);
                }

                return call;
            }
        }

        public bool Answer(int callId, string device, List<Delivery> events)
        {
            return Change(callId, device, ConnectionState.Alerting, ConnectionState.Connected, EventKind.Established, events);
        }

        public bool Hold(int callId, string device, List<Delivery> events)
        {
            return Change(callId, device, ConnectionState.Connected, ConnectionState.Held, EventKind.Held, events);
        }

        public bool Retrieve(int callId, string device, List<Delivery> events)
        {
            return Change(callId, device, ConnectionState.Held, ConnectionState.Connected, EventKind.Retrieved, events);
        }

        /// <summary>Clears a device's connection; a call left with one connection is cleared too.</summary>
        public bool Clear(int callId, string device, List<Delivery> events)
        {
            lock (m_lock)
            {
                Connection connection = Find(callId, device);
                if (connection == null)
                {
                    return false;
                }

                Call call = connection.Call;
                do
                {
                    connection.State = ConnectionState.Null;
                    Report(EventKind.ConnectionCleared, connection, Cause.NormalClearing, events);
                    call.Connections.Remove(connection);
                    connection = call.Connections.FirstOrDefault();
                }
                while (call.Connections.Count == 1);

                if (call.Connections.Count == 0)
                {
                    m_calls.Remove(call);
                }

                return true;
            }
        }

        private bool Change(int callId, string device, ConnectionState from, ConnectionState to, EventKind kind, List<Delivery> events)
        {
            lock (m_lock)
            {
                Connection connection = Find(callId, device);
                if (connection == null || connection.State != from)
                {
                    return false;
                }

                connection.State = to;
                Report(kind, connection, kind == EventKind.Established ? Cause.NewCall : 0, events);
                return true;
            }
        }

        private Connection Find(int callId, string device)
        {
            return m_calls.FirstOrDefault(c => c.Id == callId)?.At(device);
        }

        private static Connection Add(Call call, string device, ConnectionState state)
        {
            var connection = new Connection { Call = call, Device = device, State = state };
            call.Connections.Add(connection);
            return connection;
        }

        private void Report(EventKind kind, Connection connection, int cause, List<Delivery> events, int otherCall = 0, string other = null)
        {
            var callEvent = new CallEvent { Kind = kind, Call = connection.Call, Connection = connection, Cause = cause, OtherCall = otherCall, Other = other };
            foreach (Connection party in connection.Call.Connections)
            {
                foreach (KeyValuePair<int, Monitor> monitor in m_monitors.Where(m => m.Value.Device == party.Device))
                {
                    events.Add(new Delivery { Link = monitor.Value.Link, CrossRef = monitor.Key, Event = callEvent, Local = party.State, Device = party.Device });
                }
            }
        }
    }
}
