// Stand-in for a PBX's CSTA computer link (see Program.cs): the switch's requests on two calls of a device (consultation, alternate,
// reconnect, transfer, conference) and those that send a call elsewhere (single step transfer, deflect).
using System.Collections.Generic;
using System.Linq;

namespace CstaPbx
{
    public partial class Switch
    {
        /// <summary>Holds the device's call and makes a new call from the device to the consulted number.</summary>
        public Call Consult(int callId, string device, string consulted, List<Delivery> events)
        {
            lock (m_lock)
            {
                return Hold(callId, device, events) ? MakeCall(device, consulted, events) : null;
            }
        }

        public bool Alternate(int heldCall, int activeCall, string device, List<Delivery> events)
        {
            lock (m_lock)
            {
                heldCall = Held(heldCall, device);
                return Find(heldCall, device)?.State == ConnectionState.Held && Hold(activeCall, device, events) && Retrieve(heldCall, device, events);
            }
        }

        public bool Reconnect(int heldCall, int activeCall, string device, List<Delivery> events)
        {
            lock (m_lock)
            {
                heldCall = Held(heldCall, device);
                return Find(heldCall, device)?.State == ConnectionState.Held && Clear(activeCall, device, events) && Retrieve(heldCall, device, events);
            }
        }

        /// <summary>The parties of the active call join the held call and the device leaves both (transfer), or joins them too
        /// (conference).</summary>
        public bool Join(int heldCall, int activeCall, string device, bool conference, List<Delivery> events)
        {
            lock (m_lock)
            {
                Connection held = Find(Held(heldCall, device), device), active = Find(activeCall, device);
                if (held?.State != ConnectionState.Held || active == null || held.Call == active.Call)
                {
                    return false;
                }

                Call call = held.Call;
                List<Connection> moved = active.Call.Connections.Where(c => c != active).ToList();
                foreach (Connection connection in moved)
                {
                    connection.Call = call;
                    call.Connections.Add(connection);
                }

                m_calls.Remove(active.Call);
                held.State = conference ? ConnectionState.Connected : ConnectionState.Null;
                string party = moved.FirstOrDefault()?.Device;
                Report(conference ? EventKind.Conferenced : EventKind.Transferred, held, 0, events, activeCall, party);
                if (!conference)
                {
                    call.Connections.Remove(held);
                }

                return true;
            }
        }

        /// <summary>The call named, or when the request names none, the device's held call.</summary>
        private int Held(int callId, string device)
        {
            return callId != 0 ? callId : m_calls.FirstOrDefault(c => c.At(device)?.State == ConnectionState.Held)?.Id ?? 0;
        }

        /// <summary>The device leaves its call, which rings at the number instead (a single step transfer of a call in
        /// conversation, a deflection of a ringing one).</summary>
        public bool Redirect(int callId, string device, string to, EventKind kind, List<Delivery> events)
        {
            lock (m_lock)
            {
                Connection connection = Find(callId, device);
                ConnectionState from = kind == EventKind.Transferred ? ConnectionState.Connected : ConnectionState.Alerting;
                if (connection?.State != from || to == device || connection.Call.At(to) != null)
                {
                    return false;
                }

                connection.State = ConnectionState.Null;
                Report(kind, connection, 0, events, 0, to);
                connection.Call.Connections.Remove(connection);
                Report(EventKind.Delivered, Add(connection.Call, to, ConnectionState.Alerting), Cause.NewCall, events);
                return true;
            }
        }
    }
}
