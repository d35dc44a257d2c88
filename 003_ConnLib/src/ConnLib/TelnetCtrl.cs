using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using ConnLib.Log;

namespace ConnLib
{
    /// <summary>
    /// Telnet controller
    /// </summary>
    public partial class TelnetCtrl : Controller
    {
        #region Public

        /// <summary>
        /// the local IP address for client
        /// </summary>
        public string LocalIP
        {
            get;
            private set;
        } = "Unknown";
        #endregion

        #region Socket API

        /// <summary>
        /// Connect a existing socket
        /// </summary>
        /// <param name="client"></param>
        public void Connect(TcpClient client)
        {
            if (client == null)
            {
                return;
            }

            try
            {
                // at first, disconnect the client if it exists.
                Disconnect();
                
                // set the given param
                telnetClient = client;

                // Pay attention that the timeout must be setted before calling BeginXXX method.
                telnetClient.SendTimeout = 1000;
                telnetClient.ReceiveTimeout = 3000;

                // notify to the server that this client has connected
                if (telnetClient.Connected)
                {
                    // prepare to connect the server in an asynchronous way
                    Connect();
                }
                else
                {
                    // disconnect the socket anyway
                    Disconnect();
                }
            }
            catch (Exception e)
            {
                PrintLog.Log("[CommandDeliver] Exception = {0}", e.Message);
                ShowError(e.Message);

                // disconnect the socket anyway
                Disconnect();
            }
        }

        /// <summary>
        /// connect to server
        /// </summary>
        /// <param name="ip"></param>
        /// <param name="port"></param>
        public override void Connect(string ip, int port)
        {
            if (string.IsNullOrEmpty(ip))
            {
                return;
            }

            try
            {
                // at first, disconnect the socket if it exists.
                Disconnect();
                
                // create a new connecting control
                telnetClient = new TcpClient();

                // Pay attention that the timeout must be setted before calling BeginXXX method.
                telnetClient.SendTimeout = 1000;
                telnetClient.ReceiveTimeout = 3000;
                
                // prepare to connect the server in an asynchronous way
                telnetClient.Connect(ip, port);

                // confirm the connection is good
                if (telnetClient.Connected)
                {
                    Connect();
                }
                else
                {
                    // disconnect the socket anyway
                    Disconnect();
                }
            }
            catch (Exception e)
            {
                PrintLog.Log("[CommandDeliver] Exception = {0}", e.Message);
                ShowError(e.Message);

                // disconnect the socket anyway
                Disconnect();
            }
        }

        private void Connect()
        {
            // set client local IP
            this.LocalIP = this.telnetClient.Client.RemoteEndPoint.ToString();

            // get the IO
            telnetStream = telnetClient.GetStream();

            // Initialize the properties and state to run
            Initialize();

            // notify to the handler about connecting 
            ChangeConnection(true);
        }

        /// <summary>
        /// disconnect the socket to server
        /// </summary>
        public override void Disconnect()
        {
            // at first, confirm the instance is null or not
            try
            {
                // release relevant resources
                Release();

                // terminate the TCP client
                if (telnetClient != null)
                {
                    telnetClient.Close();
                    telnetClient = null;

                    // set default IP address
                    this.LocalIP = "Unknown";

                    // notify to the handler about breaking variable
                    ChangeConnection(false);
                }
            }
            catch (Exception ex)
            {
                PrintLog.Log("[CommandDeliver] Exception = {0}", ex.Message);
                ShowError(ex.Message);
            }
        }
        #endregion

        #region Socket Override
        /// <summary>
        /// receive a message from server.
        /// </summary>
        protected override void Receive()
        {
            try
            {
                while (m_isReceiving)
                {
                    // check all commands whether empty that it should wait for new command right now.
                    if (telnetStream.CanRead && telnetStream.DataAvailable)
                    {
                        while (telnetStream.DataAvailable)
                        {
                            // reset the buffer and make sure that it's large enough to receive larger message
                            byte[] response = new byte[telnetClient.ReceiveBufferSize];

                            // any data received from server ?
                            int length = telnetStream.Read(response, 0, response.Length);

                            // take the message and accumulate it in order to make sure whether the message comes to end.
                            m_strReceivedMessage += Encoding.ASCII.GetString(response, 0, length);

                            // notify to display message received from server.
                            ShowMessage();
                        }

                        // indicate the data can be sent to device
                        m_eventCanSendData.Set();
                    }
                    
                    // detecate the thread should sleep.
                    Thread.Sleep(10);
                }
            }
            catch (Exception e)
            {
                PrintLog.Log("[CommandDeliver] Exception = {0}", e.Message);
                ShowError(e.Message);
            }
        }

        /// <summary>
        /// send a command to server.
        /// </summary>
        protected override void Send()
        {
            try
            {
                // The context must be the outer loop because the conditional statement is suspended when 
                // abnormal error occurs.
                while (m_isSending)
                {
                    // check all commands whether empty that it should wait for new command right now.
                    while (m_isSending && !HasCommand)
                    {
                        // it's empty, just to wait for an event to insert new command
                        Thread.Sleep(1);
                    }

                    // confirm that the comand message has any can-be-sent mesage
                    if (m_isSending)
                    {
                        // get the queue head, the first element, out to send.
                        string strCommand = PopCommand();

                        // Check whether the command is empty, and then send it.
                        if (!string.IsNullOrEmpty(strCommand) && telnetStream.CanWrite)
                        {
                            // reset the flag to indicate to wait the comand ACK from controller.
                            m_eventCanSendData.Reset();

                            // remember and back up for retransmitting
                            m_strBackupCommand = strCommand;

                            // Telnet supports ASCII text only, and the default format of packet is ASCII
                            // send the command to controller
                            Byte[] cmd = ASCIIEncoding.ASCII.GetBytes(strCommand + Environment.NewLine);
                            telnetStream.Write(cmd, 0, cmd.Length);

                            // wait a command ACK within timeout
                            if (!m_eventCanSendData.WaitOne(WaitTimeout))
                            {
                                // timeout
                                PrintLog.Log("[CommandDeliver] Wait receive timeout.");

                                // confirm the connection is ok ?
                                if (!CheckConnected())
                                {
                                    // The connection was interrupted.
                                    ShowError("Connection is interrupted.");
                                    Disconnect();
                                }
                            }
                        }
                    }

                    // minor delay between command messages
                    Thread.Sleep(10);
                }
            }
            catch (Exception ex)
            {
                PrintLog.Log("[CommandDeliver] Exception = {0}", ex.Message);
                ShowError(ex.Message);
            }
        }

        private bool CheckConnected()
        {
            bool disconnected = false;
            Byte[] data = new Byte[1];

            try
            {
                if (telnetClient.Connected)
                {
                    disconnected = (telnetClient.Client.Receive(data, SocketFlags.Peek) == 0);
                }
            }
            catch (SocketException ex)
            {
                PrintLog.Log("[CommandDeliver] SocketException = {0} ({1})", ex.Message, ex.ErrorCode);

                // a peek that times out finds a peer that is alive but silent
                disconnected = (ex.SocketErrorCode != SocketError.TimedOut);
            }

            return (!disconnected);
        }

        private Byte[] KeepAlive(int onOff, int keepAliveTime, int keepAliveInterval)
        {
            Byte[] optionValues = new Byte[12];
            BitConverter.GetBytes(onOff).CopyTo(optionValues, 0);
            BitConverter.GetBytes(keepAliveTime).CopyTo(optionValues, 4);
            BitConverter.GetBytes(keepAliveInterval).CopyTo(optionValues, 8);
            return optionValues;
        }
        #endregion

        #region Caching
        private TcpClient telnetClient = null;
        private NetworkStream telnetStream = null;
        #endregion
    }
}
