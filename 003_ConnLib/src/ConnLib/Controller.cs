using System;
using System.Collections.Generic;
using System.Threading;
using ConnLib.Log;

namespace ConnLib
{
	/// <summary>
	/// Common controller
	/// </summary>
	public abstract partial class Controller
	{
        #region Public

        /// <summary>
        /// Enable auto-retry
        /// </summary>
        public bool EnableRetry
        {
            get { return m_isEnableRetry; }
            set { m_isEnableRetry = value; }
        }

        /// <summary>
        /// Wait timeout.
        /// The unit is millisecond.
        /// </summary>
        public int WaitTimeout
        {
            get { return m_nWaitTimeout; }
            set { m_nWaitTimeout = value; }
        }

        /// <summary>
        /// Is it connected ?
        /// </summary>
        public bool IsConnected
        {
            get { return m_isConnected; }
        }

        #endregion

        #region Event
        #region StateHandler

        /// <summary>
        /// notify to the handler about connecting state
        /// </summary>
        public event StateHandler ConnectionHandler;

        /// <summary>
        /// change the connection state
        /// </summary>
        /// <param name="isConnected"></param>
        protected void ChangeConnection(bool isConnected)
        {
            // at first, change the connected flag
            m_isConnected = isConnected;

            if (ConnectionHandler != null)
            {
                // notify to the handler about connected state
                ConnectionHandler(this, isConnected);
            }
        }
        #endregion

        #region MessageHandler

        /// <summary>
        /// notify to the handler about receiving a message
        /// </summary>
        public event MessageHandler ReceiverHandler;

        /// <summary>
        /// show the received message
        /// </summary>
        protected void ShowMessage()
        {
            if (m_strReceivedMessage.EndsWith("\r") ||
                m_strReceivedMessage.EndsWith("\n") ||
                m_strReceivedMessage.EndsWith(EOT, StringComparison.Ordinal))
            {
                PrintLog.Log("Receive: {0}", m_strReceivedMessage);

                // Notify to the handler about the received command message
                ShowMessage(m_strReceivedMessage);

                // clear buffer
                m_strReceivedMessage = string.Empty;
            }
        }

        /// <summary>
        /// notify to the handler about receiving a message
        /// </summary>
        /// <param name="strMessage"></param>
        protected void ShowMessage(string strMessage)
        {
            ShowMessage(this, strMessage);
        }

        /// <summary>
        /// notify to the hander about receiving a message
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected void ShowMessage(object sender, string strMessage)
        {
            if (ReceiverHandler != null)
            {
                // notify to the handler about the received command message
                ReceiverHandler(sender, strMessage);
            }
        }

        #endregion

        #region ErrorMessageHandler

        /// <summary>
        /// notify to the handler about something wrong 
        /// </summary>
        public event MessageHandler ErrorHandler;

        /// <summary>
        /// show error message
        /// </summary>
        /// <param name="strError"></param>
        protected void ShowError(string strError)
        {
            if (ErrorHandler != null)
            {
                ErrorHandler(this, strError);
            }
        }

        #endregion

        #endregion

        #region Constructor/Destructor

        /// <summary>
        /// destructor
        /// </summary>
        ~Controller()
        {
            Disconnect();
        }

        #endregion

        #region Protected

        /// <summary>
        /// Release relevant resources.
        /// </summary>
        protected virtual void Release()
        {
            // cancel the sending thread
            if (m_threadSend != null)
            {
                m_isSending = false;
                m_eventCanSendData.Set();
                m_threadSend.Join(5000);
                m_threadSend = null;
            }

            // clean the commands queue
            ClearCommand();

            // cancel the receiving thread
            if (m_threadReceive != null)
            {
                m_isReceiving = false;
                m_threadReceive.Join(5000);
                m_threadReceive = null;
            }
        }

        /// <summary>
        /// Initialize the instance
        /// </summary>
        protected virtual void Initialize()
        {
            // create a thread to receive message from host
            m_isReceiving = true;
            m_threadReceive = new Thread(Receive);
            m_threadReceive.Start();
            // wait a moment for initialize done.
            Thread.Sleep(1000);

            // create a thread to send command to host
            m_isSending = true;
            m_threadSend = new Thread(Send);
            m_threadSend.Start();
        }

        #endregion

        #region Command Queue
        /// <summary>
        /// send command with priority
        /// </summary>
        /// <param name="index"></param>
        /// <param name="strCommand"></param>
        public void Send(string strCommand, int priority = -1)
        {
            // assign the default priority
            if (priority < 0)
            {
                PushCommand(strCommand);
                return;
            }

            InsertCommand(priority, strCommand);
        }

        /// <summary>
        /// Insert command message to the queue
        /// </summary>
        /// <param name="index"></param>
        /// <param name="cmd"></param>
        protected void InsertCommand(int index, string cmd)
        {
            // let another thread to wait
            lock (m_objLock)
            {
                // check index whether available
                if (index < m_listCommand.Count)
                {
                    m_listCommand.Insert(index, cmd);
                }
                else
                {
                    m_listCommand.Add(cmd);
                }
            }
        }

        /// <summary>
        /// Pump back a command into queue
        /// </summary>
        /// <param name="cmd"></param>
        protected void PushCommand(string cmd)
        {
            // The list object is not thread-safe.
            // let another thread to wait
            lock (m_objLock)
            {
                m_listCommand.Add(cmd);
            }
        }

        /// <summary>
        /// Pop a command out of queue
        /// </summary>
        /// <returns></returns>
        protected string PopCommand()
        {
            string cmd = string.Empty;

            // let another thread to wait
            lock (m_objLock)
            {
                // The list object is not thread-safe.
                if (m_listCommand.Count > 0)
                {
                    // the first in line is the first out.
                    cmd = m_listCommand[0];

                    // remove the line
                    m_listCommand.RemoveAt(0);

                    // record the command
                    PrintLog.Log("Send: {0}", cmd);
                }
            }

            return cmd;
        }

        /// <summary>
        /// Release all commands from queue
        /// </summary>
        protected void ClearCommand()
        {
            // let another thread to wait
            lock (m_objLock)
            {
                // The list object is not thread-safe.
                m_listCommand.Clear();
            }
        }

        /// <summary>
        /// Waiting for processing command
        /// </summary>
        protected bool HasCommand
        {
            get { return (m_listCommand.Count != 0); }
        }

        #endregion

        #region Abstract
        /// <summary>
        /// Connect the given device
        /// </summary>
        /// <param name="strParam"></param>
        /// <param name="nParam"></param>
        public abstract void Connect(string strParam, int nParam);

        /// <summary>
        /// Disconnect the given device
        /// </summary>
        public abstract void Disconnect();

        /// <summary>
        /// receive message from device
        /// </summary>
        protected abstract void Receive();

        /// <summary>
        /// send command to device
        /// </summary>
        protected abstract void Send();
        #endregion

        #region Caching
        /// <summary>
        /// The thread object is used to send command to device.
        /// </summary>
        protected Thread m_threadSend;

        /// <summary>
        /// Indicate whether send command to device.
        /// </summary>
        protected bool m_isSending;

        /// <summary>
        /// The thread object is used to receive message from device.
        /// </summary>
        protected Thread m_threadReceive;

        /// <summary>
        /// Indicate whether receive message from device.
        /// </summary>
        protected bool m_isReceiving;

        /// <summary>
        /// command message queue
        /// </summary>
        protected List<string> m_listCommand = new List<string>();

        /// <summary>
        /// thread lock object for the command message queue
        /// </summary>
        protected object m_objLock = new object();

        /// <summary>
        /// Indicate whether the data can be sent.
        /// </summary>
        protected ManualResetEvent m_eventCanSendData = new ManualResetEvent(false);

        /// <summary>
        /// the message received from device.
        /// </summary>
        protected string m_strReceivedMessage = string.Empty;

        /// <summary>
        /// backup send command
        /// </summary>
        protected string m_strBackupCommand = string.Empty;

        /// <summary>
        /// The flag to enable auto-retry.
        /// </summary>
        protected bool m_isEnableRetry = false;

        /// <summary>
        /// The timeout value to determine receiving command ACK timeout.
        /// The unit of timeout is millisecond.
        /// the default value is 3000 ms (3 second).
        /// </summary>
        protected int m_nWaitTimeout = 3000;

        /// <summary>
        /// Indicate whether it is connected.
        /// </summary>
        protected bool m_isConnected;

        /// <summary>
        /// The EOT mark for RS232
        /// </summary>
        public static readonly string EOT = System.Text.ASCIIEncoding.ASCII.GetString(new byte[] { 0x04 });
        #endregion
	}
}
