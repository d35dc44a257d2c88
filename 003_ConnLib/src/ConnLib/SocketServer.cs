using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using ConnLib.Log;

namespace ConnLib
{
    /// <summary>
    /// socket server
    /// </summary>
    public class SocketServer
	{
        #region Property

        /// <summary>
        /// the local IP address for server
        /// </summary>
        public virtual string LocalIP 
        {
            get
            {
                if (socketListener != null
                    && socketListener.LocalEndPoint != null)
                {
                    return this.socketListener.LocalEndPoint.ToString();
                }
                return "Unknown";
            }
        }

        /// <summary>
        /// the number for the connecting clients
        /// </summary>
        public virtual int ClientCounts
        {
            get
            {
                return this.socketClients.Count;
            }
        }

        /// <summary>
        /// whether the server is listening
        /// </summary>
        public bool IsListening
        {
            get;
            protected set;
        }

        #endregion

        #region Public

        /// <summary>
        /// prepare to start listening
        /// </summary>
        /// <param name="port">listen to the specificed port number</param>
        public virtual void StartListening(int nPort = 8080)
        {
            try
            {
                // at first, terminate all clients if it exists.
                this.StopListening();

                // Get the IP address of the current host.
                string strHostName = Dns.GetHostName();
                PrintLog.Log("HostName = {0}", strHostName);

                // Get IP address.
                IPAddress ipHostAddress = GetLocalAddress(strHostName);
                PrintLog.Log("HostIP = {0}", ipHostAddress);

                // Establish the local endpoint for the socket.
                IPEndPoint localEndPoint = new IPEndPoint(ipHostAddress, nPort);

                // create a new socket
                this.socketListener = new Socket(AddressFamily.InterNetwork,
                                                 SocketType.Stream,
                                                 ProtocolType.Tcp);

                // Bind the socket to the local endpoint and listen to the incoming sockets.
                this.socketListener.Bind(localEndPoint);
                this.socketListener.Listen(10);

                // Waiting to accept a client to connect
                this.socketListener.BeginAccept(AcceptCallback, this.socketListener);
                
                // notify to the handler about listening state
                ChangeListeningState(true);
                PrintLog.Log("Waiting for client to connect...");
            }
            catch (Exception e)
            {
                PrintLog.Log("Exception = {0}", e.Message);
                ShowError(this, e.Message);

                // release the listener that failed to bind or listen
                if (this.socketListener != null)
                {
                    this.socketListener.Close();
                    this.socketListener = null;
                }
            }
        }

        /// <summary>
        /// Accept the client to communicate
        /// </summary>
        /// <param name="iar"></param>
        private void AcceptCallback(IAsyncResult iar)
        {
            try
            {
                if (this.socketListener != null) // not null while connecting
                {
                    try
                    {
                        // Get the client object that it will process the data.
                        Socket client = this.socketListener.EndAccept(iar);

                        // create a new socket for connecting to client
                        ConnectClient(client);
                    }
                    finally
                    {
                        // recursively accept to connect new client, also after a failed one
                        this.socketListener.BeginAccept(AcceptCallback, this.socketListener);
                    }
                }
            }
            catch (Exception e)
            {
                ShowError(this, e.Message);
            }
        }


        /// <summary>
        /// connect to client
        /// </summary>
        /// <param name="client"></param>
        private void ConnectClient(Socket client)
        {
            if (!client.Connected)
            {
                return;
            }

            // create a new child socket instance
            SocketClient child = new SocketClient();

            // add a handler for receiving message from this client
            child.ReceiverHandler += ClientReceiverHandler;

            // set the child as the existing connecting socket
            child.Connect(client);
        }

        /// <summary>
        /// disconnect the child socket.
        /// </summary>
        /// <param name="child"></param>
        private void DisconnectClient(SocketClient child)
        {
            if (child == null)
            {
                return;
            }

            // close the connection
            child.Disconnect();

            // remove the handler of receiving message
            child.ReceiverHandler -= ClientReceiverHandler;
        }

        /// <summary>
        /// Handler for processing the connecting state from client-side.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="isConnected"></param>
        private void ClientConnectHandler(object sender, bool isConnected)
        {
            PrintLog.Log("Connected = {0}", isConnected);

            SocketClient child = sender as SocketClient;
            if (child == null)
            {
                return;
            }

            if (isConnected)
            {
                lock (this.socketClients)
                {
                    this.socketClients.Add(child);
                }

                // notify to the server that a client has connected
                ShowConnection(sender, isConnected);
            }
            else
            {
                lock (this.socketClients)
                {
                    this.socketClients.Remove(child);
                }

                // notify to the server that the client has disconnected
                ShowConnection(sender, isConnected);

                // close the connection
                DisconnectClient(child);
            }
        }

        /// <summary>
        /// Handler for processing message received from client-side.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="strMessage"></param>
        private void ClientReceiverHandler(object sender, string strMessage)
        {
            PrintLog.Log("Message = {0}", strMessage.Trim());
            
            // The state is on the behavior of connection : connection or disconnection.
            if (strMessage.StartsWith(SocketServer.KEY_STATE))
            {
                // get the state from message
                string strState = strMessage.ToLower();

                // The server needs to make sure a client whether connects to it or not.
                if (strState.Contains("disconnect"))
                {
                    // it disconnects from the server
                    ClientConnectHandler(sender, false);
                }
                else if (strState.Contains("connect"))
                {
                    // it connects to the server
                    ClientConnectHandler(sender, true);
                }
                else
                {
                    // just display the message
                    ShowMessage(sender, strMessage);
                }
            }
            else if (strMessage.StartsWith(SocketServer.KEY_ERROR))
            {
                // Got the error message from the client.
                string strError = strMessage.Substring(SocketServer.KEY_ERROR.Length);

                // disconnect the client
                ClientErrorHandler(sender, strError);
            }
            else // the message
            {
                // just display the message
                ShowMessage(sender, strMessage);
            }
        }

        /// <summary>
        /// Handler for processing error message reveived from client-side.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="strError"></param>
        private void ClientErrorHandler(object sender, string strError)
        {
            PrintLog.Log("Error = {0}", strError);
            ShowError(sender, strError);

            SocketClient child = sender as SocketClient;
            if (child == null)
            {
                return;
            }
            lock (this.socketClients)
            {
                this.socketClients.Remove(child);
            }
            DisconnectClient(child);
        }

        /// <summary>
        /// stop all clients connecting to server and listening.
        /// </summary>
        public virtual void StopListening()
        {
            try
            {
                lock (this.socketClients)
                {
                    // release all children if it exists.
                    for (int i = this.ClientCounts - 1; i >= 0; i--)
                    {
                        SocketClient child = this.socketClients[i];

                        // release a handle child
                        DisconnectClient(child);

                        // remove a child to disable sending message
                        this.socketClients.Remove(child);
                    }
                }
            }
            catch (Exception e)
            {
                PrintLog.Log("Exception = {0}", e.Message);
            }

            // release resources for listener
            if (this.socketListener != null)
            {
                this.socketListener.Close();
                this.socketListener = null;
                ChangeListeningState(false);
            }
        }
        #endregion

        #region StateHandler
        /// <summary>
        /// Changing the listening state
        /// </summary>
        /// <param name="bListening"></param>
        protected void ChangeListeningState(bool bListening)
        {
            // at first, chage the listening state.
            this.IsListening = bListening;

            // Notify to the handler about the listening state.
            ShowConnection(this, bListening);
        }
        #endregion

        #region ServerConnectionHandler
        /// <summary>
        /// For the server-side to process the connecting state of client-side.
        /// </summary>
        public event StateHandler ServerConnectionHandler;

        /// <summary>
        /// notify to the hander about connected or disconnected
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="bConnected"></param>
        protected void ShowConnection(object sender, bool bConnected)
        {
            PrintLog.Log("Connected = {0}", bConnected);

            // notify to the hander about connected or disconnected
            if (ServerConnectionHandler != null)
            {
                ServerConnectionHandler(sender, bConnected);
            }
        }
        #endregion

        #region MessageHandler
        /// <summary>
        /// For the server-side to process the message from client-side.
        /// </summary>
        public event MessageHandler ServerReceiverHandler;

        /// <summary>
        /// notify to the hander about a message for coming
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="msg"></param>
        protected void ShowMessage(object sender, string msg)
        {
            PrintLog.Log("Message = {0}", msg.Trim());

            // notify to the hander about a message for coming
            if (ServerReceiverHandler != null)
            {
                ServerReceiverHandler(sender, msg);
            }
        }
        #endregion

        #region ErrorMessageHandler
        /// <summary>
        /// For the server-side to process the error message from client-side.
        /// </summary>
        public event MessageHandler ServerErrorHandler;

        /// <summary>
        /// notify to the hander about an error message for coming
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="err"></param>
        protected void ShowError(object sender, string err)
        {
            PrintLog.Log("Error = {0}", err.Trim());

            // notify to the hander about an error message for coming
            if (ServerErrorHandler != null)
            {
                ServerErrorHandler(sender, err);
            }
        }
        #endregion

        #region Public
        /// <summary>
        /// send message to client
        /// </summary>
        /// <param name="msg"></param>
        public virtual void Send(string msg)
        {
            if (string.IsNullOrEmpty(msg))
            {
                return;
            }

            lock (this.socketClients)
            {
                foreach (SocketClient client in this.socketClients)
                {
                    if (client.IsConnected)
                    {
                        client.Send(msg, -1);
                    }
                }
            }
        }

        /// <summary>
        /// get local IP address for the given host
        /// </summary>
        /// <param name="host"></param>
        /// <returns></returns>
        public static IPAddress GetLocalAddress(string host)
        {
            // Resolve a host name or an IP address to an IPHostEntry instance.
            // IPHostEntry - Provides a container class for Internet host address information.
            IPHostEntry ipHostInfo = Dns.GetHostEntry(host);

            // use local m/c IP address, and is not limited to localhost
            IPAddress ipHostAddress = ipHostInfo.AddressList[0];

            foreach (IPAddress ip in ipHostInfo.AddressList)
            {
                if (AddressFamily.InterNetwork == ip.AddressFamily)
                {
                    ipHostAddress = ip;

                    // just find only one IP address, and then break.
                    break;
                }
            }
            return ipHostAddress;
        }

        /// <summary>
        /// prepare the field content with TCP_KEEPALIVE option for Ioctl in WinSock
        /// </summary>
        /// <param name="onOff">onOff - if non-zero, then TCP KEEPALIVE is turned on: otherwise it's turned OFF</param>
        /// <param name="keepAliveTime">keepalivetime - interval in seconds between packets when the link is idle</param>
        /// <param name="keepAliveInterval">keepaliveinterval - interval between individual KEEPALIVE packets when no acks are received</param>
        /// <returns></returns>
        public static byte[] KeepAlive(int onOff, int keepAliveTime, int keepAliveInterval)
        {
            byte[] option = new byte[12];
            BitConverter.GetBytes(onOff).CopyTo(option, 0);
            BitConverter.GetBytes(keepAliveTime).CopyTo(option, 4);
            BitConverter.GetBytes(keepAliveInterval).CopyTo(option, 8);
            return option;
        }
        #endregion

        #region Constructor/Destructor

        /// <summary>
        /// Constructor
        /// </summary>
        public SocketServer()
        {
        }
        #endregion

        #region Caching
        /// <summary>
        /// the connecting sockets on server
        /// </summary>
        private List<SocketClient> socketClients = new List<SocketClient>();

        /// <summary>
        /// listening instance
        /// </summary>
        private Socket socketListener = null;

        /// <summary>
        /// the default keyword prefix of the command-message for state. Ex: "State: connect".
        /// </summary>
        public static readonly string KEY_STATE = "State: ";

        /// <summary>
        /// the default keyword prefix of the command-message for error. Ex: "Error: description of error".
        /// </summary>
        public static readonly string KEY_ERROR = "Error: ";
        #endregion
    }
}
