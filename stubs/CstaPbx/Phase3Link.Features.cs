// Stand-in for a PBX's CSTA computer link (see Program.cs): the phase III device feature requests (set and get forwarding, set message
// waiting indicator, generate digits) and the device feature events (forwarding, message waiting) they cause.
using System.Collections.Generic;
using CSTAp3V3.CSTA_call_connection_identifiers;
using CSTAp3V3.CSTA_event_report_definitions;
using CSTAp3V3.CSTA_forwarding_event;
using CSTAp3V3.CSTA_generate_digits;
using CSTAp3V3.CSTA_get_forwarding;
using CSTAp3V3.CSTA_message_waiting_event;
using CSTAp3V3.CSTA_set_forwarding;
using CSTAp3V3.CSTA_set_message_waiting_indicator;
using CSTAp3V3.Remote_Operations_Generic_ROS_PDUs;
using Unigone.Asn1RT.Type;

namespace CstaPbx
{
    public partial class Phase3Link
    {
        /// <summary>Does a device feature request; false when it cannot be done. result: the request's result, if it has one.</summary>
        private bool Feature(Asn1Type argument, List<Delivery> events, out Asn1Type result)
        {
            result = null;
            switch (argument)
            {
                case SetForwardingArgument set:
                    Switch.SetForwarding(Number(set.Device), set.ForwardingType, set.ActivateForward, Number(set.ForwardDN), events);
                    return true;
                case GetForwardingArgument get:
                    var forwardings = new GetForwardingResult();
                    foreach (KeyValuePair<int, string> forward in Switch.Forwardings(Number(get.Device)))
                    {
                        GetForwardingResult._forwardingList._element_ item = forwardings.ForwardingList.NewElement();
                        item.ForwardingType = forward.Key;
                        item.ForwardStatus = true;
                        item.ForwardDN = Device(forward.Value);
                        forwardings.ForwardingList.Add(item);
                    }

                    result = forwardings;
                    return true;
                case SetMessageWaitingIndicatorArgument light:
                    Switch.SetMessageWaiting(Number(light.Device), light.MessageWaitingOn, events);
                    return true;
                case GenerateDigitsArgument digits:
                    ConnectionID connection = digits.ConnectionToSendDigits;
                    return Switch.GenerateDigits(CallOf(connection), DeviceOf(connection), digits.CharactersToSend);
                default:
                    return false;
            }
        }

        private void ReportFeature(int crossRef, FeatureEvent feature)
        {
            var report = new CSTAEventReportArgument();
            report.CrossRefIdentifier.ByteArrayValue = CrossRef(crossRef);
            if (feature.ForwardingType.HasValue)
            {
                var forwarding = new ForwardingEvent { Device = Subject(feature.Device), ForwardingType = feature.ForwardingType.Value, ForwardStatus = feature.On };
                if (feature.On)
                {
                    forwarding.ForwardTo = Device(feature.ForwardTo);
                }

                report.EventSpecificInfo.LogicalDeviceFeatureEvents.Forwarding = forwarding;
            }
            else
            {
                report.EventSpecificInfo.PhysicalDeviceFeatureEvents.MessageWaiting = new MessageWaitingEvent { TargetDevice = Subject(feature.Device), MessageWaitingOn = feature.On };
            }

            var ros = new ROS();
            ros.Invoke.InvokeId.Present = System.Threading.Interlocked.Increment(ref m_lastInvokeId);
            ros.Invoke.Opcode.Local = EventReport;
            ros.Invoke.Argument = report;
            System.Console.WriteLine($"-> {(feature.ForwardingType.HasValue ? "Forwarding" : "MessageWaiting")} at {feature.Device} to monitor {crossRef}");
            Send(ros);
        }
    }
}
