/*
 * UDP client that can send each command once from every local IPv4 address. When scanning, Connect
 * stores the local endpoints, and each send swaps the client's socket for a broadcast-enabled one
 * bound to the next address, rejoining the multicast group if enabled. Without scanning, it sends
 * through one socket and can join the group once at connect. Initialize starts only the send loop.
 */
using System;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace ConnLib
{
    public class UdpCtrl : UdpBase
    {
        protected IPEndPoint[] ipLocalEndPoints;
        public bool IsMulticast { get; protected set; }
        public bool IsScanIPs { get; protected set; }
        /// <summary>
        /// By default it sends from every local address and skips multicast.
        /// </summary>
        public UdpCtrl(bool multicast = false, bool scan = true)
        {
            IsMulticast = multicast;
            IsScanIPs = scan;
        }

        public override void Connect(string ip, int port)
        {
            if (string.IsNullOrEmpty(ip))
            {
                return;
            }

            try
            {
                Disconnect();

                IPAddress ipHostAddress = IPAddress.Parse(ip);
                Log.PrintLog.Log("HostIP = {0}", ipHostAddress);
                ipRemoteEndPoint = new IPEndPoint(ipHostAddress, port);

                udpClient = new UdpClient();

                // Scanning takes precedence: with both flags set, the group is joined per socket
                // in SetSocket instead of here.
                if (IsScanIPs)
                {
                    ipLocalEndPoints = GetLocalEndPoints();
                }
                else if(IsMulticast)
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

        protected override void Send()
        {
            // a failed send is reported, and the next command is still sent
            while (m_isSending)
            {
                try
                {
                    string strCommand = PopCommand();

                    if (!string.IsNullOrEmpty(strCommand))
                    {
                        byte[] byteData = Encoding.GetEncoding(ANSI_CODEPAGE).GetBytes(strCommand + Environment.NewLine);
                        Send(byteData);
                    }
                }
                catch (Exception e)
                {
                    Log.PrintLog.Log("[CommandDeliver] Exception = {0}", e.Message);
                    ShowError(e.Message);
                }

                Thread.Sleep(100);
            }
        }

        private void Send(byte[] byteData)
        {
            // With two local addresses, each command goes out as two datagrams and builds two
            // sockets. A non-null empty list, on a host with no IPv4 address, sends nothing.
            if (ipLocalEndPoints != null)
            {
                foreach (IPEndPoint localEndPoint in ipLocalEndPoints)
                {
                    SetSocket(localEndPoint);
                    udpClient.Send(byteData, byteData.Length, ipRemoteEndPoint);
                }
            }
            else
            {
                udpClient.Send(byteData, byteData.Length, ipRemoteEndPoint);
            }
        }
        private void SetSocket(IPEndPoint localEndPoint)
        {
            // The old socket is closed first; the newest socket stays attached to udpClient until
            // the next send replaces it.
            udpClient.Client.Close();

            Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, true);
            // The endpoints from GetLocalEndPoints carry port 0, so each bind gets a fresh port
            // chosen by the OS.
            socket.Bind(localEndPoint);
            udpClient.Client = socket;

            if(IsMulticast)
            {
                // Group membership belongs to the socket, so each new socket must join again.
                udpClient.JoinMulticastGroup(ipRemoteEndPoint.Address);
            }
        }

        protected override void Initialize()
        {
            // The null check keeps a repeated Initialize from starting a second send loop while
            // m_threadSend is still set.
            if (m_threadSend == null)
            {
                m_isSending = true;
                m_threadSend = new Thread(Send);
                m_threadSend.Start();
            }
        }
    }
}
