/*
 * Sends queued commands as text lines over UDP to one remote endpoint and, while a receive loop
 * runs, polls for datagrams and reports them. Connect replaces any old client, builds the endpoint
 * and starts threads through Initialize before announcing the connection. The loops share
 * ipRemoteEndPoint: Receive overwrites it with each sender, so later sends go to whoever sent
 * last.
 */
using System;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace ConnLib
{
    public class UdpBase : Controller
    {
        public static readonly int ANSI_CODEPAGE = 28591;

        protected UdpClient udpClient;
        protected IPEndPoint ipRemoteEndPoint;
        public string RemoteIpAddress
        {
            // Empty until Connect sets an endpoint; after a datagram arrives it shows that
            // sender's address.
            get
            {
                if(ipRemoteEndPoint == null)
                    return string.Empty;
                else
                    return ipRemoteEndPoint.Address.ToString();
            }
        }

        public override void Connect(string ip, int port)
        {
            // A null or empty ip returns silently and leaves any current connection untouched.
            if (string.IsNullOrEmpty(ip))
            {
                return;
            }

            try
            {
                Disconnect();

                // Text that is not an IP address throws FormatException here, which the catch
                // reports before disconnecting.
                IPAddress ipHostAddress = IPAddress.Parse(ip);
                Log.PrintLog.Log("HostIP = {0}", ipHostAddress);
                ipRemoteEndPoint = new IPEndPoint(ipHostAddress, port);                
                udpClient = new UdpClient();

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

        public void JoinMulticast(string strJoinAddr)
        {
            IPAddress ipMulticastAddress = IPAddress.Parse(strJoinAddr);
            // Needs a connected udpClient; before Connect or after Disconnect it is null and this
            // throws.
            udpClient.JoinMulticastGroup(ipMulticastAddress);
        }

        public void DropMulticast(string strDropAddr)
        {
            IPAddress ipMulticastAddress = IPAddress.Parse(strDropAddr);
            udpClient.DropMulticastGroup(ipMulticastAddress);
        }

        public override void Disconnect()
        {
            Release();

            // The null check makes a repeated Disconnect do nothing, so ChangeConnection(false)
            // fires once per connection.
            if(udpClient != null)
            {
                udpClient.Close();                
                udpClient = null;
                ChangeConnection(false);
            }
        }

        protected override void Receive()
        {
            try
            {
                while (m_isReceiving)
                {
                    // Checking Available first keeps the blocking Receive call from waiting
                    // forever, so the loop notices m_isReceiving turning false within about 100
                    // ms.
                    if(0 < udpClient.Available)
                    {
                        byte[] byteData = udpClient.Receive(ref ipRemoteEndPoint);
                        string strMessage = Encoding.GetEncoding(ANSI_CODEPAGE).GetString(byteData);
                        ShowMessage(ipRemoteEndPoint, strMessage);
                    }

                    Thread.Sleep(100);
                }
            }
            catch (Exception e)
            {
                Log.PrintLog.Log("[CommandDeliver] Exception = {0}", e.Message);
                ShowError(e.Message);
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
                        udpClient.Send(byteData, byteData.Length, ipRemoteEndPoint);
                    }
                }
                catch (Exception e)
                {
                    Log.PrintLog.Log("[CommandDeliver] Exception = {0}", e.Message);
                    ShowError(e.Message);
                }

                // The sleep runs after every pass, so one thread sends at most about ten commands
                // per second.
                Thread.Sleep(100);
            }
        }

        public static IPEndPoint[] GetLocalEndPoints()
        {
            IPHostEntry entry = Dns.GetHostEntry(Dns.GetHostName());
            IPAddress[] ips = entry.AddressList;
            // For example, [v6, A, B] reverses to [B, A, v6]; only B:0 and A:0 are kept, and
            // Resize trims the array from 3 to 2. Port 0 lets the OS choose a port at bind time.
            Array.Reverse(ips);

            int index = 0;
            IPEndPoint[] endPoints = new IPEndPoint[ips.Length];
            foreach (IPAddress ip in ips)
            {
                if (AddressFamily.InterNetwork == ip.AddressFamily)
                {
                    endPoints[index] = new IPEndPoint(ip, 0);
                    index++;
                }
            }

            Array.Resize(ref endPoints, index);
            return endPoints;
        }
    }
}
