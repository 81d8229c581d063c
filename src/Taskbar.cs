using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace OdinsNudge
{
    // Flashes the game's own taskbar button until the window comes back to the front. Windows only;
    // elsewhere nothing is called and Flash reports false.
    internal static class Taskbar
    {
        private const uint FlashStop = 0;
        // Caption and taskbar button, until the window comes to the foreground.
        private const uint FlashAllUntilForeground = 3 | 12;

        [StructLayout(LayoutKind.Sequential)]
        private struct FlashInfo
        {
            public uint Size;
            public IntPtr Window;
            public uint Flags;
            public uint Count;
            public uint Timeout;
        }

        [DllImport("user32.dll")]
        private static extern bool FlashWindowEx(ref FlashInfo info);

        public static bool Flash()
        {
            return Call(FlashAllUntilForeground);
        }

        public static void Stop()
        {
            Call(FlashStop);
        }

        private static bool Call(uint flags)
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
            {
                return false;
            }
            using (Process self = Process.GetCurrentProcess())
            {
                // This process's main window, so no other program's button is touched.
                if (self.MainWindowHandle == IntPtr.Zero)
                {
                    return false;
                }
                FlashInfo info = new FlashInfo { Window = self.MainWindowHandle, Flags = flags };
                info.Size = (uint)Marshal.SizeOf(info);
                FlashWindowEx(ref info);
                return true;
            }
        }
    }
}
