using ConnLib;

namespace DiscoveryLib
{
    /// <summary>
    /// Discovery protocol is based on UDP protocol.
    /// Client asks for discovery request and all devices return discovery response.
    /// </summary>
    public class Discovery
    {
        /// <summary>
        /// UDP server to receive response
        /// </summary>
        protected UdpServer m_oServer = null;

        /// <summary>
        /// UDP client to send request
        /// </summary>
        protected UdpCtrl m_oClient = null;

        /// <summary>
        /// Port to listen
        /// </summary>
        protected int m_nListenPort = DiscoveryCtrl.LISTEN_PORT;

        /// <summary>
        /// IP address of remote host
        /// </summary>
        protected string m_strHostAddr = DiscoveryCtrl.BROADCAST_ADDRESS;

        /// <summary>
        /// Remote port to communicate
        /// </summary>
        protected int m_nSendPort = DiscoveryCtrl.SEND_PORT;

        /// <summary>
        /// Constructor for default discovery
        /// </summary>
        public Discovery()
        {
            // Uses the default listen port, broadcast address and send port set in the field
            // initializers.
            Initialize();
        }

        /// <summary>
        /// Constructor for each discovery
        /// </summary>
        /// <param name="listen">Listen port</param>
        /// <param name="address">IP address to communicate</param>
        /// <param name="send">Port to send</param>
        public Discovery(int listen, string address, int send)
        {
            m_nListenPort = listen;
            m_strHostAddr = address;
            m_nSendPort = send;

            // Initialize is virtual and runs from the base constructor. A derived override
            // therefore runs before that derived class's own constructor body, so it may rely only
            // on the base fields.
            Initialize();
        }

        /// <summary>
        /// Initialize default udp server and client
        /// </summary>
        protected virtual void Initialize()
        {
            // Each instance owns one receiving server and one sending client. The false flag
            // selects the non-multicast variant; Discovery_Multicast passes true instead.
            m_oServer = new UdpServer(false);
            m_oServer.ReceiverHandler += OnResponseReceived;
            m_oServer.ErrorHandler += OnErrorOccurred;
            m_oClient = new UdpCtrl(false, true);
            m_oClient.ErrorHandler += OnErrorOccurred;
        }

        /// <summary>
        /// Connect to the host
        /// </summary>
        public virtual void Connect()
        {
            // Connect may be called again. An endpoint that is already connected is skipped, so
            // repeated calls do not open a second socket on the same port.
            if (m_oServer != null && !m_oServer.IsConnected)
            {
                // The server binds only the local listen port; replies come back to this port, not
                // to the send port. A multicast server also joins the host address as its group.
                m_oServer.Connect(m_strHostAddr, m_nListenPort);
            }

            if (m_oClient != null && !m_oClient.IsConnected)
            {
                m_oClient.Connect(m_strHostAddr, m_nSendPort);
            }
        }

        /// <summary>
        /// Disconnect from the host
        /// </summary>
        public virtual void Disconnect()
        {
            // Disconnect leaves the handlers attached and the objects in place, so Connect can be
            // called again later.
            if (m_oServer != null)
            {
                m_oServer.Disconnect();
            }

            if (m_oClient != null)
            {
                m_oClient.Disconnect();
            }
        }

        /// <summary>
        /// Dispose all resources
        /// </summary>
        public virtual void Dispose()
        {
            // Each endpoint is disconnected before its handlers are removed. After the fields are
            // set to null, Connect, SendRequest and a second Dispose all do nothing.
            if (m_oServer != null)
            {
                m_oServer.Disconnect();
                m_oServer.ReceiverHandler -= OnResponseReceived;
                m_oServer.ErrorHandler -= OnErrorOccurred;
                m_oServer = null;
            }

            if (m_oClient != null)
            {
                m_oClient.Disconnect();
                m_oClient.ErrorHandler -= OnErrorOccurred;
                m_oClient = null;
            }
        }

        /// <summary>
        /// Event to receive new information from host
        /// </summary>
        public event DiscoveryHandler DiscoveryChanged;

        /// <summary>
        /// When receiving a new packet, parse it and call event
        /// </summary>
        /// <param name="sender">Sender object</param>
        /// <param name="message">Received packets in ASCII string</param>
        protected virtual void OnResponseReceived(object sender, string message)
        {
            // A new info object is built for each packet, so subscribers never share state between
            // responses.
            DiscoveryInfo info = new DiscoveryInfo();
            
            // The string is turned back into bytes with the same ANSI code page used in
            // SendRequest. This keeps each character mapped to its original byte value for the
            // binary parser.
            byte[] buffer = System.Text.Encoding.GetEncoding(UdpBase.ANSI_CODEPAGE).GetBytes(message);
            // The event fires only when parsing succeeds; a packet that fails to parse is dropped
            // without reporting an error.
            if (ParseMessage(buffer, ref info) && DiscoveryChanged != null)
            {
                DiscoveryChanged(this, info);
            }
        }

        /// <summary>
        /// Parsing the packet as the given protocol
        /// </summary>
        /// <param name="buffer">Receiving buffer</param>
        /// <param name="info">Reference variable to store discovery information</param>
        /// <returns>Result of parsing</returns>
        protected virtual bool ParseMessage(byte[] buffer, ref DiscoveryInfo info)
        {
            return DiscoveryCtrl.ParseResponse(buffer, ref info);
        }

        /// <summary>
        /// Event to notify any error which is occurred
        /// </summary>
        public event MessageHandler ErrorOccurred;

        /// <summary>
        /// Call ErrorOccurred event when Connect/ReceiveThread has some errors
        /// </summary>
        /// <param name="sender">Sender object</param>
        /// <param name="strMessage">Error messages</param>
        protected virtual void OnErrorOccurred(object sender, string strMessage)
        {
            // Errors from both the server and the client are re-raised with this Discovery as
            // sender, so listeners cannot tell which socket failed.
            if (ErrorOccurred != null)
            {
                ErrorOccurred(this, strMessage);
            }
        }

        /// <summary>
        /// Send discovery request
        /// </summary>
        /// <param name="buffer">The packet to send</param>
        public virtual void SendRequest(byte[] buffer)
        {
            // A request sent before Connect or after Dispose is dropped without any error.
            if (m_oClient != null && m_oClient.IsConnected)
            {
                // The client sends strings, so the bytes are carried through the ANSI code page to
                // keep binary content byte-for-byte.
                string packet = System.Text.Encoding.GetEncoding(UdpBase.ANSI_CODEPAGE).GetString(buffer);
                m_oClient.Send(packet, -1);
            }
        }
    }

    /// <summary>
    /// For legacy discovery
    /// </summary>
    public class Discovery_U330 : Discovery
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public Discovery_U330() : base(DiscoveryCtrl.LISTEN_PORT_U330, DiscoveryCtrl.MULTICAST_ADDRESS_U330, DiscoveryCtrl.SEND_PORT_U330)
        {

        }
    }

    /// <summary>
    /// For multicast communication
    /// </summary>
    public class Discovery_Multicast : Discovery
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public Discovery_Multicast() : base(DiscoveryCtrl.LISTEN_PORT, DiscoveryCtrl.MULTICAST_ADDRESS, DiscoveryCtrl.SEND_PORT)
        {

        }

        /// <summary>
        /// Gets the multicast udp server and multicast udp client
        /// </summary>
        protected override void Initialize()
        {
            // Passing true for both server and client selects multicast sockets. The base
            // Initialize is not called, so the same handlers must be wired here too.
            m_oServer = new UdpServer(true);
            m_oServer.ReceiverHandler += OnResponseReceived;
            m_oServer.ErrorHandler += OnErrorOccurred;
            m_oClient = new UdpCtrl(true, true);
            m_oClient.ErrorHandler += OnErrorOccurred;
        }

        /// <summary>
        /// Just for logging
        /// </summary>
        /// <param name="sender">Sender object</param>
        /// <param name="message">Received packet</param>
        protected override void OnResponseReceived(object sender, string message)
        {
            // Replies received on the multicast socket are only logged and never parsed, so this
            // instance never raises DiscoveryChanged.
            ConnLib.Log.PrintLog.Log("[Multicast] {0}", message);
        }
    }
}
