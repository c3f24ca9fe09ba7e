using SyneRen.Core.Interfaces;

namespace SyneRen.Core.Hotkey;

/// <summary>What a key event did to the dictation.</summary>
internal enum HotkeyTransition { None, Started, Stopped, Cancelled }

/// <summary>
/// Turns key-down and key-up virtual-key codes into the dictation's states: all combo keys down
/// starts a recording, releasing any of them ends it. Plain C#; GlobalHook feeds it.
/// </summary>
public sealed class HotkeyStateMachine
{
    /// <summary>A combo released sooner than this after it went down is a tap and is cancelled.</summary>
    internal static readonly TimeSpan MinHold = TimeSpan.FromMilliseconds(300);

    private readonly HotkeyConfig _config;
    private readonly ISystemClock _clock;
    private readonly object _lock = new();
    private readonly HashSet<int> _down = new();
    private HotkeyState _state = HotkeyState.Idle;
    private DateTimeOffset _startedAt;

    public HotkeyStateMachine(HotkeyConfig config, ISystemClock clock)
    {
        _config = config;
        _clock = clock;
    }

    internal HotkeyState State { get { lock (_lock) return _state; } }

    /// <summary>The combo keys believed to be held.</summary>
    internal int[] HeldKeys { get { lock (_lock) return _down.ToArray(); } }

    internal HotkeyTransition KeyDown(int vk)
    {
        lock (_lock)
        {
            // ComboKeys is read at every event, so a combo remapped in Settings applies at once.
            // An auto-repeat of a held key is no new press: a blocked or ended recording does not
            // start again until a combo key is pressed anew.
            if (!_config.ComboKeys.Contains(vk) || !_down.Add(vk)) return HotkeyTransition.None;
            if (_state != HotkeyState.Idle || !_config.ComboKeys.All(_down.Contains)) return HotkeyTransition.None;
            _state = HotkeyState.Recording;
            _startedAt = _clock.UtcNow;
            return HotkeyTransition.Started;
        }
    }

    internal HotkeyTransition KeyUp(int vk)
    {
        lock (_lock)
        {
            if (!_down.Remove(vk) || _state != HotkeyState.Recording || !_config.ComboKeys.Contains(vk))
                return HotkeyTransition.None;
            if (_clock.UtcNow - _startedAt < MinHold)
            {
                _state = HotkeyState.Idle;
                return HotkeyTransition.Cancelled;
            }
            // Stays Transcribing until Complete or Cancel.
            _state = HotkeyState.Transcribing;
            return HotkeyTransition.Stopped;
        }
    }

    /// <summary>Ends a recording or a dictation being transcribed; false when there was none.</summary>
    internal bool Cancel()
    {
        lock (_lock)
        {
            if (_state == HotkeyState.Idle) return false;
            _state = HotkeyState.Idle;
            return true;
        }
    }

    /// <summary>Ends the Transcribing state once the outcome is known; false when not transcribing.</summary>
    internal bool Complete()
    {
        lock (_lock)
        {
            if (_state != HotkeyState.Transcribing) return false;
            _state = HotkeyState.Idle;
            return true;
        }
    }
}
