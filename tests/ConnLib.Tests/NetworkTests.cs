/*
 * Runs the ConnLib network links against real loopback endpoints: a telnet client against a plain
 * TcpListener, the telnet and socket servers against clients, a UDP client and server pair, and
 * connects that must fail. Each test turns handler callbacks into BlockingCollection entries and
 * reads them back with Take, so the assertions wait on events raised from the links' own threads
 * instead of polling. Ports come from binding to port 0 and reading back the assigned endpoint.
 * Servers report their address as LocalIP text, which ParseEndPoint turns back into an endpoint.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace ConnLib.Tests
{
    public class NetworkTests
    {
        /// <summary>
        /// Waits up to timeout milliseconds for the next item and returns default(T) when none
        /// comes, which is null for strings and false for bools.
        /// </summary>
        internal static T Take<T>(BlockingCollection<T> queue, int timeout = 10000)
        {
            T item;
            return queue.TryTake(out item, timeout) ? item : default(T);
        }

        private static IPEndPoint ParseEndPoint(string text)
        {
            int colon = text.LastIndexOf(':');
            return new IPEndPoint(IPAddress.Parse(text.Substring(0, colon)), int.Parse(text.Substring(colon + 1)));
        }

        [Fact]
        public void TelnetClientTalksToAServer()
        {
            // Port 0 lets the system pick a free port, which is read back from LocalEndpoint once
            // Start has run.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;

            TelnetCtrl ctrl = new TelnetCtrl();
            var events = new BlockingCollection<string>();
            // State changes and received messages share one queue, so their order is checked as
            // well as their content.
            ctrl.ConnectionHandler += (s, c) => events.Add("state " + c);
            ctrl.ReceiverHandler += (s, m) => events.Add(m);
            ctrl.Connect("127.0.0.1", port);
            // The state event has to arrive before any message.
            Assert.Equal("state True", Take(events));

            // The controller's connection already waits in the listen backlog, so this accept
            // takes it without blocking for long.
            using (TcpClient far = listener.AcceptTcpClient())
            using (StreamReader reader = new StreamReader(far.GetStream()))
            using (StreamWriter writer = new StreamWriter(far.GetStream()) { AutoFlush = true })
            {
                // With a receive timeout, ReadLine throws instead of hanging when the controller
                // never sends.
                far.ReceiveTimeout = 10000;
                ctrl.Send("VerVS");
                // The command arrives with a line ending, which ReadLine strips.
                Assert.Equal("VerVS", reader.ReadLine());
                writer.Write("Valens local Ver 2.1\r\n");
                // The reply reaches ReceiverHandler with its CR LF kept.
                Assert.Equal("Valens local Ver 2.1\r\n", Take(events));

                // An unanswered command on a live but silent link keeps the link up.
                ctrl.WaitTimeout = 300;
                ctrl.Send("Model");
                Assert.Equal("Model", reader.ReadLine());
                // Model gets no reply, so this line is read only once the 300 ms wait for that
                // reply has run out.
                ctrl.Send("VerMCU");
                Assert.Equal("VerMCU", reader.ReadLine());
                Assert.True(ctrl.IsConnected);

                ctrl.Disconnect();
                // Disconnect raises a second state event, this time false.
                Assert.Equal("state False", Take(events));
            }
            listener.Stop();
        }

        [Fact]
        public void TelnetServerCountsClientsAndRelaysMessages()
        {
            TelnetServer server = new TelnetServer();
            var states = new BlockingCollection<string>();
            var messages = new BlockingCollection<string>();
            var errors = new BlockingCollection<string>();
            TelnetCtrl child = null;
            // The handler is raised both by the server itself and by the connection for each
            // client; the last sender that is a TelnetCtrl is kept as the child.
            server.ServerConnectionHandler += (s, c) =>
            {
                child = s as TelnetCtrl ?? child;
                states.Add((s == server ? "server " : "client ") + c);
            };
            server.ServerReceiverHandler += (s, m) => messages.Add(m);
            server.ServerErrorHandler += (s, m) => errors.Add(m);

            // Port 0 again lets the system choose, and LocalIP reports the chosen address.
            server.StartListening(0);
            Assert.True(server.IsListening);
            Assert.Equal("server True", Take(states));

            using (TcpClient client = new TcpClient() { ReceiveTimeout = 10000 })
            {
                IPEndPoint endPoint = ParseEndPoint(server.LocalIP);
                client.Connect(endPoint.Address, endPoint.Port);
                StreamReader reader = new StreamReader(client.GetStream());
                StreamWriter writer = new StreamWriter(client.GetStream()) { AutoFlush = true };

                // This status line is written before the test waits for the child's state event
                // and the client count.
                writer.Write("State: connect\r\n");
                Assert.Equal("client True", Take(states));
                Assert.Equal(1, server.ClientCounts);
                // The server sends only to a child whose own connection has come up.
                Assert.True(SpinWait.SpinUntil(() => child.IsConnected, 5000));

                writer.Write("hello\r\n");
                Assert.Equal("hello\r\n", Take(messages));

                server.Send("Model");
                Assert.Equal("Model", reader.ReadLine());

                // A line starting with "Error: " goes to ServerErrorHandler with that prefix
                // removed and the line ending kept, so "Error: cable lost\r\n" becomes "cable
                // lost\r\n".
                writer.Write("Error: cable lost\r\n");
                Assert.Equal("cable lost\r\n", Take(errors));
            }

            server.StopListening();
            Assert.False(server.IsListening);
            // Stopping the server raises its own state event with false.
            Assert.Equal("server False", Take(states));
        }

        [Fact]
        public void SocketClientAndServerExchangeMessages()
        {
            SocketServer server = new SocketServer();
            var serverMessages = new BlockingCollection<string>();
            var clientStates = new BlockingCollection<bool>();
            server.ServerReceiverHandler += (s, m) => serverMessages.Add(m);
            // Events whose sender is the server itself are skipped, so only the per-client
            // connection states reach this queue.
            server.ServerConnectionHandler += (s, c) => { if (s != server) clientStates.Add(c); };
            server.StartListening(0);
            IPEndPoint endPoint = ParseEndPoint(server.LocalIP);

            SocketClient client = new SocketClient();
            var clientMessages = new BlockingCollection<string>();
            client.ReceiverHandler += (s, m) => clientMessages.Add(m);
            client.Connect(endPoint.Address.ToString(), endPoint.Port);

            Assert.True(Take(clientStates));
            Assert.Equal(1, server.ClientCounts);

            client.Send("hdbtperf start");
            // The message arrives with a "\n" appended, so "hdbtperf start" becomes "hdbtperf
            // start\n"; the server's reply below gets the same treatment.
            Assert.Equal("hdbtperf start\n", Take(serverMessages));
            server.Send("TX:ok");
            Assert.Equal("TX:ok\n", Take(clientMessages));

            client.Disconnect();
            // The server may take a while to notice the closed client, so this waits up to 15
            // seconds for the false state.
            Assert.False(Take(clientStates, 15000));
            Assert.Equal(0, server.ClientCounts);
            server.StopListening();
        }

        [Fact]
        public void UdpCommandReachesServerWithSenderEndPoint()
        {
            int port;
            // Binding a throwaway UdpClient to port 0 and then disposing it yields a port that was
            // free a moment ago, which the server then takes.
            using (UdpClient probe = new UdpClient(0))
            {
                port = ((IPEndPoint)probe.Client.LocalEndPoint).Port;
            }

            UdpServer server = new UdpServer();
            var received = new BlockingCollection<(object, string)>();
            server.ReceiverHandler += (s, m) => received.Add((s, m));
            server.Connect(port);
            Assert.True(server.IsConnected);

            UdpCtrl ctrl = new UdpCtrl();
            var errors = new BlockingCollection<string>();
            ctrl.ErrorHandler += (s, m) => errors.Add(m);
            ctrl.Connect("127.0.0.1", port);
            // A command too long for one datagram fails alone; the next one still goes out.
            ctrl.Send(new string('x', 70000));
            ctrl.Send("discover");
            // 70000 characters exceed the largest payload a single UDP datagram can carry, so that
            // send reports an error.
            Assert.NotNull(Take(errors));

            // The sender passed to ReceiverHandler is the remote endpoint the datagram came from.
            var (sender, message) = Take(received);
            Assert.Equal("discover\n", message);
            IPEndPoint from = Assert.IsType<IPEndPoint>(sender);
            // The datagram must come from one of this machine's own addresses, and from a port
            // other than the server's.
            Assert.Contains(UdpBase.GetLocalEndPoints(), local => local.Address.Equals(from.Address));
            Assert.NotEqual(port, from.Port);

            ctrl.Disconnect();
            server.Disconnect();
        }

        [Fact]
        public void FailedConnectRaisesErrorAndStaysDisconnected()
        {
            int port;
            // The listener is started only to obtain a free port and stopped at once, so nothing
            // listens there afterwards.
            TcpListener closed = new TcpListener(IPAddress.Loopback, 0);
            closed.Start();
            port = ((IPEndPoint)closed.LocalEndpoint).Port;
            closed.Stop();

            foreach (Controller ctrl in new Controller[] { new TelnetCtrl(), new UdpCtrl() })
            {
                var errors = new BlockingCollection<string>();
                ctrl.ErrorHandler += (s, m) => errors.Add(m);

                // Nothing listens on the telnet port; the UDP address is malformed.
                ctrl.Connect(ctrl is TelnetCtrl ? "127.0.0.1" : "127.0.0.300", port);

                // Each controller must raise an error within one second and stay disconnected.
                Assert.NotNull(Take(errors, 1000));
                Assert.False(ctrl.IsConnected);
            }
        }
    }
}
