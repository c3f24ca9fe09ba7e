/*
 * Exposes the global hotkey: State and the recording events follow the combo, Install and
 * Uninstall set the hook up and take it down, and the Notify methods and Cancel report how a
 * dictation ended.
 */
using SyneRen.Core.Hotkey;

namespace SyneRen.Core.Interfaces;

public interface IGlobalHook : IDisposable
{
    HotkeyState State { get; }
    /// <summary>Carries the foreground window at the moment the combo went down.</summary>
    event EventHandler<nint>? RecordingStarted;
    event EventHandler? RecordingStopped;
    event EventHandler<InjectionCompleteEventArgs>? InjectionComplete;
    event EventHandler<string>? TranscriptionError;
    event EventHandler? RecordingCancelled;
    void Install();
    void Uninstall();
    void NotifyInjectionComplete(string processName = "", string strategyUsed = "");
    void NotifyTranscriptionError(string message);
    void Cancel();
}
