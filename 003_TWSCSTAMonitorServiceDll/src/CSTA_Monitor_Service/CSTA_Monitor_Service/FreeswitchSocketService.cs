/*
 * Handles socket callbacks for this service's connections. Each received buffer is decoded as
 * UTF-8 and fed to one MessageParser, and each complete BasicMessage it returns is passed,
 * together with its connection, to the delegate given to the constructor. The parser is a single
 * instance field, so its header-or-body state carries over from one received buffer to the next.
 * The connect, disconnect and error callbacks log details. After a connect, and after each
 * receive, the handler calls BeginReceive to request the next buffer.
 */
using Telvirex.TWS.Server.SocketsEx;
using System;
using System.Linq;
using System.Text;
using TWS_Logger;

namespace Telvirex.TWS.Server.CTI
{
    public class FreeswitchSocketService : BaseSocketService
    {
        MessageParser mp;
        OnBasicMessageEvenHandler onMessageEvent;


        public FreeswitchSocketService()
        {

            // Without a delegate, messages are still parsed but are passed nowhere.
            onMessageEvent = null;
            mp = new MessageParser();
        }

        public FreeswitchSocketService(OnBasicMessageEvenHandler eventDelegate)
        {

            onMessageEvent = eventDelegate;
            mp = new MessageParser();


        }

        public string getMyIp()
        {
            String ip = "127.0.0.1";
            // Returns the first IPv4 address of the local host name, matching the address family
            // by its enum name. If no IPv4 address is found, the loopback address is returned.
            foreach (var ipAddress in System.Net.Dns.GetHostEntry(System.Net.Dns.GetHostName()).AddressList)
            {
                if (ipAddress.AddressFamily.ToString() == "InterNetwork")
                {
                    ip = ipAddress.ToString();
                    break;
                }
            }

            return ip;
        }

        #region Socket Delegations

        public override void OnConnected(ConnectionEventArgs e)
        {
            
            try
            {
                if ((e != null) && (e.Connection != null))
                {
                    StringBuilder sb = new StringBuilder();
                    sb.Append("Connection established:");
                    sb.Append("Connection Id:" + e.Connection.ConnectionId.ToString()+"\n");
                    sb.Append(e.Connection.Host.HostType.ToString()+"\n");
                    sb.Append(e.Connection.Creator.Name + "\n");
                    sb.Append(e.Connection.Creator.EncryptType.ToString() + "\n");
                    sb.Append(e.Connection.Creator.CompressionType.ToString() + "\n");
                    sb.Append(e.Connection.RemoteEndPoint.ToString());
                    sb.Append("\n");
                    Console.WriteLine($"{sb.ToString()}");
                    // Starts the first read; OnReceived requests every later read.
                    e.Connection.BeginReceive();
                }
            }
            catch (Exception ac)
            {
                // Any failure while logging or starting the read is logged here rather than thrown
                // back to the caller.
                TWS_Logger.CLogger.Error(ac, true);

            }
        }

        public override void OnReceived(MessageEventArgs e)
        {
            try
            {
                if ((e != null) && (e.Connection != null))
                {
                    if ((e.Buffer != null) && (e.Buffer.Length > 0))
                    {
                        // Each buffer is handed over whole, as either a header block or a body
                        // chunk. The parser returns null until a message is complete.
                        BasicMessage bm = mp.addLine(Encoding.UTF8.GetString(e.Buffer));
                        if ((bm != null) && (onMessageEvent != null))
                        {
                            onMessageEvent(e.Connection, bm);
                        }
                    }

                    // Re-arms the read even after an empty buffer. Because this call sits inside
                    // the try, an exception from parsing or from the delegate skips it, and this
                    // handler then starts no further read.
                    e.Connection.BeginReceive();

                }
            }
            catch (Exception ae)
            {
                TWS_Logger.CLogger.Error(ae, true);
            }
        }

        public override void OnSent(MessageEventArgs e)
        {
            try
            {
                if ((e != null) && (e.Connection != null))
                {
                    var data = "Data sent: Connection Id:" + e.Connection.ConnectionId.ToString() + "\nClient endpoint:" + e.Connection.RemoteEndPoint.ToString();

                }
            }
            catch (Exception af)
            {
                TWS_Logger.CLogger.Error(af, true);
            }
        }

        public override void OnDisconnected(ConnectionEventArgs e)
        {
            try
            {
                if ((e != null) && (e.Connection != null))
                {
                    StringBuilder sb = new StringBuilder();
                    // The remote endpoint is added to the log line only when it is still
                    // available.
                    if (e.Connection.RemoteEndPoint != null)
                    {
                        sb.Append("Connection " + e.Connection.ConnectionId.ToString() + " closed at " + e.Connection.RemoteEndPoint.ToString());
                    }
                    else
                    {
                        sb.Append("Connection " + e.Connection.ConnectionId.ToString() + " closed");
                    }
                    TWS_Logger.CLogger.Info(sb.ToString());
                }
            }
            catch (Exception ah)
            {
                TWS_Logger.CLogger.Error(ah, true);

            }
        }

        public override void OnException(ExceptionEventArgs e)
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                if (e != null)
                {
                    sb.Append("EXCEPTION ");
                    if (e.Connection != null)
                    {
                        sb.Append("Connection Id: " + e.Connection.ConnectionId.ToString() + "\nClient endpoint:" + e.Connection.RemoteEndPoint.ToString() + "\n");
                    }
                    if (e.Exception != null)
                    {
                        sb.Append("\nException: " + e.Exception.Message + "\n");
                        sb.Append("\n");
                    }
                    else
                    {
                        sb.Append("(unknown exception type)");
                        sb.Append("\n");
                    }
                    TWS_Logger.CLogger.Info("OnException " + sb.ToString());
                    // MessageLengthException and BadDelimiterException are only logged, and the
                    // connection stays open. Any other exception is logged as an error and the
                    // connection is closed. A null Exception also passes both type checks, so it
                    // closes the connection too.
                    if ((e.Connection != null) && !(e.Exception is MessageLengthException) && !(e.Exception is BadDelimiterException))
                    {
                        TWS_Logger.CLogger.Error(e.Exception, "Connection {0}", new string[] { e.Connection.ConnectionId.ToString() });
                        e.Connection.BeginDisconnect();
                    }
                }
                else
                {
                    TWS_Logger.CLogger.Info("Exception handler has been called, but args were invalid.");
                }
            }
            catch (Exception ag)
            {
                TWS_Logger.CLogger.Error(ag, true);
            }
        }
        #endregion

    }
}
