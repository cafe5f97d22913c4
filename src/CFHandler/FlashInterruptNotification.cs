/*
 * Flashes the application's main WPF window on the taskbar through the native FlashWindowEx call,
 * and stops the flashing again. Start and Stop are the public entry points: they only queue work
 * on the application dispatcher and return at once, so their result says whether the work was
 * queued, not whether the window flashed. The queued methods look up the main window and skip it
 * when it is missing or already active. Otherwise they build a FLASHWINFO for the window's handle
 * and pass it by reference to the native call. Every path first requires an OS major version of at
 * least 5.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using TELVEVIO.CFPlus.CommonLibrary;

namespace TELVEVIO.InfoPlatform.PlugIn.CFPlus.CFHandler
{
    // ReSharper disable once InconsistentNaming
    /// <summary>
    /// https://support.microsoft.com/en-za/help/127669/flash-window-or-start-button-on-the-taskbar-in-win32
    /// http://pinvoke.net/default.aspx/user32/FlashWindowEx.html
    /// 
    /// https://stackoverflow.com/a/13921268
    /// https://stackoverflow.com/a/34844011
    /// https://stackoverflow.com/a/37513937
    /// </summary>
    public static class FlashInterruptNotification
    {
        private static bool Win2000OrLater => Environment.OSVersion.Version.Major >= 5;

        /// <summary>
        /// https://pinvoke.net/default.aspx/user32/FLASHWINFO.html?diff=y
        /// </summary>
        private static NativeMethods.FLASHWINFO CreateFLASHWINFO(
           Window mainWnd, FlashMode flags, uint count, uint timeout)
        {
            // If the window has no native window yet, WindowInteropHelper returns IntPtr.Zero as
            // the handle.
            IntPtr wndMainHandle = new WindowInteropHelper(mainWnd).Handle;
            NativeMethods.FLASHWINFO fInfo = new NativeMethods.FLASHWINFO(wndMainHandle)
            {
                cbSize = Convert.ToUInt32(Marshal.SizeOf(typeof(NativeMethods.FLASHWINFO))),
                dwFlags =
                 (uint)flags,
                uCount = count,
                dwTimeout = timeout
            };
            return fInfo;
        } // CreateFLASHWINFO



        /// <summary>
        /// http://pinvoke.net/default.aspx/user32/FlashWindowEx.html
        /// </summary>
        private static bool FlashWindow(Window mainWnd)
        {
            if (Win2000OrLater)
            {
                var fInfo = CreateFLASHWINFO(mainWnd,
                           FlashMode.FLASHW_ALL | FlashMode.FLASHW_TIMERNOFG, uint.MaxValue, 0);

                return NativeMethods.FlashWindowEx(ref fInfo);
            } // if

            return false;
        } // FlashWindow


        /// <summary>
        /// Runs on the dispatcher thread when queued by Start. A nonzero count is passed straight
        /// to the native call, while 0 falls back to the overload above with uint.MaxValue. Any
        /// exception, such as a null Application.Current, turns into false.
        /// </summary>
        private static bool FlashWindow(uint count)
        {
            if (Win2000OrLater)
            {
                try
                {
                    Window mainWnd = Application.Current.MainWindow;

                    // A missing or already active main window is reported as success without any
                    // flashing.
                    if (mainWnd == null || mainWnd.IsActive)
                        return true;

                    if (count != 0)
                    {
                        var fInfo = CreateFLASHWINFO(mainWnd, FlashMode.FLASHW_ALL | FlashMode.FLASHW_TIMERNOFG, count, 0);

                        return NativeMethods.FlashWindowEx(ref fInfo);
                    }

                    return FlashWindow(mainWnd);
                }
                catch (Exception)
                {
                    return false;
                }
            } // if

            return false;
        } // FlashWindow


        /// <summary>
        /// Uses the same window lookup and success rules as FlashWindow(uint), but sends
        /// FLASHW_STOP so the system restores the window to its normal state.
        /// </summary>
        private static bool StopFlash()
        {
            if (Win2000OrLater)
            {
                try
                {
                    Window mainWnd = Application.Current.MainWindow;

                    if (mainWnd == null || mainWnd.IsActive)
                        return true;

                    var fInfo = CreateFLASHWINFO(mainWnd, FlashMode.FLASHW_STOP, uint.MaxValue, 0);

                    return NativeMethods.FlashWindowEx(ref fInfo);
                }
                catch (Exception)
                {
                    return false;
                }
            } // if

            return false;
        } // StopFlash



        /// <summary>
        /// If Application.Current is null, the access throws and the catch returns false. A null
        /// Dispatcher skips the queueing but still returns true.
        /// </summary>
        public static bool Start()
        {
            try
            {
                if (Win2000OrLater)
                {
                    // The Func<uint, bool> delegate type selects the count overload, and 10u is
                    // the argument passed to it.
                    Application.Current.Dispatcher
                       ?.BeginInvoke(new Func<uint, bool>(FlashWindow),
                       10u);

                    return true;
                }
            } // try
            catch (Exception)
            {
                return false;
            } // catch

            return false;
        } // Start


        /// <summary>
        /// Queues StopFlash without waiting for it, so the result reflects only the OS version
        /// check.
        /// </summary>
        public static bool Stop()
        {
            if(Win2000OrLater)
            {
               Application.Current.Dispatcher
                   ?.BeginInvoke(new Func<bool>(StopFlash));

                return true;
            } // if

            return false;
        } // Stop
    } // class
} // namespace
