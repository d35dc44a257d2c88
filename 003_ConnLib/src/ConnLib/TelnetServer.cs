using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using ConnLib.Log;

namespace ConnLib
{
    /// <summary>
    /// telnet service
    /// </summary>
    public class TelnetServer : SocketServer
    {
        #region Property

        /// <summary>
        /// the local IP address for server
        /// </summary>
        public override string LocalIP
        {
            get
            {
                if (telnetListener != null
                    && telnetListener.LocalEndpoint != null)
                {
                    return this.telnetListener.LocalEndpoint.ToString();
                }
                return "Unknown";
            }
        }

        /// <summary>
        /// the number for the connecting clients
        /// </summary>
        public override int ClientCounts
        {
            get
            {
                return this.telnetClients.Count;
            }
        }
        #endregion

        #region Public

        /// <summary>
        /// start
        /// </summary>
        /// <param name="port">listen to the specificed port number</param>
        public override void StartListening(int nPort = 8080)
        {
            try
            {
                // at first, terminate all clients if it exists.
                this.StopListening();

                // Get the IP address of the current host.
                string strHostName = Dns.GetHostName();
                PrintLog.Log("HostName = {0}", strHostName);

                // Get IP address.
                IPAddress ipHostAddress = SocketServer.GetLocalAddress(strHostName);
                PrintLog.Log("HostIP = {0}", ipHostAddress);

                // Establish the local endpoint for the socket.
                IPEndPoint localEndPoint = new IPEndPoint(ipHostAddress, nPort);

                // create a new socket
                telnetListener = new TcpListener(localEndPoint);
                
                // Bind the socket to the local endpoint and listen to the incoming sockets.
                this.telnetListener.Start();

                // Waiting to accept a client to connect
                this.telnetListener.BeginAcceptTcpClient(AcceptCallback, this.telnetListener);
                
                // notify to the handler about listening state
                ChangeListeningState(true);
                PrintLog.Log("Waiting for client to connect...");
            }
            catch (Exception e)
            {
                PrintLog.Log("Exception = {0}", e.Message);
                ShowError(this, e.Message);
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
                if (this.telnetListener != null) // not null while connecting
                {
                    try
                    {
                        // Get the client object that it will process the data.
                        TcpClient client = this.telnetListener.EndAcceptTcpClient(iar);

                        // create a new socket for connecting to client
                        ConnectClient(client);
                    }
                    finally
                    {
                        // recursively accept to connect new client, also after a failed one
                        this.telnetListener.BeginAcceptTcpClient(AcceptCallback, this.telnetListener);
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
        private void ConnectClient(TcpClient client)
        {
            if (!client.Connected)
            {
                return;
            }

            // create a new child instance
            TelnetCtrl child = new TelnetCtrl();

            // add a handler for receiving message from this client
            child.ReceiverHandler += ClientReceiverHandler;

            // set the child as the existing connecting socket
            child.Connect(client);
        }

        /// <summary>
        /// disconnect the child.
        /// </summary>
        /// <param name="child"></param>
        private void DisconnectClient(TelnetCtrl child)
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

            TelnetCtrl child = sender as TelnetCtrl;
            if (child == null)
            {
                return;
            }

            if (isConnected)
            {
                lock (this.telnetClients)
                {
                    this.telnetClients.Add(child);
                }

                // notify to the server that a client has connected
                ShowConnection(sender, isConnected);
            }
            else
            {
                lock (this.telnetClients)
                {
                    this.telnetClients.Remove(child);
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

            TelnetCtrl child = sender as TelnetCtrl;
            if (child == null)
            {
                return;
            }
            lock (this.telnetClients)
            {
                this.telnetClients.Remove(child);
            }
            DisconnectClient(child);
        }

        /// <summary>
        /// send message to client
        /// </summary>
        /// <param name="msg"></param>
        public override void Send(string msg)
        {
            if (string.IsNullOrEmpty(msg))
            {
                return;
            }

            lock (this.telnetClients)
            {
                foreach (TelnetCtrl child in this.telnetClients)
                {
                    if (child.IsConnected)
                    {
                        child.Send(msg, -1);
                    }
                }
            }
        }

        /// <summary>
        /// Disconnect all connections
        /// </summary>
        public override void StopListening()
        {
            try
            {
                lock (this.telnetClients)
                {
                    // release all children if it exists.
                    for (int i = this.ClientCounts - 1; i >= 0; i--)
                    {
                        TelnetCtrl child = this.telnetClients[i];

                        // release a handle child
                        DisconnectClient(child);

                        // remove a child to disable sending message
                        this.telnetClients.Remove(child);
                    }
                }
            }
            catch (Exception e)
            {
                PrintLog.Log("Exception = {0}", e.Message);
            }

            // release resources for listener
            if (this.telnetListener != null)
            {
                this.telnetListener.Stop();
                this.telnetListener = null;
                ChangeListeningState(false);
            }
        }
        #endregion

        #region Caching
        /// <summary>
        /// the connecting sockets on server
        /// </summary>
        private List<TelnetCtrl> telnetClients = new List<TelnetCtrl>();

        /// <summary>
        /// listening instance
        /// </summary>
        private TcpListener telnetListener = null;
        #endregion
    }
}
