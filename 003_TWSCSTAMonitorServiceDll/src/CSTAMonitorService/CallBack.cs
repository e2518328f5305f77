/*
 * Drives a two-leg callback on one monitored device: it dials the first number, then moves that
 * call on to the second number, and gives up after a timeout. Make2CallTransfer is the entry
 * point, and Event runs it again on each device event while m_Script is "HoldCall". A background
 * thread started with the first call waits on m_AScriptEvent. The transfer branches set that
 * event; if 20 seconds pass first, the thread clears the first call's connections. Either way the
 * thread then detaches Event from the device's OnDeviceEvent, which ends the sequence.
 */
using Telvirex.TWS.GenericClass;

using TWS_Constants;
using System.Threading;

namespace Telvirex.TWS.Server.CTI
{
    public class CCallback
    {
        CGenericDevice m_GenericDevice;
        string         m_Device;
        string         m_Num1;
        string         m_Num2;
        string         m_Script;
        bool           m_IsActivated;
        /// <summary>
        /// Set when the sequence is done so that WaitForTimeOut stops waiting; it starts
        /// unsignalled.
        /// </summary>
        AutoResetEvent m_AScriptEvent;

        Thread m_Thread;



        public CCallback(CGenericDevice genericDevice, string num1, string num2)
        {
            m_GenericDevice = genericDevice;
            m_Device        = m_GenericDevice.m_Device;
            m_Num1          = num1;
            m_Num2          = num2;
            m_Script        = "";
                // Assignment replaces any handler already on the device, so from now on only this
                // object sees its events.
                m_GenericDevice.OnDeviceEvent = new OnDeviceEventDelegate(Event);
            m_AScriptEvent = new AutoResetEvent(false);
        }

        public void Event(CGenericCCo[] e)
        {
            TWS_Logger.ClTrace.WriteLine("Receiving Event");
            // Events are ignored until the first call has been placed, because m_Script is empty
            // before that and is cleared again once a transfer is issued.
            if (m_Script == "HoldCall" )
                    Make2CallTransfer();
        }

        public void Make2CallTransfer()
        {
            if (m_GenericDevice.genericCCos != null)
            {
                if (m_GenericDevice.genericCCos.Length == 0)
                {
                    TWS_Logger.ClTrace.WriteLine("Debut CallBack , Process Existant : {0}", m_IsActivated);
                    // m_IsActivated is never cleared, so an instance places its first call at most
                    // once.
                    if (m_IsActivated == false)
                    {
                        m_GenericDevice.MakeCall(m_Num1);
                        // From here on, each device event runs this method again to follow the
                        // call's progress.
                        m_Script = "HoldCall";

                            // Started after MakeCall, so the 20-second window counts from the dial
                            // request.
                            m_Thread = new Thread(WaitForTimeOut);
                        m_Thread.IsBackground = true;
                        m_Thread.Start();

                        m_IsActivated = true;
                    }
                }
                else if (m_GenericDevice.genericCCos.Length == 1 )
                {
                    TWS_Logger.ClTrace.WriteLine("Connection : {0}", m_GenericDevice.genericCCos[0].m_Connections.Length);
                    if (m_GenericDevice.genericCCos[0].m_Connections.Length == 1)
                    {
                        if (m_GenericDevice.genericCCos[0].m_Connections[0].m_currentState == EConnectionState.CS_CONNECTED)
                        {
                            // These PBX types take a consultation call to m_Num2 and keep m_Script
                            // as "HoldCall", so a later event showing two connections (held and
                            // initiated) completes the transfer in the branch below.
                            if (m_GenericDevice.m_pbxType == EPbxType.PBX_CISCO)
                            {
                                m_GenericDevice.ConsultationCall(m_GenericDevice.genericCCos[0].m_Connections[0].m_connectionId, m_Num2, false);
                            }
                            else if (m_GenericDevice.m_pbxType == EPbxType.PBX_CISCOUCCE)
                            {
                                m_GenericDevice.ConsultationCall(m_GenericDevice.genericCCos[0].m_Connections[0].m_connectionId, m_Num2, false);
                            }
                            else if (m_GenericDevice.m_pbxType == EPbxType.PBX_AASTRA)
                            {
                                m_GenericDevice.ConsultationCall(m_GenericDevice.genericCCos[0].m_Connections[0].m_connectionId, m_Num2, false);
                            }
                            else if (m_GenericDevice.m_pbxType == EPbxType.PBX_FORTINET_DYNACEN)
                            {
                                m_GenericDevice.ConsultationCall(m_GenericDevice.genericCCos[0].m_Connections[0].m_connectionId, m_Num2, false);
                            }
                            else if (m_GenericDevice.m_pbxType == EPbxType.PBX_AVAYA_DMCC)
                            {
                                m_GenericDevice.ConsultationCall(m_GenericDevice.genericCCos[0].m_Connections[0].m_connectionId, m_Num2, false);
                            }
                            else
                            {
                                // Other PBX types move the call in one step, end the script, pause
                                // one second, then release the timeout thread.
                                m_GenericDevice.SingleStepTransfer(m_GenericDevice.genericCCos[0].m_Connections[0].m_connectionId, m_Num2);
                                m_Script = "";
                                System.Threading.Thread.Sleep(1000);

                                m_AScriptEvent.Set();
                            }



                            
                        }
                        else if (m_GenericDevice.genericCCos[0].m_Connections[0].m_currentState == EConnectionState.CS_ACTIVE)
                        {
                            // A single connection in CS_ACTIVE releases the timeout thread without
                            // any transfer, which ends the sequence.
                            m_AScriptEvent.Set();
                        }
                    }
                    else if (m_GenericDevice.genericCCos[0].m_Connections.Length == 2)
                    {
                        if (m_GenericDevice.genericCCos[0].m_Connections[0] != null && m_GenericDevice.genericCCos[0].m_Connections[1] != null)
                        {
                            TWS_Logger.ClTrace.WriteLine("m_GenericDevice.genericCCos[0].m_Connections[1] {0}", m_GenericDevice.genericCCos[0].m_Connections[1].m_currentState);
                            // Transfers only when the original leg is held, the consultation leg
                            // is initiated, and that leg's first user has a non-empty raw number.
                            if (m_GenericDevice.genericCCos[0].m_Connections[0].m_currentState == EConnectionState.CS_HELD
                                && m_GenericDevice.genericCCos[0].m_Connections[1].m_currentState == EConnectionState.CS_INITIATED
                                && m_GenericDevice.genericCCos[0].m_Connections[1].m_Users != null
                                && m_GenericDevice.genericCCos[0].m_Connections[1].m_Users.Length > 0
                                && m_GenericDevice.genericCCos[0].m_Connections[1].m_Users[0] != null
                                && m_GenericDevice.genericCCos[0].m_Connections[1].m_Users[0].m_rawUserNumber != "")

                            {
                                if (m_GenericDevice.m_pbxType == EPbxType.PBX_AVAYA_DMCC)
                                {
                                    System.Threading.Thread.Sleep(150);
                                }



                                // The first argument is the consultation (initiated) connection
                                // and the second is the held one.
                                m_GenericDevice.TransferCall(m_GenericDevice.genericCCos[0].m_Connections[1].m_connectionId, m_GenericDevice.genericCCos[0].m_Connections[0].m_connectionId);
                                m_Script = "";
                                System.Threading.Thread.Sleep(300);
                                m_AScriptEvent.Set();
                            }
                        }
                    }
                }
            }
        }

        public void WaitForTimeOut()
        {
            // WaitOne returns false only when 20000 ms pass without a Set; a signalled event skips
            // the clean-up.
            if (!m_AScriptEvent.WaitOne(20000, false))
            {
                if (m_GenericDevice.genericCCos != null )
                {
                    if ( m_GenericDevice.genericCCos.Length > 0 )
                    {
                        if (m_GenericDevice.genericCCos[0].m_Connections != null)
                        {
                            // With one connection the active connection is cleared, with two both
                            // are cleared by id, and any other count is left alone.
                            if (m_GenericDevice.genericCCos[0].m_Connections.Length == 1)
                            {
                                m_GenericDevice.ClearConnectionActive();
                            }
                            else if (m_GenericDevice.genericCCos[0].m_Connections.Length == 2)
                            {
                                m_GenericDevice.ClearConnection(m_GenericDevice.genericCCos[0].m_Connections[0].m_connectionId);
                                m_GenericDevice.ClearConnection(m_GenericDevice.genericCCos[0].m_Connections[1].m_connectionId);
                            }

                            TWS_Logger.ClTrace.WriteLine("Timer Stop");
                        }
                    }
                }
            }


            TWS_Logger.ClTrace.WriteLine("Timer Stop");
            // Reached on both timeout and success, so this object stops receiving device events
            // either way.
            m_GenericDevice.OnDeviceEvent = null;
        }
    }
}
