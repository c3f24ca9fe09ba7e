using System.Runtime.InteropServices;
using SyneRen.Core.Interfaces;

namespace SyneRen.Core.Injection.Strategies;

/// <summary>Replaces the selection of a focused Edit or RichEdit control with EM_REPLACESEL.</summary>
public sealed class EditMsgStrategy : InjectionStrategy
{
    private const uint EM_REPLACESEL = 0x00C2;
    private const uint SMTO_ABORTIFHUNG = 0x0002;

    private readonly IFocusTracker _focus;

    public EditMsgStrategy(IFocusTracker focus) => _focus = focus;

    public override string Name => "EditMsg";

    public override bool Inject(string text, nint hwnd)
    {
        nint control = WmCharStrategy.FocusedControl(hwnd);
        if (control == 0) return false;
        // Other controls ignore or misread EM_REPLACESEL, so only these classes are sent it
        // (RichEdit20W, RICHEDIT50W and the like).
        string cls = _focus.GetClassName(control);
        if (!cls.Equals("Edit", StringComparison.OrdinalIgnoreCase) &&
            !cls.StartsWith("RichEdit", StringComparison.OrdinalIgnoreCase))
            return false;
        // wParam 1 lets the user undo the insertion; a hung target fails after a second.
        return SendMessageTimeout(control, EM_REPLACESEL, 1, text, SMTO_ABORTIFHUNG, 1000, out _) != 0;
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint SendMessageTimeout(nint hwnd, uint msg, nint wParam, string lParam,
        uint flags, uint timeoutMs, out nint result);
}
