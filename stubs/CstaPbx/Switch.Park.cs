// Stand-in for a PBX's CSTA computer link (see Program.cs): the switch's call park. The device's call leaves it and waits at the
// park position (the parked-to number), held there.
using System.Collections.Generic;

namespace CstaPbx
{
    public partial class Switch
    {
        /// <summary>ECMA-218's event cause of a parked call.</summary>
        private const int ParkCause = 25;

        /// <summary>Parks the device's call (ringing, in conversation or held) at the number; false when the device has no such call.</summary>
        public bool Park(int callId, string device, string to, List<Delivery> events)
        {
            lock (m_lock)
            {
                Connection connection = Find(callId, device);
                if (connection == null || connection.State < ConnectionState.Alerting || connection.State > ConnectionState.Held || to == null || to == device
                    || connection.Call.At(to) != null)
                {
                    return false;
                }

                connection.State = ConnectionState.Null;
                Report(EventKind.ConnectionCleared, connection, ParkCause, events, 0, to);
                connection.Call.Connections.Remove(connection);
                Report(EventKind.Held, Add(connection.Call, to, ConnectionState.Held), ParkCause, events);
                return true;
            }
        }
    }
}
