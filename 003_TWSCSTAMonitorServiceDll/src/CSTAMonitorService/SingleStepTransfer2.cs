/*
 * Moves one given connection to m_Num2 for the WebDialer flow: first a consultation call from that
 * connection, then a transfer that joins the consultation leg to it. Because m_Script starts as
 * "ConsultationCall", the first direct call of MakeSingleStepTransfer issues the consultation
 * call. m_Script then becomes "SingleStepTransfer", and Event runs the method again on each device
 * event. The transfer is requested from a thread-pool task after m_transferDelay milliseconds, and
 * the sequence ends by detaching Event from the device.
 */
using Telvirex.TWS.GenericClass;

using TWS_Constants;
using System.Threading;
using TWS_Context;

namespace Telvirex.TWS.Server.CTI
{
    //Pour le webdialer, on fait un transfert en une étape
    //Avec transfert de l'appel destination vers un appel Held
    public class CSingleStepTransfer2
    {
        CGenericDevice        m_GenericDevice;
        string                m_Device;
        string                m_Num1;
        string                m_Num2;
        string                m_Script;
        bool                  m_IsActivated;
        AutoResetEvent        m_AScriptEvent;

        /// <summary>
        /// The leg to transfer, fixed at construction; its connectionChild is looked up on the
        /// device to find the leg it is joined to.
        /// </summary>
        CGenericConnection    m_Connection;
        Thread                m_Thread;
        int                   m_transferDelay;

        public CSingleStepTransfer2(CGenericDevice genericDevice, CGenericConnection genericConnexion, string num2)
        {
            m_GenericDevice = genericDevice;
            m_Connection    = genericConnexion;
            m_Device        = m_GenericDevice.m_Device;
            m_Num2          = num2;
            m_Script        = "ConsultationCall";
            // Replaces any handler already on the device.
            m_GenericDevice.OnDeviceEvent = new OnDeviceEventDelegate(Event);
            m_AScriptEvent = new AutoResetEvent(false);
            m_transferDelay = CContext.Controllers.Parameters.GetValue<int>(TWS_Server.TransferCallDelay, 100, genericDevice.m_domainGuid, TWS_Context.DatabaseCache.Cache.TWSDatabases.CGlobal);
        }

        public void Event(CGenericCCo[] e)
        {
            TWS_Logger.ClTrace.WriteLine("SingleStepTransfer, m_Script : {0}", m_Script);
            if (m_Script == "SingleStepTransfer")
                MakeSingleStepTransfer();
        }

        public void MakeSingleStepTransfer()
        {
            if (m_Connection != null)
            {
                if ( m_Script == "ConsultationCall" )
                {
                    TWS_Logger.ClTrace.WriteLine("Execute SingleStepTransfer , Postiton 1 = {0}", m_Connection.m_currentState);
                    // Any state other than connected ends the sequence before anything is dialed.
                    if (m_Connection.m_currentState == EConnectionState.CS_CONNECTED)
                    {
                        // Passes true as the third argument, where the other sequences pass false.
                        m_GenericDevice.ConsultationCall(m_Connection.m_connectionId, m_Num2, true);


                        
                        m_Script = "SingleStepTransfer";
                    }
                    else 
                    {
                        m_Script = string.Empty;
                        m_GenericDevice.OnDeviceEvent = null;
                    }
                }
                else if (m_Script == "SingleStepTransfer" )
                {
                    // Nothing happens until connectionChild is set; the next event tries again.
                    if (m_Connection.connectionChild != null )
                    {
                        TWS_Logger.ClTrace.WriteLine("Execute SingleStepTransfer , Device 1 = {0}", m_Connection.m_currentState, m_Connection.connectionChild); 

                        CGenericConnection genericConnexion = m_GenericDevice.getGenericConnection( m_Connection.connectionChild );

                        if ( genericConnexion != null )
                        {
                            if ( genericConnexion.m_currentState == EConnectionState.CS_INITIATED )
                            {
                                // The transfer is tried while the child is initiated and its
                                // substate is initiated or failed.
                                if (genericConnexion.m_currentSubState == EConnectionState.CS_INITIATED || genericConnexion.m_currentSubState == EConnectionState.CS_FAILED )
                                {
                                    // Runs off the event thread, so the delay does not hold up
                                    // event delivery; m_Script stays "SingleStepTransfer", so each
                                    // qualifying event before the handler is cleared starts
                                    // another task.
                                    System.Threading.Tasks.Task.Run(() =>
                                    {

                                        System.Threading.Thread.Sleep(m_transferDelay);
                                        m_GenericDevice.TransferCall(genericConnexion.m_connectionId, m_Connection.m_connectionId);

                                        // Checked after the request returns; if the child is still
                                        // initiated, the handler stays attached.
                                        if (genericConnexion.m_currentState != EConnectionState.CS_INITIATED)
                                        {
                                            m_GenericDevice.OnDeviceEvent = null;
                                        }

                                    });
                                    
                                }
                            }

                            else if ( genericConnexion.m_currentState != EConnectionState.CS_INITIATED  )
                            {
                                // Once the child has left the initiated state, the sequence ends.
                                m_Script = string.Empty;
                                m_GenericDevice.OnDeviceEvent = null;
                            }
                        }
                    }
                }
            }
        }
    }
}
