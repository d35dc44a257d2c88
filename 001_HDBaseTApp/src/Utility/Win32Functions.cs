/*
 * Declares user32's SendMessage, which sends a window message and returns the result from the
 * window procedure.
 */
using System;
using System.Runtime.InteropServices;

namespace Utility
{
    /// <summary>
    /// user32 functions.
    /// </summary>
    public class Win32Functions
    {
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        public static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);
    }
}
