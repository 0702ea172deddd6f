/*
 * user32 calls for the single-instance handoff: registering and broadcasting a window message, and
 * bringing a window to the front.
 */
using System;
using System.Runtime.InteropServices;

namespace AssinadorWF.Utils
{
    public static class WinApi
    {
        /// <summary>
        /// The Win32 broadcast handle, which delivers a posted message to every top-level window.
        /// </summary>
        public static readonly IntPtr HWND_BROADCAST = (IntPtr)0xffff;
        private const int SW_SHOWNORMAL = 1;

        [DllImport("user32")]
        public static extern bool PostMessage(IntPtr hwnd, int msg, IntPtr wparam, IntPtr lparam);

        [DllImport("user32", CharSet = CharSet.Ansi)]
        public static extern int RegisterWindowMessage(string message);

        [DllImport("user32")]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        [DllImport("user32")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        /// <summary>
        /// Restores the window first, then asks for focus.
        /// </summary>
        public static void ShowToFront(IntPtr window)
        {
            ShowWindow(window, SW_SHOWNORMAL);
            SetForegroundWindow(window);
        }
    }
}
