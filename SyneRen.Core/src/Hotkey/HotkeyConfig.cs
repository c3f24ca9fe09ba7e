namespace SyneRen.Core.Hotkey;

public enum HotkeyState { Idle, Recording, Transcribing }

public sealed class HotkeyConfig
{
    /// <summary>Virtual-key codes that must all be down; left Ctrl + left Win by default.</summary>
    public HashSet<int> ComboKeys { get; set; } = new() { 0xA2, 0x5B };
}
