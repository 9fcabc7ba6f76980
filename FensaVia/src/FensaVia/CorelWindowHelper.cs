/*
 * Makes a WPF window usable as a modeless window inside a host process. PrepareForCorel enables
 * keyboard interop and defers the rest to SourceInitialized, the first point where the window has
 * a native handle. At that point AttachOwner sets a native owner handle and InstallKeyboardHook
 * adds a message hook that answers WM_GETDLGCODE. Each step swallows its exceptions, so a failing
 * step only leaves the window without that behaviour.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms.Integration;
using System.Windows.Interop;
using System.Windows.Threading;

namespace FensaVia
{
    /// <summary>
    /// Helper dùng chung để chuyển focus/gõ phím bình thường khi cửa sổ UI được Corel vẽ.
    /// </summary>
    internal static class CorelWindowHelper
    {
        private const int WM_GETDLGCODE = 0x0087;
        private const int DLGC_WANTARROWS = 0x0001;
        private const int DLGC_WANTTAB = 0x0002;
        private const int DLGC_WANTALLKEYS = 0x0004;
        private const int DLGC_WANTCHARS = 0x0080;

        public static void PrepareForCorel(Window window, Window owner)
        {
            if (window == null) return;

            try
            {
                // Lets a modeless WPF window receive keyboard input when the message loop is run
                // by Windows Forms.
                ElementHost.EnableModelessKeyboardInterop(window);
            }
            catch { }

            window.SourceInitialized += delegate
            {
                AttachOwner(window, owner);
                InstallKeyboardHook(window);
            };
        }

        private static void AttachOwner(Window window, Window owner)
        {
            try
            {
                WindowInteropHelper myHelper = new WindowInteropHelper(window);
                IntPtr myHandle = myHelper.Handle;
                IntPtr ownerHandle = IntPtr.Zero;

                // The owner comes from the argument, then from window.Owner, then from the process
                // main window handle; none is set if all are zero or if it would be the window
                // itself.
                Window usableOwner = owner ?? window.Owner;
                if (usableOwner != null)
                    ownerHandle = new WindowInteropHelper(usableOwner).Handle;

                if (ownerHandle == IntPtr.Zero)
                    ownerHandle = Process.GetCurrentProcess().MainWindowHandle;

                if (ownerHandle != IntPtr.Zero && ownerHandle != myHandle)
                    myHelper.Owner = ownerHandle;
            }
            catch { }
        }

        private static void InstallKeyboardHook(Window window)
        {
            try
            {
                IntPtr handle = new WindowInteropHelper(window).Handle;
                HwndSource source = HwndSource.FromHwnd(handle);
                if (source != null)
                    source.AddHook(DialogKeyboardHook);
            }
            catch { }
        }

        private static IntPtr DialogKeyboardHook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // Cho host biết cửa sổ này nhận phím mũi tên/tab/ký tự, nhưng không tự xử lý logic khác.
            if (msg == WM_GETDLGCODE)
            {
                handled = true;
                // The flags combine to 0x87 (1 | 2 | 4 | 0x80); asking for all keys keeps the
                // host's dialog handling from taking arrows, tab and characters.
                return new IntPtr(DLGC_WANTARROWS | DLGC_WANTTAB | DLGC_WANTALLKEYS | DLGC_WANTCHARS);
            }

            // Other messages return zero with handled left false, so WPF processes them normally.
            return IntPtr.Zero;
        }
    }
}
