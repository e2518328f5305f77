// Stand-in for a PBX's CSTA computer link (see Program.cs): the switch's directed pickup, which takes a call ringing at a device to
// the device that asks for it.
using System.Collections.Generic;

namespace CstaPbx
{
    public partial class Switch
    {
        /// <summary>The call ringing at the device leaves it (diverted) and is answered at the requesting device at once.</summary>
        public bool Pickup(int callId, string device, string requesting, List<Delivery> events)
        {
            lock (m_lock)
            {
                Connection connection = Find(callId, device);
                if (connection?.State != ConnectionState.Alerting || connection.Call.At(requesting) != null)
                {
                    return false;
                }

                connection.State = ConnectionState.Null;
                Report(EventKind.Diverted, connection, 0, events, 0, requesting);
                connection.Call.Connections.Remove(connection);
                Report(EventKind.Established, Add(connection.Call, requesting, ConnectionState.Connected), Cause.NewCall, events);
                return true;
            }
        }
    }
}
