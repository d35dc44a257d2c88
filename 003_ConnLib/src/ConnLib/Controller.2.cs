using System;
using System.Collections.Generic;
using System.Threading;

namespace ConnLib
{
    public delegate void MessageHandler(object sender, string strMessage);
    public delegate void StateHandler(object sender, bool bState);

    /// <summary>
    /// Base for every link type. Commands queue in m_listCommand under m_objLock, and one send
    /// thread takes them in order. m_eventCanSendData gates each send until a reply arrives or
    /// WaitTimeout runs out.
    /// </summary>
    public abstract class Controller
    {
        protected List<string> m_listCommand = new List<string>();
        protected Thread m_threadSend;
        protected object m_objLock = new object();
        protected bool m_isSending;
        protected AutoResetEvent m_eventCanSendData = new AutoResetEvent(false);

        /// <summary>
        /// A single ASCII 0x04 character. It is one of the three endings that mark a received
        /// message as complete.
        /// </summary>
        public static readonly string EOT = System.Text.Encoding.ASCII.GetString(new byte[] { 0x04 });

        protected Thread m_threadReceive;
        protected bool m_isReceiving;
        protected string m_strReceivedMessage = string.Empty;

        protected bool m_isEnableRetry;
        protected string m_strBackupCommand = string.Empty;

        /// <summary>
        /// Milliseconds the send loop waits for a reply before it treats the last command as
        /// unanswered.
        /// </summary>
        protected int m_nWaitTimeout = 3000;

        protected bool m_isConnected;


        public bool EnableRetry
        {
            get { return m_isEnableRetry; }
            set { m_isEnableRetry = value; }
        }

        public int WaitTimeout
        {
            get { return m_nWaitTimeout; }
            set { m_nWaitTimeout = value; }
        }

        public bool IsConnected
        {
            get { return m_isConnected; }
        }

        public abstract void Connect(string strParam, int nParam);
        public abstract void Disconnect();

        public event StateHandler ConnectionHandler;
        /// <summary>
        /// Sets the state before raising the event, so handlers that read IsConnected see the new
        /// value.
        /// </summary>
        protected void ChangeConnection(bool isConnected)
        {
            m_isConnected = isConnected;

            if (ConnectionHandler != null)
            {
                ConnectionHandler(this, isConnected);
            }
        }

        protected abstract void Receive();

        public event MessageHandler ReceiverHandler;
        /// <summary>
        /// Text is built up across reads and raised only once it ends in CR, LF or EOT. A partial
        /// line stays buffered until a later read completes it.
        /// </summary>
        protected void ShowMessage()
        {
            if (m_strReceivedMessage.EndsWith("\r") ||
                m_strReceivedMessage.EndsWith("\n") ||
                m_strReceivedMessage.EndsWith(EOT))
            {
                Log.PrintLog.Log("Receive: {0}", m_strReceivedMessage);
                ShowMessage(m_strReceivedMessage);
                m_strReceivedMessage = string.Empty;
            }
        }
        protected void ShowMessage(string strMessage)
        {
            ShowMessage(this, strMessage);
        }

        protected void ShowMessage(object sender, string strMessage)
        {
            if (ReceiverHandler != null)
            {
                ReceiverHandler(sender, strMessage);
            }
        }

        protected abstract void Send();
        public event MessageHandler ErrorHandler;
        protected void ShowError(string strError)
        {
            if(ErrorHandler != null)
            {
                ErrorHandler(this, strError);
            }
        }


        /// <summary>
        /// The finalizer calls the subclass Disconnect, so threads are stopped and the port or
        /// socket is closed when the object is collected.
        /// </summary>
        ~Controller()
        {
            Disconnect();
        }

        /// <summary>
        /// Clearing m_isSending and then setting the event wakes a send thread blocked in WaitOne,
        /// so Join can return. Each Join gives up after 5000 ms, and the thread reference is still
        /// dropped.
        /// </summary>
        protected virtual void Release()
        {
            if (m_threadSend != null)
            {
                m_isSending = false;
                m_eventCanSendData.Set();
                m_threadSend.Join(5000);
                m_threadSend = null;
            }

            ClearCommand();

            if (m_threadReceive != null)
            {
                m_isReceiving = false;
                m_threadReceive.Join(5000);
                m_threadReceive = null;
            }
        }

        /// <summary>
        /// The receive thread starts first. The one-second pause gives it time to run before any
        /// command can go out.
        /// </summary>
        protected virtual void Initialize()
        {
            m_isReceiving = true;
            m_threadReceive = new Thread(Receive);
            m_threadReceive.Start();

            Thread.Sleep(1000);

            m_isSending = true;
            m_threadSend = new Thread(Send);
            m_threadSend.Start();
        }

        /// <summary>
        /// Puts the last sent command back at the head of the queue so it is sent next. When retry
        /// is off, the timed-out command is dropped.
        /// </summary>
        protected virtual void Retry()
        {
            if (!m_isEnableRetry)
                return;

            Log.PrintLog.Log("[CommandDeliver] Retry Command = {0}", m_strBackupCommand);

            lock (m_objLock)
            {
                m_listCommand.Insert(0, m_strBackupCommand);
                m_strBackupCommand = string.Empty;
            }
        }

        public virtual void SendDirect(string strCommand)
        {
            // must use override.
        }

        /// <summary>
        /// A negative priority appends the command. Zero or more is the queue position, where 0
        /// sends it next.
        /// </summary>
        public void Send(string strCommand, int priority = -1)
        {
            if (priority < 0)
            {
                PushCommand(strCommand);
            }
            else
            {
                InsertCommand(priority, strCommand);
            }
        }

        /// <summary>
        /// An index past the end appends instead of throwing.
        /// </summary>
        protected void InsertCommand(int index, string cmd)
        {
            lock (m_objLock)
            {
                if(index < m_listCommand.Count)
                {
                    m_listCommand.Insert(index, cmd);
                }
                else
                {
                    m_listCommand.Add(cmd);
                }
            }
        }

        protected void PushCommand(string cmd)
        {
            lock (m_objLock)
            {
                m_listCommand.Add(cmd);
            }
        }

        /// <summary>
        /// Returns an empty string when the queue is empty. Callers skip empty commands.
        /// </summary>
        protected string PopCommand()
        {
            string strCommand = string.Empty;

            lock (m_objLock)
            {
                if (0 < m_listCommand.Count)
                {
                    strCommand = m_listCommand[0];
                    m_listCommand.RemoveAt(0);

                    Log.PrintLog.Log("Send: {0}", strCommand);
                }
            }

            return strCommand;
        }

        protected void ClearCommand()
        {
            lock (m_objLock)
            {
                m_listCommand.Clear();
            }
        }

        /// <summary>
        /// Reads Count without taking the lock. It is only used as a polling hint.
        /// </summary>
        protected bool HasCommand
        {
            get { return (m_listCommand.Count != 0); }
        }
    }
}
