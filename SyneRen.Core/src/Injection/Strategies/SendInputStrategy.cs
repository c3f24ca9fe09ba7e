using System.Runtime.InteropServices;

namespace SyneRen.Core.Injection.Strategies;

/// <summary>Types the text as KEYEVENTF_UNICODE key events into the target brought to the foreground.</summary>
public sealed class SendInputStrategy : InjectionStrategy
{
    private const uint INPUT_KEYBOARD = 1;
    private const uint KEYEVENTF_KEYUP = 0x0002;
    private const uint KEYEVENTF_UNICODE = 0x0004;

    public override string Name => "SendInput";

    public override bool Inject(string text, nint hwnd)
    {
        if (!BringToFront(hwnd)) return false;
        var inputs = new List<Input>(text.Length * 2);
        foreach (char c in text)
        {
            inputs.Add(Key(0, c, KEYEVENTF_UNICODE));
            inputs.Add(Key(0, c, KEYEVENTF_UNICODE | KEYEVENTF_KEYUP));
        }
        return Send(inputs.ToArray());
    }

    /// <summary>
    /// False when Windows refuses the switch, since key events always go to whatever window is in
    /// front.
    /// </summary>
    internal static bool BringToFront(nint hwnd)
    {
        SetForegroundWindow(hwnd);
        return GetForegroundWindow() == hwnd;
    }

    internal static Input Key(ushort vk, char scan = '\0', uint flags = 0) =>
        new() { Type = INPUT_KEYBOARD, Ki = new KeybdInput { Vk = vk, Scan = scan, Flags = flags } };

    internal static Input KeyUp(ushort vk) => Key(vk, flags: KEYEVENTF_KEYUP);

    internal static bool Send(Input[] inputs) =>
        SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<Input>()) == inputs.Length;

    [StructLayout(LayoutKind.Sequential)]
    internal struct KeybdInput
    {
        public ushort Vk;
        public ushort Scan;
        public uint Flags;
        public uint Time;
        public nint ExtraInfo;
    }

    /// <summary>
    /// INPUT with its keyboard member; the two pad fields make up the union's size, which is that of
    /// the larger MOUSEINPUT on both 32 and 64 bit.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct Input
    {
        public uint Type;
        public KeybdInput Ki;
        public uint Pad1, Pad2;
    }

    [DllImport("user32.dll")]
    private static extern uint SendInput(uint count, Input[] inputs, int size);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint hwnd);

    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();
}
