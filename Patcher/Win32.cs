using System;
using System.Runtime.InteropServices;

namespace Patcher {
    /// <summary>
    /// Class that contains Win32 constants and methods needed to allow the patcher to be handled by
    /// the custom windowing system
    /// </summary>
    public class Win32 {
        [DllImport("user32.dll")]
        public static extern bool SetForegroundWindow(IntPtr hWnd);
        [DllImport("user32.dll")]
        public static extern bool ShowWindowAsync(IntPtr hWnd, int nCmdShow);
        [DllImport("user32.dll")]
        public static extern IntPtr FindWindow(string lpClassName, string lpWindowName);
        [DllImport("user32.dll")]
        public static extern int PostMessage(IntPtr hWnd, UInt32 Msg, IntPtr wParam, IntPtr lParam);
        /// <summary>
        /// SetLastError lets the caller read the Win32 error after a failed send; SendMessage
        /// blocks until the target window handles the message, unlike PostMessage.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        public static extern Int32 SendMessage(IntPtr hWnd, UInt32 Msg, IntPtr wParam, IntPtr lParam);
        /// <summary>
        /// Description receives connection flags; the second argument is reserved and must be zero.
        /// </summary>
        [DllImport("wininet.dll")]
        public static extern bool InternetGetConnectedState(out int Description, int ReservedValue);

        [DllImport("user32.dll")]
        public static extern bool ShowWindow(IntPtr hWnd, Int32 nCmdShow);

        /// <summary>
        /// Fonts added from memory are private to this process; pcFonts receives how many fonts
        /// were installed, and a zero return means none were.
        /// </summary>
        [DllImport("gdi32.dll")]
        public static extern IntPtr AddFontMemResourceEx(
            IntPtr pbFont, uint cbFont, IntPtr pdv, [System.Runtime.InteropServices.In] ref uint pcFonts);

        /// <summary>
        /// Passing ES_CONTINUOUS with ES_SYSTEM_REQUIRED keeps the machine awake until a later call
        /// with ES_CONTINUOUS alone clears it; without ES_CONTINUOUS the idle timer is only reset
        /// once.
        /// </summary>
        [DllImport("kernel32.dll")]
        public static extern uint SetThreadExecutionState(uint esFlags);

        /// <summary>
        /// Values for the nCmdShow argument of ShowWindow and ShowWindowAsync.
        /// </summary>
        public const int SW_SHOWNORMAL = 1;
        public const int SW_SHOWMINIMIZED = 2;
        public const int SW_SHOWMAXIMIZED = 3;

        /// <summary>
        /// ES_SYSTEM_REQUIRED
        /// Forces the system to be in the working state by resetting the system idle timer.
        /// ES_CONTINUOUS
        /// Informs the system that the state being set should remain in effect until the next call that uses ES_CONTINUOUS and one of the other state flags is cleared.
        /// </summary>
        public const uint ES_CONTINUOUS = 0x80000000;
        public const uint ES_SYSTEM_REQUIRED = 0x00000001;
    }
}
