using System;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using ConnLib.Log;

namespace ConnLib
{
	/// <summary>
	/// socket client
	/// </summary>
	public class SocketClient : Controller
    {
        #region Constructor/Destructor
        /// <summary>
        /// Constructor
        /// </summary>
        public SocketClient()
            : base()
        {
            // initialize the local IP address
            this.LocalIP = "Unknown";
        }
        #endregion

        #region Public Override
        /// <summary>
        /// connect a existing socket
        /// </summary>
        /// <param name="client"></param>
        public void Connect(Socket client)
        {
            if (client == null)
            {
                return;
            }

            try
            {
                // at first, disconnect the socket if it exists.
                Disconnect();
                
                // create a new socket
                socketClient = client;

                socketClient.SendTimeout = 1000;
                socketClient.ReceiveTimeout = 3000;

                // set the connection state
                SetConnectionState(socketClient.Connected);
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
                
                // create a new socket
                socketClient = new Socket(AddressFamily.InterNetwork,
                                               SocketType.Stream,
                                               ProtocolType.Tcp);

                // Pay attention that the timeout must be setted before calling BeginXXX method.
                socketClient.SendTimeout = 1000;
                socketClient.ReceiveTimeout = 3000;

                // prepare to connect the server in an asynchronous way
                socketClient.BeginConnect(ip,
                                          port,
                                          new AsyncCallback(socketConnected),
                                          socketClient);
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
        /// Handle the asynchronous event after initiating the operation.
        /// </summary>
        /// <param name="iar"></param>
        private void socketConnected(IAsyncResult iar)
        {
            try
            {
                Socket client = iar.AsyncState as Socket;
                if (client != null)
                {
                    // confirm the connection behavior has been terminated
                    client.EndConnect(iar);

                    // notify to the server that this client has connected
                    NotifyConnectionToServer(true);

                    // set the connection state
                    SetConnectionState(true);
                }
            }
            catch (Exception e)
            {
                ShowError(e.Message);

                // close the socket that could not connect
                ((Socket)iar.AsyncState).Close();
            }
        }

        /// <summary>
        /// disconnect the socket to server
        /// </summary>
        public override void Disconnect()
        {
            if (socketClient == null)
            {
                return;
            }

            // notify to the server that this client wants to debris
            NotifyConnectionToServer(false);

            // release relevant resources
            Release();

            // disconnect the socket asynchronously
            try
            {
                // prepare to disconnect the server in an asynchronous way
                socketClient.Shutdown(SocketShutdown.Both);
                socketClient.BeginDisconnect(false, new AsyncCallback(socketDisconnected), socketClient);
            }
            catch (Exception e)
            {
                ShowError(e.Message);
            }

            // reset the connection state here, since a late callback of this socket must not
            // reset the state of a newer connection
            SetConnectionState(false);
        }

        /// <summary>
        /// Handle the asynchronous event after initiating the operation.
        /// </summary>
        /// <param name="iar"></param>
        private void socketDisconnected(IAsyncResult iar)
        {
            try
            {
                Socket client = iar.AsyncState as Socket;
                if (client != null)
                {
                    // confirm the connection behavior has been terminated
                    client.EndDisconnect(iar);

                    // close socket and destory
                    client.Close();
                    client = null;
                }
            }
            catch (Exception e)
            {
                ShowError(e.Message);
            }
        }
        #endregion

        #region Public

        /// <summary>
        /// the local IP address for client
        /// </summary>
        public string LocalIP
        {
            get;
            private set;
        }
        #endregion

        #region Private

        /// <summary>
        /// set the connection state
        /// </summary>
        /// <param name="state"></param>
        private void SetConnectionState(bool state)
        {
            // get the local IP address
            if (state)
            {
                // initialize to run
                Initialize();

                // get the local IP address
                LocalIP = socketClient.RemoteEndPoint.ToString();
            }
            else
            {
                // set to default
                LocalIP = "Unknown";
            }

            // notify to the handler about breaking connection
            ChangeConnection(state);
        }

        /// <summary>
        /// notify to the server about saying connected or disconnected
        /// </summary>
        /// <param name="state"></param>
        private void NotifyConnectionToServer(bool state)
        {
            string notice = string.Format("{0}{1}",
                                          SocketServer.KEY_STATE,
                                          state ? "connect" : "disconnect");
            Send(notice, -1);

            // want to wait a timing to send message
            Thread.Sleep(1000);
        }
        #endregion

        #region Protected Override
        /// <summary>
        /// send a command to server.
        /// </summary>
        protected override void Send()
        {
            while (m_isSending)
            {
                // check all commands whether empty that it should wait for new command right now.
                while (m_isSending && !HasCommand)
                {
                    // it's empty, just to wait for an event to insert new command
                    Thread.Sleep(1);
                }

                try
                {
                    // get the queue head, the first element, out to send.
                    string command = PopCommand();

                    // similar to begin send in asynchronous way.
                    if (!string.IsNullOrEmpty(command))
                    {
                        // the default format of packet is ASCII
                        byte[] cmd = ASCIIEncoding.ASCII.GetBytes(command + Environment.NewLine);
                        socketClient.Send(cmd);
                    }
                }
                catch (Exception e)
                {
                    PrintLog.Log("[CommandDeliver] Exception = {0}", e.Message);
                    ShowError(e.Message);
                }

                // a minor delay between command messages
                Thread.Sleep(100);
            }
        }


        /// <summary>
        /// receive a message from server.
        /// </summary>
        protected override void Receive()
        {
            while (m_isReceiving)
            {
                try
                {
                    if (socketClient.Available > 0)
                    {
                        while (socketClient.Available > 0)
                        {
                            // reset the buffer and make sure that it's large enough to receive larger message
                            byte[] response = new byte[socketClient.ReceiveBufferSize];

                            // any data received from server ?
                            int length = socketClient.Receive(response);

                            // take the message and accumulate it in order to make sure whether the message comes to end.
                            m_strReceivedMessage = m_strReceivedMessage + ASCIIEncoding.ASCII.GetString(response, 0, length);

                            // notify to display message received from server.
                            ShowMessage();
                        }
                    }
                }
                catch (Exception e)
                {
                    PrintLog.Log("[CommandDeliver] Exception = {0}", e.Message);
                    ShowError(e.Message);
                }

                // detecate the thread should sleep.
                Thread.Sleep(100);
            }
        }
        #endregion

        #region Caching
        private Socket socketClient = null;
        #endregion
    }
}
