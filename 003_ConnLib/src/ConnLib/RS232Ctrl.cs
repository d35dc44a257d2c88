using System;
using System.IO.Ports;
using System.Threading;
using ConnLib.Log;

namespace ConnLib
{
	/// <summary>
	/// RS232 controller base
	/// </summary>
	public partial class RS232CtrlBase : Controller
	{
        #region Protected Override
        /// <summary>
        /// connect the serial port by parameter.
        /// So the name is COM1 or COM5 or so on, and the rate is 9600 or 57600 or so on.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="rate"></param>
        public override void Connect(string name, int rate)
        {
            if (string.IsNullOrEmpty(name))
            {
                return;
            }
            
            try
            {
                // at first, disconnect the old device if it exists.
                Disconnect();

                // Create a new SerialPort
                serialPort = CreateInstance();

                // The default serial port of controller is "COM1".
                serialPort.PortName = name;

                // The default baud rate of controller is "9600".
                serialPort.BaudRate = rate;

                // register a handler to process error event
                serialPort.ErrorReceived += ErrorReceivedHandler;

                // register a handler to process data received event
                serialPort.DataReceived += DataReceivedHandler;

                // open the serial port, through SerialPortEx's own Open when it is one
                if (serialPort is SerialPortEx)
                {
                    ((SerialPortEx)serialPort).Open();
                }
                else
                {
                    serialPort.Open();
                }

                if (serialPort.IsOpen)
                {
                    // Initialize the properties and state to run
                    Initialize();

                    // display welcome message to client
                    ShowMessage("\r\nWelcome to RS232.\r\n");

                    // notify to the handler about creating connection
                    ChangeConnection(true);
                }
                else
                {
                    // Release all memories about the serial port
                    Disconnect();
                }
            }
            catch (Exception ex)
            {
                // something wrong occurs.
                PrintLog.Log("[CommandDeliver] Exception = {0}", ex.Message);
                ShowError(ex.Message);

                // release all resoureces about the serial port.
                Disconnect();
            }
        }


        private void ErrorReceivedHandler(object sender, SerialErrorReceivedEventArgs e)
        {
            PrintLog.Log("[CommandDeliver] Error = {0}", e.EventType);
            ShowError(e.EventType.ToString());
        }

        /// <summary>
        /// Release relevant resources.
        /// </summary>
        public override void Disconnect()
        {
            // Release relevant resources
            Release();

            if (serialPort != null)
            {
                try
                {
                    // close the serial port, through SerialPortEx's own Close when it is one
                    if (serialPort is SerialPortEx)
                    {
                        ((SerialPortEx)serialPort).Close();
                    }
                    else
                    {
                        serialPort.Close();
                    }
                }
                catch (Exception e)
                {
                    PrintLog.Log("[CommandDeliver] Exception = {0}", e.Message);
                    ShowError(e.Message);
                }
                finally
                {
                    // Remove the handler of data received
                    serialPort.DataReceived -= DataReceivedHandler;

                    // Remove the handler of error received
                    serialPort.ErrorReceived -= ErrorReceivedHandler;

                    // dispose all unmanaged resources
                    serialPort.Dispose();

                    // destory the serial port instance
                    serialPort = null;

                    // recycle the back garbage
                    GC.Collect();

                    // notify to the handler about breaking the connection
                    ChangeConnection(false);
                }
            }
        }

        /// <summary>
        /// Send command to controller directly when the data received event is raised.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void DataReceivedHandler(object sender, SerialDataReceivedEventArgs e)
        {
            SerialPort port = sender as SerialPort;
            if (port == null || port.IsOpen == false)
            {
                return;
            }

            try
            {
                // Get all data from buffer of serial port
                m_strReceivedMessage = m_strReceivedMessage + port.ReadExisting();

                // show data
                ShowMessage();

                // indicate to send next command message
                m_eventCanSendData.Set();
            }
            catch (Exception ex)
            {
                PrintLog.Log("[CommandDeliver] Exception = {0}", ex.Message);
                ShowError(ex.Message);
            }
        }

        /// <summary>
        /// send command to device
        /// </summary>
        protected override void Send()
        {
            try
            {
                // The context must be the outer loop because the conditional statement is suspended when 
                // abnormal error occurs.
                while (m_isSending)
                {
                    // check all commands whether empty that it should wait for new command right now.
                    while (m_isSending && !HasCommand)
                    {
                        // it's empty, just to wait for an event to insert new command
                        Thread.Sleep(1);
                    }

                    // wait a command ACK within timeout
                    if (!m_eventCanSendData.WaitOne(WaitTimeout) && m_isEnableRetry)
                    {
                        // timeout
                        PrintLog.Log("[CommandDeliver] Wait receive timeout.");

                        // force sending next command
                        Retry();
                    }

                    // confirm that the comand message has any can-be-sent mesage
                    if (m_isSending)
                    {
                        // get the queue head, the first element, out to send.
                        string strCommand = PopCommand();

                        // Check whether the command is empty, and then send it.
                        if (!string.IsNullOrEmpty(strCommand))
                        {
                            // reset the flag to indicate to wait the comand ACK from controller.
                            m_eventCanSendData.Reset();

                            // remember and back up for retransmitting
                            m_strBackupCommand = strCommand;

                            // send the command to controller
                            serialPort.Write(strCommand + Environment.NewLine);
                        }

                        // minor delay between command messages
                        Thread.Sleep(10);
                    }
                }
            }
            catch (Exception ex)
            {
                PrintLog.Log("[CommandDeliver] Exception = {0}", ex.Message);
                ShowError(ex.Message);
            }
        }
        #endregion
    }
    
    /// <summary>
    /// RS232 controller
    /// </summary>
    public class RS232Ctrl : RS232CtrlBase
    {
        protected override SerialPort CreateInstance()
        {
            return new SerialPortEx();
        }
    }
}
