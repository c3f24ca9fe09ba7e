/*
 * Types text by posting WM_CHAR messages straight to the control with keyboard focus in the target
 * window's thread, without bringing the window to the front. FocusedControl, also used by
 * EditMsgStrategy, finds that control through the thread's GUI info. Inject stops at the first
 * PostMessage that fails, so part of the text may already be queued.
 */
using System.Runtime.InteropServices;

namespace SyneRen.Core.Injection.Strategies;

/// <summary>Posts one WM_CHAR per UTF-16 unit to the focused control of the target's thread.</summary>
public sealed class WmCharStrategy : InjectionStrategy
{
    private const uint WM_CHAR = 0x0102;

    public override string Name => "WmChar";

    public override bool Inject(string text, nint hwnd)
    {
        nint focus = FocusedControl(hwnd);
        if (focus == 0) return false;
        // Each UTF-16 unit is posted alone, so a character outside the BMP takes two messages;
        // lParam 1 is a repeat count of one.
        foreach (char c in text)
            if (!PostMessage(focus, WM_CHAR, c, 1)) return false;
        return true;
    }

    /// <summary>The control with keyboard focus in the thread owning <paramref name="hwnd"/>, or 0.</summary>
    internal static nint FocusedControl(nint hwnd)
    {
        // The size field must be filled in before GetGUIThreadInfo, or the call fails.
        var info = new GuiThreadInfo { Size = (uint)Marshal.SizeOf<GuiThreadInfo>() };
        uint thread = GetWindowThreadProcessId(hwnd, out _);
        return thread != 0 && GetGUIThreadInfo(thread, ref info) ? info.Focus : 0;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct GuiThreadInfo
    {
        public uint Size;
        public uint Flags;
        public nint Active;
        public nint Focus;
        public nint Capture;
        public nint MenuOwner;
        public nint MoveSize;
        public nint Caret;
        public int CaretLeft, CaretTop, CaretRight, CaretBottom;
    }

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint hwnd, out uint processId);

    [DllImport("user32.dll")]
    private static extern bool GetGUIThreadInfo(uint threadId, ref GuiThreadInfo info);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool PostMessage(nint hwnd, uint msg, nint wParam, nint lParam);
}
