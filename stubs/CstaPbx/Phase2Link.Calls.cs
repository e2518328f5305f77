// Stand-in for a PBX's CSTA computer link (see Program.cs), CSTA phase II: the calls. A call that rings at a monitored device is
// reported by a delivered event, a connection that ends by a connection cleared event (the switch's other events are not sent on
// this link); ParkCall moves the device's call to the park position (Switch.Park.cs).
using System;
using System.Collections.Generic;
using CSTAp2V3.CSTA_call_connection_identifiers;
using CSTAp2V3.CSTA_connection_cleared_event;
using CSTAp2V3.CSTA_delivered_event;
using CSTAp2V3.CSTA_device_identifiers;
using CSTAp2V3.CSTA_event_report_definitions;
using CSTAp2V3.CSTA_park_call;
using CSTAp2V3.Remote_Operations_Generic_ROS_PDUs;
using Unigone.Asn1RT.Type;

namespace CstaPbx
{
    public partial class Phase2Link
    {
        private bool Park(ParkCallArgument park, List<Delivery> events)
        {
            int callId = 0;
            foreach (byte b in park.CallToPark.Call ?? new byte[0])
            {
                callId = callId << 8 | b;
            }

            return Switch.Park(callId, park.CallToPark.Device.StaticID.DialingNumber, park.ParkTo.DeviceIdentifier.DeviceIdentifier.DialingNumber, events);
        }

        public override void Report(Delivery delivery)
        {
            CallEvent e = delivery.Event;
            var connection = new ConnectionID { Call = CrossRef(e.Call.Id) };
            connection.Device.StaticID.DialingNumber = e.Connection.Device;
            Asn1Type callEvent;
            switch (e.Kind)
            {
                case EventKind.Delivered:
                    callEvent = new DeliveredEvent
                    {
                        Connection = connection, AlertingDevice = new SubjectDeviceID { DeviceIdentifier = Extended(e.Connection.Device) },
                        CallingDevice = new CallingDeviceID { DeviceIdentifier = Extended(e.Call.Calling) },
                        CalledDevice = new CalledDeviceID { DeviceIdentifier = Extended(e.Call.Called) }, Cause = e.Cause
                    };
                    break;
                case EventKind.ConnectionCleared:
                    callEvent = new ConnectionClearedEvent
                    {
                        DroppedConnection = connection, ReleasingDevice = new SubjectDeviceID { DeviceIdentifier = Extended(e.Connection.Device) }, Cause = e.Cause
                    };
                    break;
                // Established, held, retrieved, originated and failed events, which a phase II
                // switch also reports to a device's monitor, are only logged here and never reach
                // the client.
                default:
                    Console.WriteLine($"-> ({e.Kind} call {e.Call.Id} at {e.Connection.Device}: not sent on phase II)");
                    return;
            }

            var report = new CSTAEventReportArgument();
            report.CrossRefIdentifier.ByteArrayValue = CrossRef(delivery.CrossRef);
            report.EventSpecificInfo.CallEvent = callEvent;
            var ros = new ROS();
            ros.Invoke.InvokeId.Present = System.Threading.Interlocked.Increment(ref m_lastInvokeId);
            ros.Invoke.Opcode.Local = EventReport;
            ros.Invoke.Argument = report;
            Console.WriteLine($"-> {e.Kind} call {e.Call.Id} at {e.Connection.Device} to monitor {delivery.CrossRef}");
            Send(ros);
        }

        private static ExtendedDeviceID Extended(string number)
        {
            var device = new ExtendedDeviceID();
            device.DeviceIdentifier.DialingNumber = number;
            return device;
        }
    }
}
