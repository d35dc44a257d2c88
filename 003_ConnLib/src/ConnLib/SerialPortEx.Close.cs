using System;
using System.IO.Ports;
using Microsoft.Win32.SafeHandles;
using System.Reflection;

namespace ConnLib
{
    /// <summary>
    /// Keeps the underlying stream's native handle, taken by reflection, so Close can release it
    /// even if the stream's own close fails.
    /// </summary>
    public partial class SerialPortEx : SerialPort
    {
        public new void Dispose()
        {
            // Call the other Dispose() method and indicate that the
            // call comes from the class and not the garbage collector.
            // This is the Standard Dispose Pattern.
            Dispose(true);

            // Use SupressFinalize in case a subclass
            // of this type implements a finalizer.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// These methods hide the base ones with new, so they only run when called through a
        /// SerialPortEx reference. A SerialPort-typed variable calls the base versions.
        /// </summary>
        public new void Close()
        {
            base.Close();

            if (safeHandle != null && !safeHandle.IsClosed)
            {
                safeHandle.Close();
                safeHandle.Dispose();
                safeHandle = null;
            }

            Dispose();
        }
    }
}
