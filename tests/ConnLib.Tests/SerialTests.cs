/*
 * Runs RS232Ctrl over a pseudo-terminal pair made by socat, so serial behaviour is tested without
 * hardware. PtyPair starts socat with two linked pty paths in a fresh temp directory, opens the
 * far end for reading and for writing, and a background thread splits incoming bytes into lines on
 * a blocking queue. The tests send commands through the controller, read them at the far end, and
 * write replies back. They check the one-command-at-a-time send gate, retry after a timeout,
 * priority sends and a failed open.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Xunit;

namespace ConnLib.Tests
{
    /// <summary>
    /// A socat pseudo-terminal pair: the controller opens PortName, the test reads and answers on
    /// the far end.
    /// </summary>
    public sealed class PtyPair : IDisposable
    {
        private readonly Process m_procSocat;
        private readonly string m_strDir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        private readonly FileStream m_fsRead;
        private readonly FileStream m_fsWrite;
        /// <summary>
        /// Complete lines received at the far end; the reader thread adds them and ReadLine takes
        /// them.
        /// </summary>
        private readonly BlockingCollection<string> m_lines = new BlockingCollection<string>();

        public string PortName { get { return Path.Combine(m_strDir, "A"); } }

        public PtyPair()
        {
            Directory.CreateDirectory(m_strDir);
            string strFar = Path.Combine(m_strDir, "B");
            // raw with echo=0 passes bytes through unchanged and echoes nothing back to the
            // writer.
            m_procSocat = Process.Start(new ProcessStartInfo("socat",
                string.Format("pty,raw,echo=0,link={0} pty,raw,echo=0,link={1}", PortName, strFar)));
            // socat creates the links on its own schedule, so this waits up to 200 × 25 ms = 5 s
            // for both to exist before opening the far end.
            for (int i = 0; i < 200 && !(File.Exists(PortName) && File.Exists(strFar)); i++)
            {
                Thread.Sleep(25);
            }
            // A buffer size of 1 turns off FileStream buffering, so each byte is read and written
            // as it comes.
            m_fsRead = new FileStream(strFar, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1);
            m_fsWrite = new FileStream(strFar, FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 1);
            new Thread(() =>
            {
                try
                {
                    StringBuilder sb = new StringBuilder();
                    int b;
                    // ReadByte returns -1 at end of stream, which ends the loop; each '\n' closes
                    // a line.
                    while ((b = m_fsRead.ReadByte()) >= 0)
                    {
                        if (b != '\n')
                        {
                            sb.Append((char)b);
                            continue;
                        }
                        // The trailing CR is dropped, so "VerMCU\r\n" is stored as "VerMCU".
                        m_lines.Add(sb.ToString().TrimEnd('\r'));
                        sb.Clear();
                    }
                }
                catch (IOException)
                {
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// The next line the far end received, without its ending, or null after the timeout.
        /// </summary>
        public string ReadLine(int timeout = 5000)
        {
            string line;
            return m_lines.TryTake(out line, timeout) ? line : null;
        }

        public void Write(string text)
        {
            byte[] data = Encoding.ASCII.GetBytes(text);
            // The flush pushes the text out at once, so a partial reply reaches the controller on
            // its own.
            m_fsWrite.Write(data, 0, data.Length);
            m_fsWrite.Flush();
        }

        public void Dispose()
        {
            // socat is stopped before its link directory is deleted.
            m_procSocat.Kill();
            m_procSocat.WaitForExit();
            Directory.Delete(m_strDir, true);
        }
    }

    public class SerialTests
    {
        [Fact]
        public void ConnectSendReceiveDisconnect()
        {
            using (PtyPair pty = new PtyPair())
            {
                RS232Ctrl ctrl = new RS232Ctrl();
                var events = new BlockingCollection<string>();
                ctrl.ConnectionHandler += (s, c) => events.Add("state " + c);
                ctrl.ReceiverHandler += (s, m) => events.Add(m);

                ctrl.Connect(pty.PortName, 115200);
                Assert.True(ctrl.IsConnected);
                // The welcome text comes before the connection state event.
                Assert.Equal("\r\nWelcome to RS232.\r\n", NetworkTests.Take(events));
                Assert.Equal("state True", NetworkTests.Take(events));

                // Two commands are queued, but only the first goes out until a reply arrives.
                ctrl.Send("VerMCU");
                ctrl.Send("Model");
                Assert.Equal("VerMCU", pty.ReadLine());

                // The second command waits for the reply to the first.
                Assert.Null(pty.ReadLine(500));
                pty.Write("VerMCU:V1.");
                // A reply without a line ending is not delivered, even after 300 ms.
                Assert.Null(NetworkTests.Take(events, 300));
                pty.Write("02\r\n");
                // Completing the line delivers the whole reply in one piece, and that releases the
                // queued Model.
                Assert.Equal("VerMCU:V1.02\r\n", NetworkTests.Take(events));
                Assert.Equal("Model", pty.ReadLine());
                // A reply ending in Controller.EOT instead of CR LF also counts as complete and is
                // delivered with the EOT kept.
                pty.Write("Model:HDBT-100 TX" + Controller.EOT);
                Assert.Equal("Model:HDBT-100 TX" + Controller.EOT, NetworkTests.Take(events));

                ctrl.Disconnect();
                Assert.Equal("state False", NetworkTests.Take(events));
                Assert.False(ctrl.IsConnected);
            }
        }

        [Fact]
        public void MissingPortRaisesErrorAndStaysDisconnected()
        {
            RS232Ctrl ctrl = new RS232Ctrl();
            var errors = new BlockingCollection<string>();
            ctrl.ErrorHandler += (s, m) => errors.Add(m);

            // No device exists at this path, so the open fails.
            ctrl.Connect(Path.Combine(Path.GetTempPath(), "no-such-port"), 115200);

            Assert.NotNull(NetworkTests.Take(errors, 1000));
            Assert.False(ctrl.IsConnected);
        }

        [Theory]
        [InlineData(true, "VerVS")]
        [InlineData(false, "Model")]
        public void UnansweredCommandIsSentAgainOnlyWhenRetryIsOn(bool retry, string next)
        {
            using (PtyPair pty = new PtyPair())
            {
                RS232Ctrl ctrl = new RS232Ctrl();
                ctrl.EnableRetry = retry;
                // VerVS is never answered, so after 300 ms either it is sent again (retry on) or
                // it is dropped and Model goes next (retry off).
                ctrl.WaitTimeout = 300;
                ctrl.Connect(pty.PortName, 115200);

                ctrl.Send("VerVS");
                ctrl.Send("Model");
                Assert.Equal("VerVS", pty.ReadLine());
                Assert.Equal(next, pty.ReadLine());

                ctrl.Disconnect();
            }
        }

        [Fact]
        public void PriorityZeroGoesAheadOfQueuedCommands()
        {
            using (PtyPair pty = new PtyPair())
            {
                RS232Ctrl ctrl = new RS232Ctrl();
                // With a 10 s wait, the order depends only on the replies the test writes and not
                // on timeouts.
                ctrl.WaitTimeout = 10000;
                ctrl.Connect(pty.PortName, 115200);

                ctrl.Send("first");
                Assert.Equal("first", pty.ReadLine());
                ctrl.Send("queued");
                // Priority 0 puts this command ahead of "queued", which is already waiting.
                ctrl.Send("urgent", 0);
                // This reply to "first" opens the gate, and the urgent command is the next to go
                // out.
                pty.Write("OK\r\n");
                Assert.Equal("urgent", pty.ReadLine());
                pty.Write("OK\r\n");
                Assert.Equal("queued", pty.ReadLine());

                ctrl.Disconnect();
            }
        }
    }
}
