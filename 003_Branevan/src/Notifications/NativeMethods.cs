/*
 * P/Invoke declarations for reading and writing a window's extended style through user32. They
 * come with the style index and the tool-window flag, which keeps a window off the taskbar and out
 * of Alt+Tab.
 */
using System;
using System.Runtime.InteropServices;

namespace Branevan.Notifications
{
    internal static class NativeMethods
    {
        public enum GetWindowLongFields
        {
            GWL_EXSTYLE = -20
        }

        [Flags]
        public enum ExtendedWindowStyles
        {
            WS_EX_TOOLWINDOW = 0x00000080
        }

        [DllImport("user32.dll", EntryPoint = "GetWindowLong")]
        public static extern IntPtr GetWindowLong(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll", EntryPoint = "SetWindowLong")]
        public static extern IntPtr SetWindowLong(IntPtr hWnd, int nIndex, IntPtr dwNewLong);
    }
}
