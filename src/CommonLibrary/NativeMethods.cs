/*
 * Declares the Win32 FlashWindowEx call and its FLASHWINFO argument, which managed code uses to
 * flash a window or its taskbar button.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVEVIO.CFPlus.CommonLibrary
{
    public static class NativeMethods
    {
        [StructLayout(LayoutKind.Sequential)]
        public struct FLASHWINFO
        {
            public uint cbSize;
            public IntPtr hwnd;
            public uint dwFlags;
            public uint uCount;
            public uint dwTimeout;

            /// <summary>
            /// Only hwnd is set; cbSize, dwFlags, uCount and dwTimeout stay zero until the caller
            /// fills them in, and cbSize must hold the struct's size before FlashWindowEx is
            /// called.
            /// </summary>
            public FLASHWINFO(IntPtr hwnd) : this()
            {
                this.hwnd = hwnd;
            }
        }

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool FlashWindowEx(ref FLASHWINFO pwfi);
    }
}
