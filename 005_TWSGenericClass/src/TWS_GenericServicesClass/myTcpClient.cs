/*
 * Wraps an already-connected socket in a TcpClient with 16384-byte buffers, holds a thread
 * reference and reports the socket's endpoints.
 */
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Telvirex.TWS.Server;

public class myTcpClient : TcpClient
{
    public Thread myThread;
    public myTcpClient(Socket s)
    {

        ReceiveBufferSize = 16384;
        SendBufferSize = 16384;
        Client = s;
    }
    public IPEndPoint getIpEndPoint()
    {

        // Yields null when the local endpoint isn't an IPEndPoint.
        return Client.LocalEndPoint as IPEndPoint;
    }

    public string remoteEndPoint()
    {

        return Client.RemoteEndPoint.ToString();
    }
}
