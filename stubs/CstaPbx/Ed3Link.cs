// Stand-in for a PBX's CSTA computer link (see Program.cs): CSTA XML, ECMA-323 edition 3 (the CSTAp3XMLEd3 stand-in classes and the
// extended XER codec), each message after ECMA-323's 8-byte TCP header: 2 bytes 0, the length with the header on 2 bytes (big endian)
// and the invoke id in 4 ASCII digits. An answer repeats its request's invoke id; events carry 9999. A request is answered with its
// response class when the stand-in has one (MonitorStartResponse, MakeCallResponse, the system status responses); a request that
// cannot be done with a CSTAErrorCode.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Xml.Linq;
using CSTAp3XMLEd3;
using CSTAp3XMLEd3.Ed3;
using Unigone.Asn1RT;
using Unigone.Asn1RT.Type;

namespace CstaPbx
{
    public class Ed3Link : Link
    {
        private const string Namespace = "http://www.ecma-international.org/standards/ecma-323/csta/ed3";
        private const int EventInvokeId = 9999;

        private readonly ExtendedXerEncoder m_encoder = new ExtendedXerEncoder(Namespace);
        private readonly IDecoder m_decoder = CSTAp3XMLEd3Factory.CreateDecoder();

        public Ed3Link(Switch sw, TcpClient client) : base(sw, client)
        {
        }

        protected override bool Serve()
        {
            byte[] xml = ReadRequest(out int invokeId);
            if (xml == null)
            {
                return false;
            }

            string name = XDocument.Load(new MemoryStream(xml)).Root.Name.LocalName;
            System.Type type = typeof(MakeCall).Assembly.GetType(typeof(MakeCall).Namespace + "." + name);
            object request = type == null ? null : Activator.CreateInstance(type);
            if (request != null)
            {
                m_decoder.Decode(xml, request);
            }

            // the answer is the request's response class when the stand-in has one
            System.Type response = type?.Assembly.GetType(type.FullName + "Response");
            Asn1Type answer = response == null ? null : (Asn1Type)Activator.CreateInstance(response);
            var events = new List<Delivery>();
            bool done = true;
            switch (request)
            {
                case MonitorStart monitorStart:
                    int crossRef = Switch.StartMonitor(this, monitorStart.MonitorObject.Choice.DeviceObject.Number);
                    ((MonitorStartResponse)answer).MonitorCrossRefID.StringValue = crossRef.ToString();
                    break;
                case MakeCall makeCall:
                    Switch.MakeCall(makeCall.CallingDevice.Number, makeCall.CalledDirectoryNumber.Number, events);
                    break;
                case AnswerCall answerCall:
                    done = Switch.Answer(CallOf(answerCall.CallToBeAnswered), DeviceOf(answerCall.CallToBeAnswered), events);
                    break;
                case ClearConnection clear:
                    done = Switch.Clear(CallOf(clear.ConnectionToBeCleared), DeviceOf(clear.ConnectionToBeCleared), events);
                    break;
                case HoldCall hold:
                    done = Switch.Hold(CallOf(hold.CallToBeHeld), DeviceOf(hold.CallToBeHeld), events);
                    break;
                case RetrieveCall retrieve:
                    done = Switch.Retrieve(CallOf(retrieve.CallToBeRetrieved), DeviceOf(retrieve.CallToBeRetrieved), events);
                    break;
                case RequestSystemStatus _:
                case SystemStatus _:
                    break;
                // Only the six request kinds above are served; any other, including services
                // ECMA-269 defines such as transfer or conference, is refused here with a
                // CSTAErrorCode rather than carried out.
                default:
                    done = false;
                    break;
            }

            Console.WriteLine($"<- {name} #{invokeId}: {(done ? "done" : "refused")}");
            if (!done)
            {
                answer = new CSTAErrorCode();
            }

            Send(invokeId, answer);
            Deliver(events);
            return true;
        }

        public override void Report(Delivery delivery)
        {
            CallEvent e = delivery.Event;
            string crossRef = delivery.CrossRef.ToString();
            ConnectionID connection = ConnectionOf(e.Call.Id, e.Connection.Device);
            int local = (int)delivery.Local;
            Asn1Type message = null;
            switch (e.Kind)
            {
                case EventKind.ServiceInitiated:
                    message = new ServiceInitiatedEvent { MonitorCrossRefID = crossRef, InitiatedConnection = connection, Cause = e.Cause };
                    break;
                case EventKind.Originated:
                    var originated = new OriginatedEvent { MonitorCrossRefID = crossRef, OriginatedConnection = connection, LocalConnectionInfo = local, Cause = e.Cause };
                    originated.OriginatingDevice.Number = e.Connection.Device;
                    originated.CallingDevice.Choice.DeviceIdentifier.Number = e.Call.Calling;
                    originated.CalledDevice.Choice.DeviceIdentifier.Number = e.Call.Called;
                    message = originated;
                    break;
                case EventKind.Delivered:
                    var delivered = new DeliveredEvent { MonitorCrossRefID = crossRef, Connection = connection, LocalConnectionInfo = local, Cause = e.Cause };
                    delivered.AlertingDevice.Choice.DeviceIdentifier.Number = e.Connection.Device;
                    delivered.CallingDevice.Choice.DeviceIdentifier.Number = e.Call.Calling;
                    delivered.CalledDevice.Choice.DeviceIdentifier.Number = e.Call.Called;
                    message = delivered;
                    break;
                case EventKind.Established:
                    var established = new EstablishedEvent { MonitorCrossRefID = crossRef, EstablishedConnection = connection, LocalConnectionInfo = local, Cause = e.Cause };
                    established.AnsweringDevice.Choice.DeviceIdentifier.Number = e.Connection.Device;
                    established.CallingDevice.Choice.DeviceIdentifier.Number = e.Call.Calling;
                    established.CalledDevice.Choice.DeviceIdentifier.Number = e.Call.Called;
                    message = established;
                    break;
                case EventKind.Held:
                    var held = new HeldEvent { MonitorCrossRefID = crossRef, HeldConnection = connection, LocalConnectionInfo = local, Cause = e.Cause };
                    held.HoldingDevice.Choice.DeviceIdentifier.Number = e.Connection.Device;
                    message = held;
                    break;
                case EventKind.Retrieved:
                    var retrieved = new RetrievedEvent { MonitorCrossRefID = crossRef, RetrievedConnection = connection, LocalConnectionInfo = local, Cause = e.Cause };
                    retrieved.RetrievingDevice.Choice.DeviceIdentifier.Number = e.Connection.Device;
                    message = retrieved;
                    break;
                case EventKind.ConnectionCleared:
                    var cleared = new ConnectionClearedEvent { MonitorCrossRefID = crossRef, DroppedConnection = connection, LocalConnectionInfo = local, Cause = e.Cause };
                    cleared.ReleasingDevice.Choice.DeviceIdentifier.Number = e.Connection.Device;
                    message = cleared;
                    break;
                case EventKind.Failed:
                    var failed = new FailedEvent { MonitorCrossRefID = crossRef, FailedConnection = connection, Cause = e.Cause };
                    failed.FailingDevice.Choice.DeviceIdentifier.Number = e.Call.Called;
                    failed.CalledDevice.Choice.DeviceIdentifier.Number = e.Call.Called;
                    message = failed;
                    break;
            }

            Console.WriteLine($"-> {e.Kind} call {e.Call.Id} at {e.Connection.Device} to monitor {crossRef}");
            Send(EventInvokeId, message);
        }

        /// <summary>The next request's XML and invoke id, or null at the end of the link.</summary>
        protected virtual byte[] ReadRequest(out int invokeId)
        {
            byte[] header = Read(8);
            byte[] xml = header == null ? null : Read((header[2] << 8 | header[3]) - 8);
            invokeId = xml == null ? 0 : int.Parse(Encoding.ASCII.GetString(header, 4, 4));
            return xml;
        }

        /// <summary>Sends an answer (none: a request done without one) or an event.</summary>
        protected virtual void Send(int invokeId, Asn1Type message)
        {
            if (message == null)
            {
                return;
            }

            byte[] xml;
            lock (m_encoder)
            {
                m_encoder.Encode(message);
                xml = m_encoder.Data;
            }

            var frame = new byte[xml.Length + 8];
            frame[2] = (byte)(frame.Length >> 8);
            frame[3] = (byte)frame.Length;
            Encoding.ASCII.GetBytes(invokeId.ToString("D4"), 0, 4, frame, 4);
            Array.Copy(xml, 0, frame, 8, xml.Length);
            Write(frame);
        }

        private static int CallOf(ConnectionID connection)
        {
            return int.TryParse(connection.Choice.Sequence.CallID, out int id) ? id : 0;
        }

        private static string DeviceOf(ConnectionID connection)
        {
            return connection.Choice.Sequence.DeviceID.Number;
        }

        private static ConnectionID ConnectionOf(int callId, string device)
        {
            var connection = new ConnectionID();
            connection.Choice.Sequence.CallID = callId.ToString();
            connection.Choice.Sequence.DeviceID.Number = device;
            return connection;
        }
    }
}
