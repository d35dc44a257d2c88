using System;
using System.IO.Ports;
using System.Threading;

namespace ConnLib
{
    /// <summary>
    /// Serial link. Replies arrive through the port's DataReceived event, so this class runs no
    /// receive thread.
    /// </summary>
    public class RS232CtrlBase : Controller
    {
        protected SerialPort serialPort;

        protected virtual SerialPort CreateInstance()
        {
            return new SerialPort();
        }

        /// <summary>
        /// A null or empty port name is ignored. Any earlier connection is closed before a new port
        /// is opened.
        /// </summary>
        public override void Connect(string name, int rate)
        {
            if (string.IsNullOrEmpty(name))
            {
                return;
            }

            try
            {
                Disconnect();

                serialPort = CreateInstance();
                serialPort.PortName = name;
                serialPort.BaudRate = rate;
                serialPort.ErrorReceived += ErrorReceivedHandler;
                serialPort.DataReceived += DataReceivedHandler;
                serialPort.Open();

                // A port that opened cleanly starts the sender and prints a banner. Any other
                // outcome, including an exception, ends in Disconnect.
                if (serialPort.IsOpen)
                {
                    Initialize();

                    ShowMessage("\r\nWelcome to RS232.\r\n");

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

        private void ErrorReceivedHandler(object sender, SerialErrorReceivedEventArgs e)
        {
            Log.PrintLog.Log("[CommandDeliver] Error = {0}", e.EventType);
            ShowError(e.EventType.ToString());
        }

        /// <summary>
        /// Starts only the send thread. Setting the event lets the first command go out without
        /// waiting for a reply.
        /// </summary>
        protected override void Initialize()
        {
            m_isSending = true;
            m_threadSend = new Thread(Send);
            m_threadSend.Start();
            
            m_eventCanSendData.Set();
        }

        /// <summary>
        /// Stops the threads first, so the sender cannot write to a port that is being closed. The
        /// handlers are detached and ChangeConnection(false) is raised even when Close throws.
        /// </summary>
        public override void Disconnect()
        {
            Release();

            if (serialPort != null)
            {
                try
                {
                    serialPort.Close();
                }
                catch (Exception e)
                {
                    Log.PrintLog.Log("[CommandDeliver] Exception = {0}", e.Message);
                    ShowError(e.Message);
                }
                finally
                {
                    serialPort.DataReceived -= DataReceivedHandler;
                    serialPort.ErrorReceived -= ErrorReceivedHandler;
                    serialPort.Dispose();
                    serialPort = null;

                    GC.Collect();
                    ChangeConnection(false);
                }
            }
        }

        /// <summary>
        /// Not used here, because DataReceivedHandler takes the place of a receive thread.
        /// </summary>
        protected override void Receive()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Runs on a SerialPort worker thread. Each read, even an incomplete line, releases the
        /// next queued command.
        /// </summary>
        private void DataReceivedHandler(object sender, SerialDataReceivedEventArgs e)
        {
            SerialPort sp = (SerialPort)sender;
            if (sp == null || !sp.IsOpen)
            {
                return;
            }

            try
            {
                m_strReceivedMessage += sp.ReadExisting();

                ShowMessage(); 
                
                m_eventCanSendData.Set();
            }
            catch (Exception ex)
            {
                Log.PrintLog.Log("[CommandDeliver] Exception = {0}", ex.Message);
                ShowError(ex.Message);
            }
        }

        /// <summary>
        /// Sends one command at a time. If no reply arrives within WaitTimeout, Retry runs and the
        /// loop goes on.
        /// </summary>
        protected override void Send()
        {
            try
            {
                while (m_isSending)
                {
                    while(m_isSending && !HasCommand)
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
                        if (!string.IsNullOrEmpty(strCommand))
                        {
                            // Reset comes before the write, so a reply that arrives during the
                            // write still sets the event.
                            m_eventCanSendData.Reset();
                            m_strBackupCommand = strCommand;
                            serialPort.WriteLine(strCommand + Environment.NewLine);
                        }
                        // Leaves at least 100 ms between commands.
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
    }
}
