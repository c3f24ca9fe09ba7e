namespace SyneRen.Core.Interfaces;

/// <summary>
/// Reads the foreground window and describes a window: its process name with extension
/// (for example "notepad.exe"), its class name and its title.
/// </summary>
public interface IFocusTracker
{
    nint GetForegroundWindow();
    string GetProcessName(nint hwnd);
    string GetClassName(nint hwnd);
    string GetWindowTitle(nint hwnd);
}
