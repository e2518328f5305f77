/*
 * Socket handler for the PJSIP command listener. It logs connection details, starts receiving, and
 * tells PJSIPService about connects, disconnects and socket exceptions. Each received buffer is
 * decoded as UTF-8 and passed whole to the delegate given at construction, which PJSIPService
 * supplies as its message router. The next read on a connection is posted only after the current
 * message has been handled.
 */
using Telvirex.TWS.Server.SocketsEx;
using System;
using System.Text;
using TWS_Constants;
using TWS_Logger;

namespace Telvirex.TWS.Server.SIP
{
    public class SocketServiceEvent : BaseSocketService
    {
        private OnEventServerHandler OnEvtDelegate;
        private ESocketServerType _st;
        private PJSIPService _myService;

        /// <summary>
        /// Leaves the delegate and _myService unset, so received messages are not forwarded
        /// anywhere.
        /// </summary>
        public SocketServiceEvent()
        {
            OnEvtDelegate = null;
        }

        public SocketServiceEvent(OnEventServerHandler eventDelegate, ESocketServerType st)
        {
            OnEvtDelegate = eventDelegate;
            _st = st;
            // Binds to the shared PJSIPService.Instance for the Connected and OnDisconnected
            // calls.
            _myService = PJSIPService.Instance;
        }

        public override void OnConnected(ConnectionEventArgs e)
        {
            try
            {
                if (e != null && e.Connection != null)
                {
                    StringBuilder sbMessage = new StringBuilder();
                    sbMessage.Append("Connected - " + e.Connection.ConnectionId.ToString() + "  -  ");
                    sbMessage.Append(e.Connection.Host.HostType.ToString() + "  -  ");
                    sbMessage.Append(e.Connection.Creator.Name + "  -  ");
                    sbMessage.Append(e.Connection.Creator.EncryptType.ToString() + "  -  ");
                    sbMessage.Append(e.Connection.Creator.CompressionType.ToString() + "  -  ");
                    sbMessage.Append(e.Connection.RemoteEndPoint.ToString());

                    // Starts reading before the Init reply is sent on the connection.
                    e.Connection.BeginReceive();
                    _myService.Connected(e.Connection);
                    CLogger.Debug("SocketServiceEvent()->OnConnected:{0}", sbMessage.ToString());

                }
            }
            catch (Exception ex)
            {
                CLogger.Error(ex);
            }
        }

        public override void OnDisconnected(ConnectionEventArgs e)
        {
            try
            {
                // Base handling runs before the service is told about the loss.
                base.OnDisconnected(e);
                if (e != null && e.Connection != null)
                {
                    StringBuilder sbMessage = new StringBuilder();
                    sbMessage.Append("Connected - " + e.Connection.ConnectionId.ToString() + "  -  ");
                    sbMessage.Append(e.Connection.Host.HostType.ToString() + "  -  ");
                    sbMessage.Append(e.Connection.Creator.Name + "  -  ");
                    sbMessage.Append(e.Connection.Creator.EncryptType.ToString() + "  -  ");
                    sbMessage.Append(e.Connection.Creator.CompressionType.ToString() + "  -  ");
                    sbMessage.Append(e.Connection.RemoteEndPoint.ToString());
                    // Tears down all media-service accounts, not only those created through this
                    // connection.
                    _myService.OnDisconnected();
                    CLogger.Debug("SocketServiceEvent()->OnDisconnected:{0}", sbMessage.ToString());
                }
            }
            catch (Exception ex)
            {
                CLogger.Error(ex);
            }
        }

        public override void OnException(ExceptionEventArgs e)
        {
            try
            {
                // A socket exception is handled like a disconnect.
                base.OnException(e);
                _myService.OnDisconnected();
            }
            catch (Exception ex)
            {
                CLogger.Error(ex);
            }
        }

        public override void OnReceived(MessageEventArgs e)
        {
            string sMessage = null;
            try
            {
                if (e != null && e.Connection != null)
                {
                    if (e.Buffer != null && e.Buffer.Length > 0)
                    {
                        // Decodes the whole buffer as one UTF-8 message.
                        sMessage =  System.Text.Encoding.UTF8.GetString(e.Buffer);

                        // The router runs synchronously inside this receive callback.
                        if (OnEvtDelegate != null)
                            OnEvtDelegate(e.Connection, sMessage);

                        CLogger.Debug("SocketServiceEvent()->OnReceived:{0}", sMessage ?? "");

                    }

                    // Posts the next read after the message is handled; an empty buffer still
                    // posts it.
                    e.Connection.BeginReceive();
                }
            }
            catch (Exception ex)
            {
                // On failure, the decoded text, if any, is logged with the error.
                CLogger.Debug("SocketServiceEvent()->OnReceived:{0}", sMessage);
                CLogger.Error(ex);
            }
        }
    }
}
