/*
 * Registers a window handle to receive device notifications for one device interface class through
 * user32, and later unregisters it. Either GUID below, or any other interface GUID, can be passed.
 * The handle returned on registration has to be kept and handed to
 * UnregisterUsbDeviceNotification.
 */
using System;
using System.Runtime.InteropServices;

namespace Utility
{
    public class DeviceNotification
    {
        // USB Devices
        public static readonly Guid GUID_DEVINTERFACE_USB_DEVICE = new Guid("A5DCBF10-6530-11D2-901F-00C04FB951ED");
        // Com Port
        public static readonly Guid GUID_DEVINTERFACE_COMPORT = new Guid("86E0D1E0-8089-11D0-9CE4-08003E301F73");

        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern IntPtr RegisterDeviceNotification(IntPtr recipient, IntPtr notificationFilter, Int32 flags);
        [DllImport("user32.dll")]
        static extern Boolean UnregisterDeviceNotification(IntPtr handle);

        public static IntPtr RegisterUsbDeviceNotification(IntPtr windowHandle, Guid guidDevInterface)
        {
            Win32Constants.DEV_BROADCAST_DEVICEINTERFACE devBroadcastDeviceInterface = new Win32Constants.DEV_BROADCAST_DEVICEINTERFACE();
            // Size has to be the marshaled size of the structure, because the API reads the
            // structure's length from this header field.
            devBroadcastDeviceInterface.Size = (uint)Marshal.SizeOf(typeof(Win32Constants.DEV_BROADCAST_DEVICEINTERFACE));
            devBroadcastDeviceInterface.DeviceType = (uint)Win32Constants.DBT_DEVTYP_DEVICEINTERFACE;
            devBroadcastDeviceInterface.Reserved = 0;
            devBroadcastDeviceInterface.ClassGuid = guidDevInterface;
            devBroadcastDeviceInterface.Name = String.Empty;
            // The API takes a pointer, so the structure is copied into unmanaged memory first.
            IntPtr devBroadcastDeviceInterfaceBuffer = Marshal.AllocHGlobal(Marshal.SizeOf(devBroadcastDeviceInterface));
            Marshal.StructureToPtr(devBroadcastDeviceInterface, devBroadcastDeviceInterfaceBuffer, true);
            // With DEVICE_NOTIFY_WINDOW_HANDLE, notifications arrive as WM_DEVICECHANGE messages
            // to that window. The API copies the filter, so the buffer is freed after the call.
            try
            {
                // The result is IntPtr.Zero on failure. Because SetLastError is true on the
                // import, Marshal.GetLastWin32Error then gives the reason.
                return RegisterDeviceNotification(windowHandle, devBroadcastDeviceInterfaceBuffer, Win32Constants.DEVICE_NOTIFY_WINDOW_HANDLE);
            }
            finally
            {
                Marshal.FreeHGlobal(devBroadcastDeviceInterfaceBuffer);
            }
        }

        public static void UnregisterUsbDeviceNotification(IntPtr pHandle)
        {
            // The handle must be one returned by RegisterUsbDeviceNotification. Each handle is
            // unregistered once.
            UnregisterDeviceNotification(pHandle);
        }
    }
}
