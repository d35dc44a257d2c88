/*
 * Serial controller base that only sends: Initialize starts the send thread before signalling that
 * data may be sent, and Receive throws NotSupportedException. CreateInstance is an overridable
 * SerialPort factory.
 */
using System;
using System.IO.Ports;
using System.Threading;

namespace ConnLib
{
    public partial class RS232CtrlBase : Controller
    {
        protected SerialPort serialPort;

        protected virtual SerialPort CreateInstance()
        {
            return new SerialPort();
        }

        protected override void Initialize()
        {
            m_isSending = true;
            m_threadSend = new Thread(Send);
            m_threadSend.Start();
            
            m_eventCanSendData.Set();
        }

        protected override void Receive()
        {
            throw new NotSupportedException();
        }
    }
}
