using System.Runtime.InteropServices;
using System.Text;
using SyneRen.Core.Interfaces;

namespace SyneRen.Core.Hotkey;

/// <summary>Thin Win32 wrapper: the foreground window and its process, class and title.</summary>
public sealed class FocusTracker : IFocusTracker
{
    private const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;

    public nint GetForegroundWindow() => NativeGetForegroundWindow();

    /// <summary>
    /// The image file name, e.g. "notepad.exe"; empty when the process is gone. Limited query
    /// rights are enough to read it from an elevated process too.
    /// </summary>
    public string GetProcessName(nint hwnd)
    {
        GetWindowThreadProcessId(hwnd, out uint pid);
        nint process = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
        if (process == 0) return "";
        try
        {
            var path = new StringBuilder(1024);
            int size = path.Capacity;
            return QueryFullProcessImageName(process, 0, path, ref size) ? Path.GetFileName(path.ToString()) : "";
        }
        finally { CloseHandle(process); }
    }

    public string GetClassName(nint hwnd)
    {
        var name = new StringBuilder(256);
        return NativeGetClassName(hwnd, name, name.Capacity) > 0 ? name.ToString() : "";
    }

    public string GetWindowTitle(nint hwnd)
    {
        var title = new StringBuilder(GetWindowTextLength(hwnd) + 1);
        return GetWindowText(hwnd, title, title.Capacity) > 0 ? title.ToString() : "";
    }

    [DllImport("user32.dll", EntryPoint = "GetForegroundWindow")]
    private static extern nint NativeGetForegroundWindow();

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint hwnd, out uint processId);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint OpenProcess(uint access, bool inheritHandle, uint processId);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool QueryFullProcessImageName(nint process, uint flags, StringBuilder exeName, ref int size);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(nint handle);

    [DllImport("user32.dll", EntryPoint = "GetClassNameW", CharSet = CharSet.Unicode)]
    private static extern int NativeGetClassName(nint hwnd, StringBuilder className, int maxCount);

    [DllImport("user32.dll", EntryPoint = "GetWindowTextLengthW")]
    private static extern int GetWindowTextLength(nint hwnd);

    [DllImport("user32.dll", EntryPoint = "GetWindowTextW", CharSet = CharSet.Unicode)]
    private static extern int GetWindowText(nint hwnd, StringBuilder text, int maxCount);
}
