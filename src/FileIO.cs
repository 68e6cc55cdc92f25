using System;
using System.Runtime.InteropServices;

using Microsoft.Win32.SafeHandles;

namespace GenericHid
{
    /// <summary>
    /// Opens a device path from the device interface list, so that the HID functions can use it.
    /// </summary>
    class FileIO
    {
        public const int FILE_SHARE_READ = 1;
        public const int FILE_SHARE_WRITE = 2;
        public const int OPEN_EXISTING = 3;

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern SafeFileHandle CreateFile(string lpFileName, uint dwDesiredAccess, int dwShareMode,
                                                       IntPtr lpSecurityAttributes, int dwCreationDisposition,
                                                       int dwFlagsAndAttributes, int hTemplateFile);
    }
}
