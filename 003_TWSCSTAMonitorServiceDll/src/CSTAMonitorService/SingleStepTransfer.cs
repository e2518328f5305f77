/*
 * Moves the current call on one device to m_Num2 in two steps: a consultation call to m_Num2, then
 * a transfer that joins the consultation leg to the held original. The first run of
 * MakeSingleStepTransfer must come from a direct call, since m_Script starts empty; once that run
 * sets m_Script, Event runs the method again on every device event. Each run inspects the first
 * call, or the first connection of each of two calls. It then either issues the next request or
 * ends the sequence by clearing m_Script and detaching Event. Before the transfer it waits
 * m_transferDelay milliseconds.
 */
using Telvirex.TWS.GenericClass;

using TWS_Constants;
using System.Threading;
using TWS_Context;

namespace Telvirex.TWS.Server.CTI
{
    public class CSingleStepTransfer
    {
        CGenericDevice m_GenericDevice;
        string         m_Device;
        string         m_Num1;
        string         m_Num2;
        string         m_Script;
        bool           m_IsActivated;
        AutoResetEvent m_AScriptEvent;

        Thread m_Thread;
        int    m_transferDelay;

        public CSingleStepTransfer(CGenericDevice genericDevice, string num2)
        {
            m_GenericDevice = genericDevice;
            m_Device        = m_GenericDevice.m_Device;
            m_Num2          = num2;
            m_Script        = "";
            // Replaces any handler already on the device.
            m_GenericDevice.OnDeviceEvent = new OnDeviceEventDelegate(Event);
            m_AScriptEvent = new AutoResetEvent(false);
            // Reads the TransferCallDelay parameter for the device's domain, with 100 passed
            // alongside; the result is slept in milliseconds before each TransferCall.
            m_transferDelay = CContext.Controllers.Parameters.GetValue<int>(TWS_Server.TransferCallDelay, 100, genericDevice.m_domainGuid, TWS_Context.DatabaseCache.Cache.TWSDatabases.CGlobal);
        }

        public void Event(CGenericCCo[] e)
        {
            TWS_Logger.ClTrace.WriteLine("SingleStepTransfer, m_Script : {0}", m_Script);
            // Only after the consultation call has been requested does an event drive the next
            // step.
            if (m_Script == "SingleStepTransfer")
                MakeSingleStepTransfer();
        }

        public void MakeSingleStepTransfer()
        {
            if (m_GenericDevice.genericCCos != null)
            {
                // A null list, or a call count other than one or two, leaves the state as it is
                // and waits for the next event.
                if (m_GenericDevice.genericCCos.Length == 1)
                {
                    if (m_GenericDevice.genericCCos[0].m_Connections.Length == 1)
                    {
                        TWS_Logger.ClTrace.WriteLine("Execute SingleStepTransfer , Postiton 1 = {0}", m_GenericDevice.genericCCos[0].m_Connections[0].m_currentState);
                        if (m_GenericDevice.genericCCos[0].m_Connections[0].m_currentState == EConnectionState.CS_CONNECTED)
                        {
                            // Later events are expected to show the original leg held and the new
                            // leg initiated, which the branches below look for.
                            m_GenericDevice.ConsultationCall(m_GenericDevice.genericCCos[0].m_Connections[0].m_connectionId, m_Num2, false);

                            // Setting the script here is what makes Event call back into this
                            // method from now on.
                            m_Script = "SingleStepTransfer";
                        }
                        else if (m_GenericDevice.genericCCos[0].m_Connections[0].m_currentState == EConnectionState.CS_ACTIVE)
                        {
                            m_Script = string.Empty;
                            // Every finishing branch clears both the script and the handler, so
                            // later events no longer reach this object.
                            m_GenericDevice.OnDeviceEvent = null;
                        }
                    }
                    else if (m_GenericDevice.genericCCos[0].m_Connections.Length == 2)
                    {
                        TWS_Logger.ClTrace.WriteLine("Execute SingleStepTransfer , Postiton 3 =  Device 1 {0}, Device 2 ={1}", m_GenericDevice.genericCCos[0].m_Connections[0].m_currentState, m_GenericDevice.genericCCos[0].m_Connections[1].m_currentState);
                        // Held plus initiated, in either order, with an empty m_NextActionCall on
                        // the initiated leg, triggers the transfer; for example, with a delay of
                        // 100 the thread sleeps 100 ms, then passes the initiated id first and the
                        // held id second.
                        if (m_GenericDevice.genericCCos[0].m_Connections[0].m_currentState == EConnectionState.CS_HELD
                            && m_GenericDevice.genericCCos[0].m_Connections[1].m_currentState == EConnectionState.CS_INITIATED
                            && m_GenericDevice.genericCCos[0].m_Connections[1].m_NextActionCall == string.Empty)
                        {
                            // Sleeps on the caller's thread, which is the event thread when this
                            // method is reached through Event.
                            System.Threading.Thread.Sleep(m_transferDelay);
                            m_GenericDevice.TransferCall(m_GenericDevice.genericCCos[0].m_Connections[1].m_connectionId, m_GenericDevice.genericCCos[0].m_Connections[0].m_connectionId);
                            m_Script = string.Empty;
                            m_GenericDevice.OnDeviceEvent = null;
                        }
                        else if (m_GenericDevice.genericCCos[0].m_Connections[1].m_currentState == EConnectionState.CS_HELD
                            && m_GenericDevice.genericCCos[0].m_Connections[0].m_currentState == EConnectionState.CS_INITIATED
                            && m_GenericDevice.genericCCos[0].m_Connections[0].m_NextActionCall == string.Empty)
                        {
                            System.Threading.Thread.Sleep(m_transferDelay);
                            m_GenericDevice.TransferCall(m_GenericDevice.genericCCos[0].m_Connections[0].m_connectionId, m_GenericDevice.genericCCos[0].m_Connections[1].m_connectionId);
                            m_Script = string.Empty;
                            m_GenericDevice.OnDeviceEvent = null;
                        }
                        else if (m_GenericDevice.genericCCos[0].m_Connections[0].m_currentState == EConnectionState.CS_HELD
                            && m_GenericDevice.genericCCos[0].m_Connections[1].m_currentState == EConnectionState.CS_ACTIVE)
                        {
                            m_Script = string.Empty;
                            m_GenericDevice.OnDeviceEvent = null;
                        }
                        else if (m_GenericDevice.genericCCos[0].m_Connections[1].m_currentState == EConnectionState.CS_HELD
                            && m_GenericDevice.genericCCos[0].m_Connections[0].m_currentState == EConnectionState.CS_ACTIVE)
                        {
                            m_Script = string.Empty;
                            m_GenericDevice.OnDeviceEvent = null;
                        }
                    }
                }
                else if (m_GenericDevice.genericCCos.Length == 2)
                {
                    // With two separate calls, the same held/initiated test applies to the first
                    // connection of each call; a null call or null first connection is only
                    // logged.
                    if (m_GenericDevice.genericCCos[0] != null && m_GenericDevice.genericCCos[0].m_Connections[0] != null && m_GenericDevice.genericCCos[1] != null && m_GenericDevice.genericCCos[1].m_Connections[0] != null)
                    {
                        TWS_Logger.ClTrace.WriteLine("Execute SingleStepTransfer , Postiton 3 =  Device 1 {0}, Device 2 ={1}", m_GenericDevice.genericCCos[0].m_Connections[0].m_currentState, m_GenericDevice.genericCCos[1].m_Connections[0].m_currentState);
                        // Held plus active, in either order, ends the sequence without a transfer,
                        // as in the one-call case.
                        if (m_GenericDevice.genericCCos[0].m_Connections[0].m_currentState == EConnectionState.CS_HELD
                            && m_GenericDevice.genericCCos[1].m_Connections[0].m_currentState == EConnectionState.CS_INITIATED
                            && m_GenericDevice.genericCCos[1].m_Connections[0].m_NextActionCall == string.Empty)
                        {
                            // Same delay and argument order as the one-call case, here across the
                            // two calls.
                            System.Threading.Thread.Sleep(m_transferDelay);
                            m_GenericDevice.TransferCall(m_GenericDevice.genericCCos[1].m_Connections[0].m_connectionId, m_GenericDevice.genericCCos[0].m_Connections[0].m_connectionId);
                            m_Script = string.Empty;
                            m_GenericDevice.OnDeviceEvent = null;
                        }
                        else if (m_GenericDevice.genericCCos[1].m_Connections[0].m_currentState == EConnectionState.CS_HELD
                            && m_GenericDevice.genericCCos[0].m_Connections[0].m_currentState == EConnectionState.CS_INITIATED
                            && m_GenericDevice.genericCCos[0].m_Connections[0].m_NextActionCall == string.Empty)
                        {
                            System.Threading.Thread.Sleep(m_transferDelay);
                            m_GenericDevice.TransferCall(m_GenericDevice.genericCCos[0].m_Connections[0].m_connectionId, m_GenericDevice.genericCCos[1].m_Connections[0].m_connectionId);
                            m_Script = string.Empty;
                            m_GenericDevice.OnDeviceEvent = null;
                        }
                        else if (m_GenericDevice.genericCCos[0].m_Connections[0].m_currentState == EConnectionState.CS_HELD
                            && m_GenericDevice.genericCCos[1].m_Connections[0].m_currentState == EConnectionState.CS_ACTIVE)
                        {
                            m_Script = string.Empty;
                            m_GenericDevice.OnDeviceEvent = null;
                        }
                        else if (m_GenericDevice.genericCCos[1].m_Connections[0].m_currentState == EConnectionState.CS_HELD
                            && m_GenericDevice.genericCCos[0].m_Connections[0].m_currentState == EConnectionState.CS_ACTIVE)
                        {
                            m_Script = string.Empty;
                            m_GenericDevice.OnDeviceEvent = null;
                        }
                    }
                    else
                    {
                        TWS_Logger.ClTrace.WriteLine("Execute SingleStepTransfer , Postiton 3 = ERROR");
                    }
                }
            }
        }
    }
}
