/*
 * Handles socket events for server connections. On connect it logs the connection details and
 * starts receiving. On each received buffer it decodes UTF-8 text, passes it with the connection
 * to an optional delegate, logs it and starts the next receive. Disconnects and exceptions go to
 * the base class first. Each handler catches and logs its own exceptions, so none propagates to
 * the caller.
 */
using System;
using System.Collections.Concurrent;
using System.Windows.Threading;

using Telvirex.TWS.Server.SocketsEx;
using System.Text;
using TWS_Logger;
using TWS_Context;
using TWS_Constants;

namespace Telvirex.TWS.Server.SIPMonitor
{
    public class SocketServiceEvent : BaseSocketService
    {

        /// <summary>
        /// Stays null when the parameterless constructor is used; OnReceived checks for null before
        /// invoking it, so received text is then only logged.
        /// </summary>
        private OnEventServerHandler OnEvtDelegate = null;
        private ESocketServerType _st;
        public SocketServiceEvent()
        {
            this.OnEvtDelegate = null;
        }

        public SocketServiceEvent(OnEventServerHandler eventDelegate, ESocketServerType st)
        {
            this.OnEvtDelegate = eventDelegate;
            this._st = st;
        }

        public override void OnConnected(ConnectionEventArgs e)
        {
            try
            {
                // A null argument or a null connection makes the handler do nothing.
                if (e != null)
                {
                    if (e.Connection != null)
                    {
                        StringBuilder sbConn = new StringBuilder();
                        sbConn.Append("Connected - " + e.Connection.ConnectionId.ToString() + "  -  ");
                        sbConn.Append(e.Connection.Host.HostType.ToString() + "  -  ");
                        sbConn.Append(e.Connection.Creator.Name + "  -  ");
                        sbConn.Append(e.Connection.Creator.EncryptType.ToString() + "  -  ");
                        sbConn.Append(e.Connection.Creator.CompressionType.ToString() + "  -  ");
                        sbConn.Append(e.Connection.RemoteEndPoint.ToString());
                        // Starts reading from the connection. OnReceived calls BeginReceive again
                        // after each message, so reading goes on message after message.
                        e.Connection.BeginReceive();
                        CLogger.Debug("SocketServiceEvent()->OnConnected:{0}", sbConn.ToString());
                    }
                }
            }
            catch (Exception err)
            {
                CLogger.Error(err);
            }
        }

        public override void OnDisconnected(ConnectionEventArgs e)
        {
            try
            {
                // Called before the null checks, so the base class sees every disconnect, even one
                // with null arguments.
                base.OnDisconnected(e);
                if (e != null)
                {
                    if (e.Connection != null)
                    {
                        StringBuilder sbConn = new StringBuilder();
                        sbConn.Append("Connected - " + e.Connection.ConnectionId.ToString() + "  -  ");
                        sbConn.Append(e.Connection.Host.HostType.ToString() + "  -  ");
                        sbConn.Append(e.Connection.Creator.Name + "  -  ");
                        sbConn.Append(e.Connection.Creator.EncryptType.ToString() + "  -  ");
                        sbConn.Append(e.Connection.Creator.CompressionType.ToString() + "  -  ");
                        sbConn.Append(e.Connection.RemoteEndPoint.ToString());
                        CLogger.Debug("SocketServiceEvent()->OnDisconnected:{0}", sbConn.ToString());
                    }
                }
            }
            catch (Exception err)
            {
                CLogger.Error(err);
            }
        }
        public override void OnException(ExceptionEventArgs e)
        {
            try
            {
                base.OnException(e);
            }
            catch (Exception err)
            {
                CLogger.Error(err);
            }
        }

        public override void OnReceived(MessageEventArgs e)
        {
            String recv = null;
            try
            {
                
                if (e != null)
                {
                    if (e.Connection != null)
                    {
                        // A null or empty buffer skips decoding and the delegate, but the receive
                        // at the end still runs, so the connection keeps being read.
                        if ((e.Buffer != null) && (e.Buffer.Length > 0))
                        {
                            // Decodes the whole buffer as UTF-8; for example, the bytes 0x68 0x69
                            // become "hi".
                            recv = Encoding.UTF8.GetString(e.Buffer);

                            if (OnEvtDelegate != null)
                            {
                                // Runs synchronously on this call, before the log line and before
                                // the next receive is started. If it throws, control jumps to the
                                // catch, and BeginReceive below is not called for this message.
                                OnEvtDelegate(e.Connection, recv);
                            }
                            CLogger.Debug("SocketServiceEvent()->OnReceived:{0}", recv);
                            
                        }

                        // Keeps the read loop going after each message, whether or not it
                        // contained data.
                        e.Connection.BeginReceive();
                    }
                }
            }
            catch (Exception err)
            {
                // recv is still null here if the failure happened before decoding, so the log line
                // can show no text.
                CLogger.Debug("SocketServiceEvent()->OnReceived:{0}", recv);
                CLogger.Error(err);
            }
        }

    }
}
