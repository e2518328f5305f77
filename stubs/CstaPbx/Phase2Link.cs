// Stand-in for a PBX's CSTA computer link (see Program.cs): CSTA phase II in BER (the CSTAp2V3 stand-in classes and codec), each
// PDU after its length on 2 bytes, as CProvider frames it for the Ericsson PBX type (the CTI part sends no association for that
// type). It answers MonitorStart, the system status audit, and the ACD agent requests: SetFeature's requested agent state
// logged in / logged out (reported by a logged on / logged off event to the device's monitor), ready / not ready / busy / working
// after call of the agent logged in at the device (reported by its event) and QueryDevice's agent state (3 logged in, 1 logged off,
// the values the CTI part reads); and ParkCall (Phase2Link.Calls.cs). Other requests get an error.
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using CSTAp2V3;
using CSTAp2V3.CSTA_agent_busy_event;
using CSTAp2V3.CSTA_device_feature_types;
using CSTAp2V3.CSTA_event_report_definitions;
using CSTAp2V3.CSTA_logged_off_event;
using CSTAp2V3.CSTA_logged_on_event;
using CSTAp2V3.CSTA_monitor_start;
using CSTAp2V3.CSTA_not_ready_event;
using CSTAp2V3.CSTA_park_call;
using CSTAp2V3.CSTA_query_device;
using CSTAp2V3.CSTA_ready_event;
using CSTAp2V3.CSTA_set_feature;
using CSTAp2V3.CSTA_system_status;
using CSTAp2V3.CSTA_working_after_call_event;
using CSTAp2V3.Remote_Operations_Generic_ROS_PDUs;
using Unigone.Asn1RT;
using Unigone.Asn1RT.Type;

namespace CstaPbx
{
    public partial class Phase2Link : Link
    {
        /// <summary>ECMA-218's cSTAEventReport operation, and universalFailure, the error of a request that cannot be done.</summary>
        private const long EventReport = 21;
        private const long UniversalFailure = 1;

        private readonly IEncoder m_encoder = CSTAp2Factory.CreateEncoder();
        private readonly IDecoder m_decoder = CSTAp2Factory.CreateDecoder();
        private readonly Dictionary<string, int> m_monitors = new Dictionary<string, int>();
        /// <summary>The agent logged in at each device: its agent id and group.</summary>
        private readonly Dictionary<string, LoggedOnEvent> m_agents = new Dictionary<string, LoggedOnEvent>();
        private long m_lastInvokeId;

        public Phase2Link(Switch sw, TcpClient client) : base(sw, client)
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
            Asn1Type result = null;
            bool done = true;
            AgentStateEvent report = null;
            string device = null;
            var events = new List<Delivery>();
            switch (invoke.Argument)
            {
                case MonitorStartArgument monitorStart:
                    device = monitorStart.MonitorObject.Device.DialingNumber;
                    m_monitors[device] = Switch.StartMonitor(this, device);
                    var started = new MonitorStartResult();
                    started.CrossRefIdentifier.ByteArrayValue = CrossRef(m_monitors[device]);
                    result = started;
                    device = null;
                    break;
                case SystemStatusArgument _:
                    break;
                case SetFeatureArgument setFeature:
                    device = setFeature.Device.DialingNumber;
                    SetDeviceFeature._requestedAgentState requested = setFeature.Feature.RequestedAgentState;
                    report = new AgentStateEvent();
                    m_agents.TryGetValue(device, out LoggedOnEvent agent);
                    if (requested.AgentLoggedIn.AgentID != null)
                    {
                        report.LoggedOnEvent = new LoggedOnEvent { AgentID = requested.AgentLoggedIn.AgentID, AgentGroup = requested.AgentLoggedIn.Group };
                        m_agents[device] = report.LoggedOnEvent;
                    }
                    else if (requested.AgentLoggedOut.AgentID != null && agent != null)
                    {
                        report.LoggedOffEvent = new LoggedOffEvent { AgentID = requested.AgentLoggedOut.AgentID, AgentGroup = agent.AgentGroup };
                        m_agents.Remove(device);
                    }
                    else if (agent != null && !requested.AgentReady.IsEmpty())
                    {
                        report.ReadyEvent = new ReadyEvent { AgentID = agent.AgentID };
                    }
                    else if (agent != null && !requested.AgentNotReady.IsEmpty())
                    {
                        report.NotReadyEvent = new NotReadyEvent { AgentID = agent.AgentID };
                    }
                    else if (agent != null && !requested.AgentBusy.IsEmpty())
                    {
                        report.AgentBusyEvent = new AgentBusyEvent { AgentID = agent.AgentID, AgentGroup = agent.AgentGroup };
                    }
                    else if (agent != null && !requested.AgentWorkingAfterCall.IsEmpty())
                    {
                        report.WorkingAfterCallEvent = new WorkingAfterCallEvent { AgentID = agent.AgentID, AgentGroup = agent.AgentGroup };
                    }
                    else
                    {
                        done = false; // no agent state, or no agent logged in at the device
                    }

                    break;
                case QueryDeviceArgument query when query.Feature == 5:
                    var answer = new QueryDeviceResult();
                    answer.DeviceInformation_ext.DeviceInformation.AgentState = m_agents.ContainsKey(query.Device.DialingNumber) ? 3 : 1;
                    result = answer;
                    break;
                case ParkCallArgument park:
                    done = Park(park, events);
                    break;
                default:
                    done = false;
                    break;
            }

            Console.WriteLine($"<- {invoke.Argument?.GetType().Name} #{invoke.InvokeId.Present}: {(done ? "done" : "refused")}");
            var ros = new ROS();
            if (done)
            {
                ros.ReturnResult.InvokeId.Present = invoke.InvokeId.Present;
                if (result != null)
                {
                    ros.ReturnResult.Result.Opcode.SetValue(invoke.Opcode);
                    ros.ReturnResult.Result.Result = result;
                }
            }
            else
            {
                ros.ReturnError.InvokeId.Present = invoke.InvokeId.Present;
                ros.ReturnError.Errcode.Local = UniversalFailure;
            }

            Send(ros);
            int crossRef = 0;
            if (done && report != null && m_monitors.TryGetValue(device, out crossRef))
            {
                var e = new CSTAEventReportArgument();
                e.CrossRefIdentifier.ByteArrayValue = CrossRef(crossRef);
                e.EventSpecificInfo.AgentStateEvent = report;
                var ev = new ROS();
                ev.Invoke.InvokeId.Present = System.Threading.Interlocked.Increment(ref m_lastInvokeId);
                ev.Invoke.Opcode.Local = EventReport;
                ev.Invoke.Argument = e;
                Console.WriteLine($"-> agent state at {device} to monitor {crossRef}");
                Send(ev);
            }

            Deliver(events);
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

        /// <summary>A cross reference id travels as 4 bytes (big endian).</summary>
        private static byte[] CrossRef(int id)
        {
            return new[] { (byte)(id >> 24), (byte)(id >> 16), (byte)(id >> 8), (byte)id };
        }
    }
}
