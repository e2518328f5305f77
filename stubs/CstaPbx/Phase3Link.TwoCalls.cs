// Stand-in for a PBX's CSTA computer link (see Program.cs): phase III requests on two calls of a device and those that send a call
// elsewhere, and their transferred, conferenced and diverted events.
using System.Collections.Generic;
using System.Linq;
using CSTAp3V3.CSTA_alternate_call;
using CSTAp3V3.CSTA_call_connection_identifiers;
using CSTAp3V3.CSTA_conference_call;
using CSTAp3V3.CSTA_connection_states;
using CSTAp3V3.CSTA_conferenced_event;
using CSTAp3V3.CSTA_consultation_call;
using CSTAp3V3.CSTA_deflect_call;
using CSTAp3V3.CSTA_diverted_event;
using CSTAp3V3.CSTA_event_report_definitions;
using CSTAp3V3.CSTA_reconnect_call;
using CSTAp3V3.CSTA_single_step_transfer;
using CSTAp3V3.CSTA_transfer_call;
using CSTAp3V3.CSTA_transferred_event;
using Unigone.Asn1RT.Type;

namespace CstaPbx
{
    public partial class Phase3Link
    {
        private bool TwoCalls(Asn1Type argument, List<Delivery> events, ref Asn1Type result)
        {
            switch (argument)
            {
                case ConsultationCallArgument consult:
                    Call call = Switch.Consult(CallOf(consult.ExistingCall), DeviceOf(consult.ExistingCall), Number(consult.ConsultedDevice), events);
                    result = call == null ? null : new ConsultationCallResult { InitiatedCall = ConnectionOf(call.Id, call.Calling) };
                    return call != null;
                case AlternateCallArgument alternate:
                    return Switch.Alternate(CallOf(alternate.HeldCall), CallOf(alternate.ActiveCall), DeviceOf(alternate.ActiveCall), events);
                case ReconnectCallArgument reconnect:
                    return Switch.Reconnect(CallOf(reconnect.HeldCall), CallOf(reconnect.ActiveCall), DeviceOf(reconnect.ActiveCall), events);
                case TransferCallArgument transfer:
                    return Switch.Join(CallOf(transfer.HeldCall), CallOf(transfer.ActiveCall), DeviceOf(transfer.ActiveCall), false, events);
                case ConferenceCallArgument conference:
                    return Switch.Join(CallOf(conference.HeldCall), CallOf(conference.ActiveCall), DeviceOf(conference.ActiveCall), true, events);
                case SingleStepTransArgument singleStep:
                    return Switch.Redirect(CallOf(singleStep.ActiveCall), DeviceOf(singleStep.ActiveCall), Number(singleStep.TransferredTo), EventKind.Transferred, events);
                case DeflectCallArgument deflect:
                    return Switch.Redirect(CallOf(deflect.CallToBeDiverted), DeviceOf(deflect.CallToBeDiverted), Number(deflect.NewDestination), EventKind.Diverted, events);
                default:
                    return false;
            }
        }

        private static void Report(Delivery delivery, ConnectionID connection, CallControlEvents events)
        {
            CallEvent e = delivery.Event;
            string device = e.Connection.Device;
            var parties = new ConnectionList();
            foreach (Connection party in e.Call.Connections.Where(c => c.Device != device))
            {
                ConnectionList._element_ item = parties.NewElement();
                item.NewConnection = ConnectionOf(e.Call.Id, party.Device);
                item.Endpoint.DeviceID = Device(party.Device);
                parties.Add(item);
            }

            // the device's other call, told to the monitors of the device that had it
            bool own = e.OtherCall != 0 && delivery.Device == device;
            ConnectionID other = own ? ConnectionOf(e.OtherCall, device) : new ConnectionID();
            switch (e.Kind)
            {
                case EventKind.Transferred:
                    events.Transferred = new TransferredEvent { PrimaryOldCall = connection, SecondaryOldCall = other, TransferringDevice = Subject(device), TransferredToDevice = Subject(e.Other), TransferredConnections = parties, Cause = e.Cause };
                    break;
                case EventKind.Conferenced:
                    // the old calls by their call ids alone (the CTI side reads a conference's old calls so)
                    events.Conferenced = new ConferencedEvent { PrimaryOldCall = new ConnectionID { CallID = CrossRef(e.Call.Id) }, SecondaryOldCall = own ? new ConnectionID { CallID = CrossRef(e.OtherCall) } : new ConnectionID(), ConferencingDevice = Subject(device), AddedParty = Subject(e.Other), ConferenceConnections = parties, Cause = e.Cause };
                    break;
                case EventKind.Diverted:
                    events.Diverted = new DivertedEvent { Connection = connection, DivertingDevice = Subject(device), NewDestination = Subject(e.Other), Cause = e.Cause };
                    break;
            }
        }
    }
}
