/*
 * Brings an open top-level window to the front by its exact title, restoring it first if it is
 * minimized. Program uses it when another instance already holds the data-folder mutex.
 */
using System;
using System.Runtime.InteropServices;

namespace TorriFen
{
    internal static class NativeMethods
    {
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr FindWindow(string className, string windowName);

        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr window, int command);

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr window);

        [DllImport("user32.dll")]
        private static extern bool IsIconic(IntPtr window);

        public static void ActivateWindow(string title)
        {
            // A null class name matches any window class, so only the title is compared.
            var window = FindWindow(null, title);
            if (window == IntPtr.Zero)
            {
                return;
            }
            if (IsIconic(window))
            {
                ShowWindow(window, 9 /* SW_RESTORE */);
            }
            SetForegroundWindow(window);
        }
    }
}
