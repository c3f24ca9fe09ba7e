using System.Runtime.InteropServices;
using SyneRen.Core.Interfaces;

namespace SyneRen.Core.Hotkey;

/// <summary>
/// A low-level hook can miss a key-up (secure desktop, a hook timed out by Windows), which would
/// leave a combo key held and a recording that never ends. A few times a second this releases the
/// keys the hook believes are down but that are really up.
/// </summary>
public sealed class ModifierWatchdog : IModifierWatchdog
{
    private static readonly TimeSpan Interval = TimeSpan.FromMilliseconds(250);

    private readonly IGlobalHookHealth _health;
    private readonly Func<int, bool> _isKeyDown;
    private Timer? _timer;

    public ModifierWatchdog(IGlobalHookHealth health)
        : this(health, vk => (GetAsyncKeyState(vk) & 0x8000) != 0) { }

    /// <summary><paramref name="isKeyDown"/> reads the real state of a virtual key.</summary>
    internal ModifierWatchdog(IGlobalHookHealth health, Func<int, bool> isKeyDown)
    {
        _health = health;
        _isKeyDown = isKeyDown;
    }

    public void Start() => _timer ??= new Timer(_ => Check(), null, Interval, Interval);

    private void Check()
    {
        foreach (var vk in _health.HeldKeys)
            if (!_isKeyDown(vk)) _health.ReleaseKey(vk);
    }

    public void Dispose()
    {
        _timer?.Dispose();
        _timer = null;
    }

    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int vKey);
}
