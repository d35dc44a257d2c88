using System;
using System.Runtime.InteropServices;

namespace Utility
{
    /// <summary>
    /// Window messages, device-change events and broadcast structures, with the values and layouts
    /// that Windows uses (winuser.h, dbt.h).
    /// </summary>
    public class Win32Constants
    {
        public const int WM_SYSCOMMAND = 0x0112;
        public const int WM_DEVICECHANGE = 0x0219;

        public const int DBT_DEVNODES_CHANGED = 0x0007;
        public const int DBT_DEVICEARRIVAL = 0x8000;
        public const int DBT_DEVICEREMOVECOMPLETE = 0x8004;

        public const int DBT_DEVTYP_DEVICEINTERFACE = 0x00000005;
        public const int DEVICE_NOTIFY_WINDOW_HANDLE = 0x00000000;

        /// <summary>
        /// The device type in a broadcast header.
        /// </summary>
        public enum BroadcastType : uint
        {
            DBT_DEVTYP_OEM = 0x00000000,
            DBT_DEVTYP_VOLUME = 0x00000002,
            DBT_DEVTYP_PORT = 0x00000003,
            DBT_DEVTYP_DEVICEINTERFACE = 0x00000005,
            DBT_DEVTYP_HANDLE = 0x00000006
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct DEV_BROADCAST_HDR
        {
            public uint Size;
            public uint DeviceType;
            public uint Reserved;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct DEV_BROADCAST_PORT
        {
            public uint Size;
            public uint DeviceType;
            public uint Reserved;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 255)]
            public string Name;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct DEV_BROADCAST_VOLUME
        {
            public uint Size;
            public uint DeviceType;
            public uint Reserved;
            public uint Unitmask;
            public ushort Flags;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct DEV_BROADCAST_DEVICEINTERFACE
        {
            public uint Size;
            public uint DeviceType;
            public uint Reserved;
            public Guid ClassGuid;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 255)]
            public string Name;
        }
    }

    /// <summary>
    /// The edge a borderless window is sized from. SC_SIZE (61440) plus the value is the system's
    /// sizing command for that edge (the WMSZ_ values).
    /// </summary>
    public enum ResizeDirection
    {
        Left = 1,
        Right = 2,
        Top = 3,
        TopLeft = 4,
        TopRight = 5,
        Bottom = 6,
        BottomLeft = 7,
        BottomRight = 8
    }
}
