/*
 * Inserts text by pasting: SetText replaces the clipboard with the text as NUL-terminated UTF-16,
 * then Inject brings the target to the front and sends Ctrl down, V down, V up, Ctrl up through
 * SendInputStrategy's helpers. Inject stops at the first step that fails. InjectionEngine also
 * calls SetText on its own to leave the text on the clipboard when every strategy failed.
 */
using System.Runtime.InteropServices;

namespace SyneRen.Core.Injection.Strategies;

/// <summary>Puts the text on the clipboard as CF_UNICODETEXT, then presses Ctrl+V in the target.</summary>
public sealed class ClipboardStrategy : InjectionStrategy
{
    private const uint CF_UNICODETEXT = 13;
    private const uint GMEM_MOVEABLE = 0x0002;
    private const ushort VK_CONTROL = 0x11;
    private const ushort VK_V = 0x56;

    public override string Name => "Clipboard";

    public override bool Inject(string text, nint hwnd) =>
        SetText(text) && SendInputStrategy.BringToFront(hwnd) && SendInputStrategy.Send(new[]
        {
            SendInputStrategy.Key(VK_CONTROL), SendInputStrategy.Key(VK_V),
            SendInputStrategy.KeyUp(VK_V), SendInputStrategy.KeyUp(VK_CONTROL),
        });

    /// <summary>
    /// Replaces the clipboard with <paramref name="text"/>. On success the clipboard owns the
    /// memory; otherwise it is freed here.
    /// </summary>
    public bool SetText(string text)
    {
        if (!OpenClipboard(0)) return false;
        try
        {
            // The old contents are cleared first, so if a later step fails the clipboard is left
            // empty.
            EmptyClipboard();
            // Two bytes per UTF-16 unit plus two for the terminating NUL; "hi" needs (2 + 1) * 2 =
            // 6 bytes.
            nint mem = GlobalAlloc(GMEM_MOVEABLE, (nuint)(text.Length + 1) * 2);
            if (mem == 0) return false;
            nint ptr = GlobalLock(mem);
            Marshal.Copy(text.ToCharArray(), 0, ptr, text.Length);
            // The NUL goes at byte offset Length * 2, just past the last copied unit.
            Marshal.WriteInt16(ptr, text.Length * 2, 0);
            GlobalUnlock(mem);
            if (SetClipboardData(CF_UNICODETEXT, mem) != 0) return true;
            GlobalFree(mem);
            return false;
        }
        finally
        {
            // Runs after every successful open, early returns included, so the clipboard is closed
            // on each path out.
            CloseClipboard();
        }
    }

    [DllImport("user32.dll")]
    private static extern bool OpenClipboard(nint owner);

    [DllImport("user32.dll")]
    private static extern bool EmptyClipboard();

    [DllImport("user32.dll")]
    private static extern nint SetClipboardData(uint format, nint mem);

    [DllImport("user32.dll")]
    private static extern bool CloseClipboard();

    [DllImport("kernel32.dll")]
    private static extern nint GlobalAlloc(uint flags, nuint bytes);

    [DllImport("kernel32.dll")]
    private static extern nint GlobalLock(nint mem);

    [DllImport("kernel32.dll")]
    private static extern bool GlobalUnlock(nint mem);

    [DllImport("kernel32.dll")]
    private static extern nint GlobalFree(nint mem);
}
