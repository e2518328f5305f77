// Stand-in for a PBX's CSTA computer link (see Program.cs): CSTA phase III in BER (the CSTAp3V3 stand-in classes and codec), each
// PDU after its length on 2 bytes, as CProvider frames it for the phase I-III PBX types. A PDU whose first byte is 6x is ACSE.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using CSTAp3V3;
using CSTAp3V3.ACSE_1;
using CSTAp3V3.CSTA_answer_call;
using CSTAp3V3.CSTA_call_connection_identifiers;
using CSTAp3V3.CSTA_clear_connection;
using CSTAp3V3.CSTA_connection_cleared_event;
using CSTAp3V3.CSTA_delivered_event;
using CSTAp3V3.CSTA_device_identifiers;
using CSTAp3V3.CSTA_established_event;
using CSTAp3V3.CSTA_event_report_definitions;
using CSTAp3V3.CSTA_failed_event;
using CSTAp3V3.CSTA_get_message_waiting_indicator;
using CSTAp3V3.CSTA_held_event;
using CSTAp3V3.CSTA_hold_call;
using CSTAp3V3.CSTA_make_call;
using CSTAp3V3.CSTA_monitor_start;
using CSTAp3V3.CSTA_originated_event;
using CSTAp3V3.CSTA_retrieve_call;
using CSTAp3V3.CSTA_retrieved_event;
using CSTAp3V3.CSTA_service_initiated_event;
using CSTAp3V3.CSTA_snapshot_call;
using CSTAp3V3.CSTA_snapshot_device;
using CSTAp3V3.CSTA_status_reporting;
using CSTAp3V3.CSTA_system_status;
using CSTAp3V3.Remote_Operations_Generic_ROS_PDUs;
using Unigone.Asn1RT;
using Unigone.Asn1RT.Type;

namespace CstaPbx
{
    public partial class Phase3Link : Link
    {
        /// <summary>ECMA-285's cSTAEventReport operation, and universalFailure, the error of a request that cannot be done.</summary>
        private const long EventReport = 21;
        private const long UniversalFailure = 1;

        private readonly IEncoder m_encoder = CSTAp3Factory.CreateEncoder();
        private readonly IDecoder m_decoder = CSTAp3Factory.CreateDecoder();
        private long m_lastInvokeId;

        public Phase3Link(Switch sw, TcpClient client) : base(sw, client)
        {
        }

        protected override bool Serve()
        {
            byte[] size = Read(2);
            byte[] pdu = size == null ? null : Read(size[0] << 8 | size[1]);
            if (pdu == null)
            {
                return false;
            }

            // Any PDU whose first byte is 0x6x is decoded as an association request and answered
            // with an AARE that carries the request's application context, or a fixed one when the
            // request names none. ACSE answers a release request (RLRQ, first byte 0x62) with an
            // RLRE instead, and this stub never sends one.
            if ((pdu[0] & 0xF0) == 0x60)
            {
                var acse = new ACSE_apdu();
                m_decoder.Decode(pdu, acse);
                Console.WriteLine($"<- AARQ {string.Join(".", acse.Aarq.Application_context_name ?? new int[0])}");
                var aare = new ACSE_apdu();
                aare.Aare.Application_context_name = acse.Aarq.Application_context_name ?? new[] { 1, 3, 12, 0, 218 };
                Send(aare);
                return true;
            }

            var ros = new ROS();
            m_decoder.Decode(pdu, ros);
            if (ros.IsInvoke())
            {
                Invoke(ros.Invoke);
            }

            return true;
        }

        private void Invoke(Invoke invoke)
        {
            var events = new List<Delivery>();
            Asn1Type result = null;
            bool done = true;
            switch (invoke.Argument)
            {
                case MonitorStartArgument monitorStart:
                    string device = Number(monitorStart.MonitorObject.DeviceObject);
                    var started = new MonitorStartResult();
                    started.CrossRefIdentifier.ByteArrayValue = CrossRef(Switch.StartMonitor(this, device));
                    result = started;
                    break;
                case MakeCallArgument makeCall:
                    string calling = Number(makeCall.CallingDevice);
                    Call call = Switch.MakeCall(calling, Number(makeCall.CalledDirectoryNumber), events);
                    result = new MakeCallResult { CallingDevice = ConnectionOf(call.Id, calling) };
                    break;
                case AnswerCallArgument answerCall:
                    done = Switch.Answer(CallOf(answerCall.CallToBeAnswered), DeviceOf(answerCall.CallToBeAnswered), events);
                    break;
                case CSTAp3V3.CSTA_directed_pickup_call.DirectedPickupCallArgument pickup:
                    done = Pickup(pickup, events);
                    break;
                case ClearConnectionArgument clear:
                    done = Switch.Clear(CallOf(clear.ConnectionToBeCleared), DeviceOf(clear.ConnectionToBeCleared), events);
                    break;
                case HoldCallArgument hold:
                    done = Switch.Hold(CallOf(hold.CallToBeHeld), DeviceOf(hold.CallToBeHeld), events);
                    break;
                case RetrieveCallArgument retrieve:
                    done = Switch.Retrieve(CallOf(retrieve.CallToBeRetrieved), DeviceOf(retrieve.CallToBeRetrieved), events);
                    break;
                case SnapshotDeviceArgument snapshot:
                    string snapshotDevice = Number(snapshot.SnapshotObject);
                    var snapshotResult = new SnapshotDeviceResult();
                    foreach (int callId in Switch.CallsOf(snapshotDevice))
                    {
                        SnapshotDeviceData._element_ item = snapshotResult.CrossRefIDorSnapshotData.SnapshotData.NewElement();
                        item.ConnectionIdentifier = ConnectionOf(callId, snapshotDevice);
                        item.LocalCallState.SimpleCallState = CallState(Switch.CallOf(callId), snapshotDevice);
                        snapshotResult.CrossRefIDorSnapshotData.SnapshotData.Add(item);
                    }

                    result = snapshotResult;
                    break;
                case SnapshotCallArgument snapshotCall:
                    Call snapshotOf = Switch.CallOf(CallOf(snapshotCall.SnapshotObject));
                    done = snapshotOf != null;
                    if (done)
                    {
                        var callResult = new SnapshotCallResult { CallingDevice = new CallingDeviceID { DeviceIdentifier = Device(snapshotOf.Calling) }, CalledDevice = new CalledDeviceID { DeviceIdentifier = Device(snapshotOf.Called) } };
                        foreach (Connection party in snapshotOf.Connections.ToArray())
                        {
                            callResult.CrossRefIDorSnapshotData.SnapshotData.Add(new SnapshotCallResponseInfo { LocalConnectionState = (int)party.State });
                        }

                        result = callResult;
                    }

                    break;
                case GetMessageWaitingIndicatorArgument getMessageWaiting:
                    result = new GetMessageWaitingIndicatorResult { MessageWaitingOn = Switch.MessageWaiting(Number(getMessageWaiting.Device)) };
                    break;
                case SystemStatusArg _:
                    var status = new SystemStatusRes();
                    status.NoData.SetValue();
                    result = status;
                    break;
                case CSTAp3V3.CSTA_set_forwarding.SetForwardingArgument _:
                case CSTAp3V3.CSTA_get_forwarding.GetForwardingArgument _:
                case CSTAp3V3.CSTA_set_message_waiting_indicator.SetMessageWaitingIndicatorArgument _:
                case CSTAp3V3.CSTA_generate_digits.GenerateDigitsArgument _:
                    done = Feature(invoke.Argument, events, out result);
                    break;
                default:
                    done = TwoCalls(invoke.Argument, events, ref result);
                    break;
            }

            Console.WriteLine($"<- {invoke.Argument?.GetType().Name} #{invoke.InvokeId.Present}: {(done ? "done" : "refused")}");
            var answer = new ROS();
            if (done)
            {
                answer.ReturnResult.InvokeId.Present = invoke.InvokeId.Present;
                if (result != null)
                {
                    answer.ReturnResult.Result.Opcode.SetValue(invoke.Opcode);
                    answer.ReturnResult.Result.Result = result;
                }
            }
            else
            {
                // Every refusal, whatever its cause, goes out as universalFailure with no error
                // value. A CSTA switch's universalFailure carries an error value that names the
                // cause.
                answer.ReturnError.InvokeId.Present = invoke.InvokeId.Present;
                answer.ReturnError.Errcode.Local = UniversalFailure;
            }

            Send(answer);
            Deliver(events);
        }

        public override void Report(Delivery delivery)
        {
            if (delivery.Event is FeatureEvent feature)
            {
                ReportFeature(delivery.CrossRef, feature);
                return;
            }

            CallEvent e = delivery.Event;
            ConnectionID connection = ConnectionOf(e.Call.Id, e.Connection.Device);
            SubjectDeviceID subject = Subject(e.Connection.Device);
            var calling = new CallingDeviceID { DeviceIdentifier = Device(e.Call.Calling) };
            var called = new CalledDeviceID { DeviceIdentifier = Device(e.Call.Called) };
            int local = (int)delivery.Local;
            var report = new CSTAEventReportArgument();
            report.CrossRefIdentifier.ByteArrayValue = CrossRef(delivery.CrossRef);
            CallControlEvents events = report.EventSpecificInfo.CallControlEvents;
            switch (e.Kind)
            {
                case EventKind.ServiceInitiated:
                    events.ServiceInitiated = new ServiceInitiatedEvent { InitiatedConnection = connection, Cause = e.Cause };
                    break;
                case EventKind.Originated:
                    events.Originated = new OriginatedEvent { OriginatedConnection = connection, CallingDevice = subject, CalledDevice = called, LocalConnectionInfo = local, Cause = e.Cause };
                    break;
                case EventKind.Delivered:
                    events.Delivered = new DeliveredEvent { Connection = connection, AlertingDevice = subject, CallingDevice = calling, CalledDevice = called, LocalConnectionInfo = local, Cause = e.Cause };
                    break;
                case EventKind.Established:
                    events.Established = new EstablishedEvent { EstablishedConnection = connection, AnsweringDevice = subject, CallingDevice = calling, CalledDevice = called, Cause = e.Cause };
                    break;
                case EventKind.Held:
                    events.Held = new HeldEvent { HeldConnection = connection, HoldingDevice = subject, LocalConnectionInfo = local, Cause = e.Cause };
                    break;
                case EventKind.Retrieved:
                    events.Retrieved = new RetrievedEvent { RetrievedConnection = connection, RetrievingDevice = subject, Cause = e.Cause };
                    break;
                case EventKind.ConnectionCleared:
                    events.ConnectionCleared = new ConnectionClearedEvent { DroppedConnection = connection, ReleasingDevice = subject, LocalConnectionInfo = local, Cause = e.Cause };
                    break;
                case EventKind.Failed:
                    events.Failed = new FailedEvent { FailedConnection = connection, FailingDevice = Subject(e.Call.Called), CallingDevice = calling, CalledDevice = called, Cause = e.Cause };
                    break;
                default:
                    Report(delivery, connection, events);
                    break;
            }

            var ros = new ROS();
            ros.Invoke.InvokeId.Present = System.Threading.Interlocked.Increment(ref m_lastInvokeId);
            ros.Invoke.Opcode.Local = EventReport;
            ros.Invoke.Argument = report;
            Console.WriteLine($"-> {e.Kind} call {e.Call.Id} at {e.Connection.Device} to monitor {delivery.CrossRef}");
            Send(ros);
        }

        private void Send(Asn1Type pdu)
        {
            byte[] data;
            lock (m_encoder)
            {
                m_encoder.Encode(pdu);
                data = m_encoder.Data;
            }

            var frame = new byte[data.Length + 2];
            frame[0] = (byte)(data.Length >> 8);
            frame[1] = (byte)data.Length;
            Array.Copy(data, 0, frame, 2, data.Length);
            Write(frame);
        }

        /// <summary>ECMA-285's simple call state at a device: its connection's state, then the other party's (0 when none).</summary>
        private static int CallState(Call call, string device)
        {
            Connection[] parties = call?.Connections.ToArray() ?? new Connection[0];
            Connection own = parties.FirstOrDefault(c => c.Device == device);
            Connection other = parties.FirstOrDefault(c => c.Device != device);
            return (int)(own?.State ?? 0) << 4 | (int)(other?.State ?? 0);
        }

        /// <summary>A cross reference id and a call id travel as 4 bytes (big endian).</summary>
        private static byte[] CrossRef(int id)
        {
            return new[] { (byte)(id >> 24), (byte)(id >> 16), (byte)(id >> 8), (byte)id };
        }

        private static int CallOf(ConnectionID connection)
        {
            byte[] id = connection.IsBoth() ? connection.Both.CallID : connection.CallID;
            int value = 0;
            foreach (byte b in id ?? new byte[0])
            {
                value = value << 8 | b;
            }

            return value;
        }

        private static string DeviceOf(ConnectionID connection)
        {
            LocalDeviceID device = connection.IsBoth() ? connection.Both.DeviceID : connection.DeviceID;
            return Number(device.StaticID);
        }

        private static ConnectionID ConnectionOf(int callId, string device)
        {
            var connection = new ConnectionID();
            connection.Both.CallID = CrossRef(callId);
            connection.Both.DeviceID.StaticID = Device(device);
            return connection;
        }

        private static string Number(DeviceID device)
        {
            return device.DeviceIdentifier.DialingNumber;
        }

        private static DeviceID Device(string number)
        {
            var device = new DeviceID();
            device.DeviceIdentifier.DialingNumber = number;
            return device;
        }

        private static SubjectDeviceID Subject(string number)
        {
            return new SubjectDeviceID { DeviceIdentifier = Device(number) };
        }
    }
}
