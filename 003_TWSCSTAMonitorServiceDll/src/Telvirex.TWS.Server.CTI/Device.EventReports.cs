/*
 * Receives a CSTA event report for the device in one of four encodings (phase II, phase III, XML
 * edition 3 or 4), finds the event it carries and passes it to the matching handler. Each entry
 * traces the report, tests the event kinds in a fixed order so that only the first match is
 * handled, and raises OnDeviceEvent with null. It logs any exception rather than letting it
 * escape. Whatever happened, afterEventReport then runs with a flag saying whether the report was
 * a connection cleared event, so dead calls are dropped and the CSTA call ids are forgotten once
 * the device has no call.
 */
using System;
using Telvirex.TWS.GenericClass;
using TWS_Logger;

namespace Telvirex.TWS.Server.CTI
{
    public partial class Device : CGenericDevice, IDevice
    {
        /// <summary>A CSTA phase II event of the device: the call, feature, agent or private event it reports goes to its handler.</summary>
        public void onCSTAp2EventReportArgument(CSTAp2V3.CSTA_event_report_definitions.CSTAEventReportArgument a)
        {
            // The trace shows the report's cross reference id as hex, which ties this event to the
            // monitor it belongs to.
            ClTrace.WriteLine("Device {0} onCSTAp2EventReportArgument = {1}", m_Device, a.crossRefIdentifier().HexStringValue);
            // The call event is read once before the try block, so the finally block can test its
            // type even when a handler throws.
            object ev = a.EventSpecificInfo.CallEvent;

            try
            {
                // Type tests run in order and at most one handler is called; agent state and
                // private events are reached only when the call event matches none of the listed
                // call event types.
                if (ev is CSTAp2V3.CSTA_service_initiated_event.ServiceInitiatedEvent serviceInitiated)
                    onCSTAp2serviceInitiatedEvent(serviceInitiated);
                else if (ev is CSTAp2V3.CSTA_conferenced_event.ConferencedEvent conferenced)
                    onCSTAp2conferencedEvent(conferenced);
                else if (ev is CSTAp2V3.CSTA_connection_cleared_event.ConnectionClearedEvent connectionCleared)
                    onCSTAp2connectionClearedEvent(connectionCleared);
                else if (ev is CSTAp2V3.CSTA_delivered_event.DeliveredEvent delivered)
                    onCSTAp2deliveredEvent(delivered);
                else if (ev is CSTAp2V3.CSTA_diverted_event.DivertedEvent diverted)
                    onCSTAp2divertedEvent(diverted);
                else if (ev is CSTAp2V3.CSTA_established_event.EstablishedEvent established)
                    onCSTAp2establishedEvent(established);
                else if (ev is CSTAp2V3.CSTA_held_event.HeldEvent held)
                    onCSTAp2heldEvent(held);
                else if (ev is CSTAp2V3.CSTA_originated_event.OriginatedEvent originated)
                    onCSTAp2originatedEvent(originated);
                else if (ev is CSTAp2V3.CSTA_queued_event.QueuedEvent queued)
                    onCSTAp2queuedEvent(queued);
                else if (ev is CSTAp2V3.CSTA_retrieved_event.RetrievedEvent retrieved)
                    onCSTAp2retrievedEvent(retrieved);
                else if (ev is CSTAp2V3.CSTA_transferred_event.TransferedEvent transfered)
                    onCSTAp2transferedEvent(transfered);
                else if (ev is CSTAp2V3.CSTA_failed_event.FailedEvent failed)
                    onCSTAp2failedEvent(failed);
                else if (ev is CSTAp2V3.CSTA_forwarding_event.ForwardingEvent forwarding)
                    onCSTAp2forwardingEvent(forwarding);
                else if (ev is CSTAp2V3.CSTA_message_waiting_event.MessageWaitingEvent messageWaiting)
                    onCSTAp2MessageWaitingEvent(messageWaiting);
                else if (!a.EventSpecificInfo.AgentStateEvent.IsEmpty())
                    onCSTAp2agentStateEvent(a.EventSpecificInfo.AgentStateEvent);
                else if (a.EventSpecificInfo.IsPrivateEvent())
                    onSDPEvent(a.EventSpecificInfo.PrivateEvent);

                // This runs even when no branch matched; after an exception it is skipped because
                // the catch takes over.
                OnDeviceEvent?.Invoke(null);
            }
            catch (Exception ex)
            {
                // Only the message is traced; the exception is not rethrown, so one bad event
                // cannot stop the reports that follow.
                ClTrace.WriteLine("cstaEvent Exception Device {0} onCSTAp2EventReportArgument = {1}", m_Device, ex.Message);
            }
            finally
            {
                // The flag comes from the event's type and not from whether its handler succeeded,
                // so a cleared event that threw still skips clearDeadConnection.
                afterEventReport(ev is CSTAp2V3.CSTA_connection_cleared_event.ConnectionClearedEvent);
            }
        }

        /// <summary>A CSTA phase III event of the device: the call control, forwarding or message waiting event goes to its handler.</summary>
        public void onCSTAp3EventReportArgument(CSTAp3V3.CSTA_event_report_definitions.CSTAEventReportArgument a)
        {
            ClTrace.WriteLine("Device {0} onCSTAp3EventReportArgument = {1}", m_Device, a.crossRefIdentifier().HexStringValue);
            // In phase III every call event is a member of CallControlEvents; the member that is
            // not empty is the one the report carries.
            CSTAp3V3.CSTA_event_report_definitions.CallControlEvents ev = a.EventSpecificInfo.CallControlEvents;

            try
            {
                // Forwarding and message waiting are looked at only when every call control member
                // is empty, so a report carrying both kinds is handled as the call event.
                if (!ev.ServiceInitiated.IsEmpty())
                    onCSTAp3serviceInitiatedEvent(ev.ServiceInitiated);
                else if (!ev.Conferenced.IsEmpty())
                    onCSTAp3conferencedEvent(ev.Conferenced);
                else if (!ev.ConnectionCleared.IsEmpty())
                    onCSTAp3connectionClearedEvent(ev.ConnectionCleared);
                else if (!ev.Delivered.IsEmpty())
                    onCSTAp3deliveredEvent(ev.Delivered);
                else if (!ev.Diverted.IsEmpty())
                    onCSTAp3divertedEvent(ev.Diverted);
                else if (!ev.Established.IsEmpty())
                    onCSTAp3establishedEvent(ev.Established);
                else if (!ev.Held.IsEmpty())
                    onCSTAp3heldEvent(ev.Held);
                else if (!ev.Originated.IsEmpty())
                    onCSTAp3originatedEvent(ev.Originated);
                else if (!ev.Queued.IsEmpty())
                    onCSTAp3queuedEvent(ev.Queued);
                else if (!ev.Retrieved.IsEmpty())
                    onCSTAp3retrievedEvent(ev.Retrieved);
                else if (!ev.Transferred.IsEmpty())
                    onCSTAp3transferedEvent(ev.Transferred);
                else if (!ev.Failed.IsEmpty())
                    onCSTAp3failedEvent(ev.Failed);
                else if (!a.EventSpecificInfo.LogicalDeviceFeatureEvents.Forwarding.IsEmpty())
                    onCSTAp3forwardingEvent(a.EventSpecificInfo.LogicalDeviceFeatureEvents.Forwarding);
                else if (!a.EventSpecificInfo.PhysicalDeviceFeatureEvents.MessageWaiting.IsEmpty())
                    onCSTAp3MessageWaitingEvent(a.EventSpecificInfo.PhysicalDeviceFeatureEvents.MessageWaiting);

                getGenericActiveCco(); // the call helpers read the device's calls (genericCCos) as the event left them
                // As in phase II, OnDeviceEvent is raised whether or not a branch matched.
                OnDeviceEvent?.Invoke(null);
            }
            catch (Exception ex)
            {
                ClTrace.WriteLine("cstaEvent Exception Device {0} onCSTAp3EventReportArgument = {1}", m_Device, ex.Message);
            }
            finally
            {
                // The flag is read again from the report, so it is true for a cleared event even
                // when its handler failed.
                afterEventReport(!ev.ConnectionCleared.IsEmpty());
            }
        }

        /// <summary>A CSTA XML (ECMA-323 ed. 3) event of the device goes to its handler.</summary>
        public void onCSTAp3Ed3XmlEventReportArgument(CSTAp3XMLEd3.PDUS.EventPDU a)
        {
            // The XML PDU's own cross reference id is not read here; the trace shows the device's
            // stored m_CrossId instead.
            ClTrace.WriteLine("Device {0} onCSTAp3Ed3XmlEventReportArgument = {1}", m_Device, m_CrossId);

            try
            {
                // The edition 3 event types go to the same onCSTAp3 handler names as phase III;
                // overloads on the edition's types pick the right one.
                if (a.IsServiceInitiatedEvent())
                    onCSTAp3serviceInitiatedEvent(a.ServiceInitiatedEvent);
                else if (a.IsConferencedEvent())
                    onCSTAp3conferencedEvent(a.ConferencedEvent);
                else if (a.IsConnectionClearedEvent())
                    onCSTAp3connectionClearedEvent(a.ConnectionClearedEvent);
                else if (a.IsDeliveredEvent())
                    onCSTAp3deliveredEvent(a.DeliveredEvent);
                else if (a.IsDivertedEvent())
                    onCSTAp3divertedEvent(a.DivertedEvent);
                else if (a.IsEstablishedEvent())
                    onCSTAp3establishedEvent(a.EstablishedEvent);
                else if (a.IsHeldEvent())
                    onCSTAp3heldEvent(a.HeldEvent);
                else if (a.IsOriginatedEvent())
                    onCSTAp3originatedEvent(a.OriginatedEvent);
                else if (a.IsQueuedEvent())
                    onCSTAp3queuedEvent(a.QueuedEvent);
                else if (a.IsRetrievedEvent())
                    onCSTAp3retrievedEvent(a.RetrievedEvent);
                else if (a.IsTransferedEvent())
                    onCSTAp3transferedEvent(a.TransferedEvent);
                else if (a.IsFailedEvent())
                    onCSTAp3failedEvent(a.FailedEvent);
                else if (a.IsForwardingEvent())
                    onCSTAp3forwardingEvent(a.ForwardingEvent);
                else if (a.IsMessageWaitingEvent())
                    onCSTAp3MessageWaitingEvent(a.MessageWaitingEvent);

                OnDeviceEvent?.Invoke(null);
            }
            catch (Exception ex)
            {
                ClTrace.WriteLine("cstaEvent Exception Device {0} onCSTAp3Ed3XmlEventReportArgument = {1}", m_Device, ex.Message);
            }
            finally
            {
                // The finally block asks the PDU itself, so the flag does not depend on which
                // branch ran.
                afterEventReport(a.IsConnectionClearedEvent());
            }
        }

        /// <summary>A CSTA XML (ECMA-323 ed. 4) event of the device goes to its handler.</summary>
        public void onCSTAp3Ed4XmlEventReportArgument(CSTAp3XMLEd4.PDUS.EventPDU a)
        {
            ClTrace.WriteLine("Device {0} onCSTAp3Ed4XmlEventReportArgument = {1}", m_Device, m_CrossId);

            try
            {
                // The order matches edition 3, and edition 4 events reach their own onCSTAp3
                // overloads.
                if (a.IsServiceInitiatedEvent())
                    onCSTAp3serviceInitiatedEvent(a.ServiceInitiatedEvent);
                else if (a.IsConferencedEvent())
                    onCSTAp3conferencedEvent(a.ConferencedEvent);
                else if (a.IsConnectionClearedEvent())
                    onCSTAp3connectionClearedEvent(a.ConnectionClearedEvent);
                else if (a.IsDeliveredEvent())
                    onCSTAp3deliveredEvent(a.DeliveredEvent);
                else if (a.IsDivertedEvent())
                    onCSTAp3divertedEvent(a.DivertedEvent);
                else if (a.IsEstablishedEvent())
                    onCSTAp3establishedEvent(a.EstablishedEvent);
                else if (a.IsHeldEvent())
                    onCSTAp3heldEvent(a.HeldEvent);
                else if (a.IsOriginatedEvent())
                    onCSTAp3originatedEvent(a.OriginatedEvent);
                else if (a.IsQueuedEvent())
                    onCSTAp3queuedEvent(a.QueuedEvent);
                else if (a.IsRetrievedEvent())
                    onCSTAp3retrievedEvent(a.RetrievedEvent);
                else if (a.IsTransferedEvent())
                    onCSTAp3transferedEvent(a.TransferedEvent);
                else if (a.IsFailedEvent())
                    onCSTAp3failedEvent(a.FailedEvent);
                else if (a.IsForwardingEvent())
                    onCSTAp3forwardingEvent(a.ForwardingEvent);
                else if (a.IsMessageWaitingEvent())
                    onCSTAp3MessageWaitingEvent(a.MessageWaitingEvent);

                OnDeviceEvent?.Invoke(null);
            }
            catch (Exception ex)
            {
                ClTrace.WriteLine("cstaEvent Exception Device {0} onCSTAp3Ed4XmlEventReportArgument = {1}", m_Device, ex.Message);
            }
            finally
            {
                // Same clean-up as the other encodings, with the cleared flag taken from the
                // edition 4 PDU.
                afterEventReport(a.IsConnectionClearedEvent());
            }
        }

        /// <summary>As after a phase I event: the calls the VTI ended are cleared (unless the event cleared one), and the CSTA call
        /// ids are forgotten once the device has no call.</summary>
        private void afterEventReport(bool connectionCleared)
        {
            // A cleared event has just removed or updated its own connection, so the dead
            // connection sweep is skipped for that report.
            if (!connectionCleared)
            {
                clearDeadConnection();
            }
            // The ids are dropped only once the device has no call left. For example, when the
            // last call leaves p_genericCCos through connectionClearedEvent, Count becomes 0, the
            // table is emptied and the next call starts from an empty table. If either collection
            // is null, nothing is cleared.
            if (m_CSTAConnectionIDs != null && p_genericCCos != null && p_genericCCos.Count == 0)
            {
                m_CSTAConnectionIDs.Clear();
            }
        }
    }
}
