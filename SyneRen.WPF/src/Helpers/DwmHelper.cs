using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace SyneRen.WPF.Helpers;

/// <summary>Asks DWM for a dark title bar; windows where DWM refuses keep the default one.</summary>
internal static class DwmHelper
{
    private const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);

    /// <summary>
    /// Called from constructors, before the window has a handle, so the request waits for
    /// SourceInitialized.
    /// </summary>
    public static void ApplyDarkTitleBar(Window window) =>
        window.SourceInitialized += (_, _) =>
        {
            int on = 1;
            try { DwmSetWindowAttribute(new WindowInteropHelper(window).Handle, DWMWA_USE_IMMERSIVE_DARK_MODE, ref on, sizeof(int)); }
            catch (DllNotFoundException) { /* no DWM */ }
        };
}
