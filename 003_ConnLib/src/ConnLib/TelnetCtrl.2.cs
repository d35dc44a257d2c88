using System;
using System.Net.Sockets;
using System.Threading;
using System.Text;
using System.Net;
using System.Net.NetworkInformation;

namespace ConnLib
{
    /// <summary>
    /// TCP line link that polls a NetworkStream from its own receive thread.
    /// </summary>
    public class TelnetCtrl : Controller
    {
        private TcpClient telnetClient;
        private NetworkStream telnetStream;

        public override void Connect(string ip, int port)
        {
            if (string.IsNullOrEmpty(ip))
            {
                return;
            }

            try
            {
                Disconnect();

                telnetClient = new TcpClient();
                telnetClient.Connect(ip, port);

                if (telnetClient.Connected)
                {
                    telnetStream = telnetClient.GetStream();

                    Initialize();
                    
                    ChangeConnection(true);
                }
                else
                {
                    Disconnect();
                }
            }
            catch (Exception e)
            {
                Log.PrintLog.Log("[CommandDeliver] Exception = {0}", e.Message);
                ShowError(e.Message);
                Disconnect();
            }
        }

        /// <summary>
        /// ChangeConnection(false) is raised only if a client existed.
        /// </summary>
        public override void Disconnect()
        {
            Release();            
            
            if (telnetClient != null)
            {
                telnetClient.Close();                
                telnetClient = null;
                ChangeConnection(false);
            }
        }

        protected override void Receive()
        {
            try
            {
                while (m_isReceiving)
                {
                    // Polls DataAvailable every 100 ms rather than blocking in Read, so the loop
                    // can see m_isReceiving go false.
                    if (telnetStream.CanRead)
                    {
                        while (telnetStream.DataAvailable)
                        {
                            // The buffer size follows the socket's receive buffer. Bytes are
                            // decoded as ASCII.
                            int dataSize = telnetClient.ReceiveBufferSize;                            
                            byte[] data = new byte[dataSize];
                            int length = telnetStream.Read(data, 0, data.Length);                            
                            m_strReceivedMessage += Encoding.ASCII.GetString(data, 0, length);
                            ShowMessage();
                            m_eventCanSendData.Set();
                        }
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
            try
            {
                while (m_isSending)
                {
                    while (m_isSending && !HasCommand)
                    {
                        Thread.Sleep(1);
                    }

                    if (!m_eventCanSendData.WaitOne(WaitTimeout))
                    {
                        Log.PrintLog.Log("[CommandDeliver] Wait receive timeout.");
                        Retry();
                    }

                    string strCommand = PopCommand();
                    if (m_isSending)
                    {
                        if (telnetStream.CanWrite && !string.IsNullOrEmpty(strCommand))                            
                        {
                            m_eventCanSendData.Reset();
                            m_strBackupCommand = strCommand;

                            byte[] byteData = Encoding.ASCII.GetBytes(strCommand + Environment.NewLine);                            
                            telnetStream.Write(byteData, 0, byteData.Length);
                            telnetStream.Flush();
                        }

                        Thread.Sleep(100);
                    }
                }
            }
            catch (Exception e)
            {
                Log.PrintLog.Log("[CommandDeliver] Exception = {0}", e.Message);
                ShowError(e.Message);
            }
        }

        /// <summary>
        /// Returns the first IPv4 address for the host, or the first address of any family when
        /// there is no IPv4 one. An empty address list throws.
        /// </summary>
        public static IPAddress GetLocalAddress(string host)
        {
            IPHostEntry entry = Dns.GetHostEntry(host);
            IPAddress ipAddress = entry.AddressList[0];
            foreach (IPAddress ip in entry.AddressList)
            {
                if (AddressFamily.InterNetwork == ip.AddressFamily) //match "System.Net.Sockets.AddressFamily.InterNetwork" for IPv4.
                {
                    ipAddress = ip;
                    break;
                }
            }

            return ipAddress;
        }
    }
}
