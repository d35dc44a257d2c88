/*
 * UDP listener that binds to all interfaces on a given port with address reuse, so other sockets
 * can share the port. Initialize starts only the receive loop, which reports incoming datagrams;
 * no send loop is started here.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace ConnLib
{
    public class UdpServer : UdpCtrl
    {
        public UdpServer(bool multicase=false) : base(multicase, true)
        {
        }

        public void Connect(int port)
        {
            // A null ip skips the multicast join, since this override has no empty-ip check.
            Connect(null, port);
        }

        public override void Connect(string ip, int port)
        {
            try
            {
                Disconnect();

                ipRemoteEndPoint = new IPEndPoint(IPAddress.Any, port);
                udpClient = new UdpClient();
                // Both options are set before Bind, where they take effect.
                udpClient.ExclusiveAddressUse = false;
                udpClient.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                udpClient.Client.Bind(ipRemoteEndPoint);

                if (IsMulticast && !string.IsNullOrEmpty(ip))
                {
                    JoinMulticast(ip);
                }

                Initialize();

                ChangeConnection(true);
            }
            catch (Exception e)
            {
                Log.PrintLog.Log("[CommandDeliver] Exception = {0}", e.Message);
                ShowError(e.Message);
                Disconnect();
            }
        }

        protected override void Initialize()
        {
            if (m_threadReceive == null)
            {
                m_isReceiving = true;
                m_threadReceive = new Thread(Receive);
                m_threadReceive.Start();                
            }
        }
    }
}
