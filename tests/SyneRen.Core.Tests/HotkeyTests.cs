/*
 * Drives the real GlobalHook and HotkeyStateMachine by feeding key codes straight into OnKeyDown
 * and OnKeyUp. A settable clock makes hold durations exact. Every hook event is appended as text
 * to _events. Tests compare that sequence with the hook state and the audio session mode, which
 * shows who holds the microphone.
 */
using Microsoft.Extensions.Logging.Abstractions;
using SyneRen.Core.Hotkey;
using SyneRen.Core.Interfaces;
using SyneRen.Core.Meeting;

namespace SyneRen.Core.Tests;

public class HotkeyTests
{
    /// <summary>
    /// These are the key codes of the default combo, which the settings test expects HotkeyConfig
    /// to start with.
    /// </summary>
    private const int Ctrl = 0xA2, Win = 0x5B;

    private sealed class Clock : ISystemClock
    {
        /// <summary>
        /// Starts at the Unix epoch and moves only when a test advances it.
        /// </summary>
        public DateTimeOffset UtcNow { get; set; } = DateTimeOffset.UnixEpoch;
    }

    private sealed class Focus : IFocusTracker
    {
        /// <summary>
        /// Always returns 42, which is why RecordingStarted carries 42.
        /// </summary>
        public nint GetForegroundWindow() => 42;
        public string GetProcessName(nint hwnd) => "";
        public string GetClassName(nint hwnd) => "";
        public string GetWindowTitle(nint hwnd) => "";
    }

    private readonly HotkeyConfig _config = new();
    private readonly Clock _clock = new();
    private readonly AudioSessionManager _audio = new();
    private readonly GlobalHook _hook;
    private readonly List<string> _events = new();

    public HotkeyTests()
    {
        _hook = new GlobalHook(new HotkeyStateMachine(_config, _clock), new Focus(), _audio, NullLogger<GlobalHook>.Instance);
        _hook.RecordingStarted += (_, hwnd) => Add($"started {hwnd}");
        _hook.RecordingStopped += (_, _) => Add("stopped");
        _hook.RecordingCancelled += (_, _) => Add("cancelled");
        _hook.InjectionComplete += (_, e) => Add($"injected {e.ProcessName}");
        _hook.TranscriptionError += (_, m) => Add($"error {m}");
    }

    /// <summary>
    /// Locked because the watchdog raises events from its own thread.
    /// </summary>
    private void Add(string e) { lock (_events) _events.Add(e); }

    private void Press(params int[] keys) { foreach (var k in keys) _hook.OnKeyDown(k); }

    [Fact]
    public void Dictation_RunsFromComboDownToInjection()
    {
        Press(Ctrl, Win);
        Assert.Equal(["started 42"], _events);
        Assert.Equal(HotkeyState.Recording, _hook.State);
        Assert.Equal(AudioMode.Dictation, _audio.CurrentMode);

        // A two-second hold counts as a real dictation. Releasing the keys then leaves the hook in
        // Transcribing until injection completes.
        _clock.UtcNow += TimeSpan.FromSeconds(2);
        _hook.OnKeyUp(Win);
        _hook.OnKeyUp(Ctrl);
        Assert.Equal(HotkeyState.Transcribing, _hook.State);
        Assert.Equal(AudioMode.Dictation, _audio.CurrentMode);

        _hook.NotifyInjectionComplete("notepad.exe", "SendInput");
        Assert.Equal(["started 42", "stopped", "injected notepad.exe"], _events);
        Assert.Equal(HotkeyState.Idle, _hook.State);
        Assert.Equal(AudioMode.Idle, _audio.CurrentMode);
    }

    [Fact]
    public void Tap_IsCancelledAndFreesTheMicrophone()
    {
        Press(Ctrl, Win);
        // Held only 100 ms, the press is treated as a tap: it is cancelled and the audio session
        // is released.
        _clock.UtcNow += TimeSpan.FromMilliseconds(100);
        _hook.OnKeyUp(Ctrl);

        Assert.Equal(["started 42", "cancelled"], _events);
        Assert.Equal(HotkeyState.Idle, _hook.State);
        Assert.Equal(AudioMode.Idle, _audio.CurrentMode);
    }

    [Fact]
    public void RemappedCombo_TakesEffectWithoutRestart()
    {
        // The config instance is shared with the state machine, so the new combo applies on the
        // next press.
        _config.ComboKeys = new() { 0x11, 0x20 };
        Press(Ctrl, Win);
        Assert.Empty(_events);

        Press(0x11, 0x20);
        Assert.Equal(["started 42"], _events);
    }

    [Fact]
    public void MeetingHoldingMicrophone_BlocksRecording()
    {
        // With a meeting holding the microphone, the start is refused and reported through
        // TranscriptionError.
        _audio.Request(AudioMode.Meeting, out _);
        Press(Ctrl, Win);

        var e = Assert.Single(_events);
        Assert.Contains("meeting is being recorded", e);
        Assert.Equal(HotkeyState.Idle, _hook.State);
        Assert.Equal(AudioMode.Meeting, _audio.CurrentMode);
    }

    [Fact]
    public async Task Watchdog_ReleasesKeyThatIsUp_AndRecordingStops()
    {
        Press(Ctrl, Win);
        _clock.UtcNow += TimeSpan.FromSeconds(2);
        // The predicate reports Win as not down, so the watchdog releases it. Recording stops
        // while Ctrl stays held.
        using var watchdog = new ModifierWatchdog(_hook, vk => vk != Win);
        watchdog.Start();

        await Pcm.Until(() => { lock (_events) return _events.Count == 2; });
        Assert.Equal(["started 42", "stopped"], _events);
        Assert.Equal(HotkeyState.Transcribing, _hook.State);
        Assert.Equal([Ctrl], _hook.HeldKeys);
    }
}
