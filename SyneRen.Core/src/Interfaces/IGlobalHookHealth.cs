namespace SyneRen.Core.Interfaces;

/// <summary>
/// What ModifierWatchdog checks: the combo keys the hook believes are held, and a way to release
/// one whose key-up the hook missed.
/// </summary>
public interface IGlobalHookHealth
{
    IReadOnlyCollection<int> HeldKeys { get; }
    /// <summary>Handles <paramref name="vk"/> as a real key-up would.</summary>
    void ReleaseKey(int vk);
}
