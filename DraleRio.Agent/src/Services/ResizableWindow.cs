/*
 * Lets a WPF window that is sized to its content also be resized by hand, without letting it
 * shrink below what its content needs. Enable records the window's height on every size change
 * while SizeToContent is still active. Once the window handle exists, it installs a Win32 message
 * hook. The hook reports that recorded height and the minimum width as the minimum tracking size,
 * and it switches SizeToContent off on the first drag. The SizeChanged handler and the hook share
 * only the captured contentFitHeight.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace DraleRio.Agent.Services;

/// <summary>
/// Makes a window that is sized to its content resizable, without letting it shrink below what its
/// content needs.
/// </summary>
internal static class ResizableWindow
{
    /// <summary>
    /// Enable resizing for a window whose content has a minimum size. The width keeps the given minimum;
    /// the minimum height is the height the window had while it was still sized to its content.
    ///
    /// <c>WM_GETMINMAXINFO</c> applies both minimums as the minimum tracking size, and <c>WM_SIZING</c>
    /// turns off <c>SizeToContent</c> once the user drags the window, so it keeps the size it is given.
    /// </summary>
    public static void Enable(Window window, double minWidth)
    {
        window.MinWidth = minWidth;
        // Zero means no content-fit height has been recorded yet, so the hook leaves
        // WM_GETMINMAXINFO to default handling until the first measured size arrives.
        double contentFitHeight = 0;
        window.SizeChanged += (_, _) =>
        {
            // Only while the window is still measured to its content: once dragged it keeps the size it was
            // given, however much content moves.
            if (window.SizeToContent != SizeToContent.Manual)
                contentFitHeight = window.ActualHeight;
        };

        nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
        {
            switch (msg)
            {
                case WM_GETMINMAXINFO when contentFitHeight > 0:
                    // WPF sizes are device-independent, but MINMAXINFO takes physical pixels, so
                    // each minimum is scaled by the DPI factor and rounded up; for example, 301.3
                    // at scale 1.25 gives Ceiling(376.625) = 377.
                    var dpi = VisualTreeHelper.GetDpi(window);
                    var m = Marshal.PtrToStructure<MINMAXINFO>(lParam);
                    m.ptMinTrackSize.X = (int)Math.Ceiling(window.MinWidth * dpi.DpiScaleX);
                    m.ptMinTrackSize.Y = (int)Math.Ceiling(contentFitHeight * dpi.DpiScaleY);
                    // PtrToStructure returns a copy, so the edited struct must be written back
                    // into the system's buffer for the new minimums to take effect.
                    Marshal.StructureToPtr(m, lParam, false);
                    handled = true;
                    break;

                // Switching to Manual here also stops the SizeChanged handler from updating
                // contentFitHeight, which freezes the minimum at the last height measured from
                // content.
                case WM_SIZING when window.SizeToContent != SizeToContent.Manual:
                    window.SizeToContent = SizeToContent.Manual;
                    break;
            }

            return nint.Zero;
        }

        // The hook needs an HWND, which exists only from SourceInitialized on, so Enable has to be
        // called before that event fires; if FromHwnd returns null, no hook is installed.
        window.SourceInitialized += (_, _) =>
            HwndSource.FromHwnd(new WindowInteropHelper(window).Handle)?.AddHook(WndProc);
    }

    private const int WM_GETMINMAXINFO = 0x0024;
    private const int WM_SIZING = 0x0214;

    [StructLayout(LayoutKind.Sequential)]
    private struct POINT
    {
        public int X;
        public int Y;
    }

    /// <summary>
    /// Sequential layout mirrors the Win32 structure field by field; the fields must stay in this
    /// order, because marshalling reads them by position.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MINMAXINFO
    {
        public POINT ptReserved;
        public POINT ptMaxSize;
        public POINT ptMaxPosition;
        public POINT ptMinTrackSize;
        public POINT ptMaxTrackSize;
    }
}
