using System;
using System.IO.Ports;
using System.Reflection;
using System.Runtime.InteropServices;

namespace ConnLib
{
    /// <summary>
    /// SerialPortEx
    /// </summary>
    public partial class SerialPortEx : SerialPort
    {
        private SafeHandle safeHandle;

        /// <summary>
        /// Open the serial port and handle the objects.
        /// </summary>
        new public void Open()
        {
            base.Open();
            if (this.IsOpen)
            {
                FieldInfo fi = this.BaseStream.GetType().GetField("_handle", BindingFlags.NonPublic | BindingFlags.Instance);
                // the instance is the same in this stream
                this.safeHandle = (SafeHandle)fi.GetValue(this.BaseStream);
                GC.SuppressFinalize(this.BaseStream);
            }
        }
    }
}
