using SyneRen.Core.Injection;
using SyneRen.Core.Interfaces;

namespace SyneRen.Core.UI;

/// <summary>
/// Turns hook, injection and capture events into overlay states. Events are raised on the thread
/// that reported them; OverlayWindow marshals to its dispatcher itself.
/// </summary>
public sealed class OverlayViewModel : IDisposable
{
    private readonly IGlobalHook _hook;
    private readonly IInjectionEngine _injection;
    private readonly ICompatTableReporter _reporter;
    private readonly IAudioCapture? _capture;
    private OverlayState _state;

    public OverlayViewModel(IGlobalHook hook, IInjectionEngine injection, ICompatTableReporter reporter, IAudioCapture? audioCapture)
    {
        _hook = hook;
        _injection = injection;
        _reporter = reporter;
        _capture = audioCapture;

        _hook.RecordingStarted += OnRecordingStarted;
        _hook.RecordingStopped += OnRecordingStopped;
        _hook.RecordingCancelled += OnRecordingCancelled;
        _hook.InjectionComplete += OnInjectionComplete;
        _hook.TranscriptionError += OnTranscriptionError;
        _injection.InjectionFailed += OnInjectionFailed;
        if (_capture is not null) _capture.LevelChanged += OnLevelChanged;
    }

    public event EventHandler<OverlayState>? StateChanged;
    public event EventHandler<double>? LevelChanged;

    /// <summary>What failed, while the overlay shows (or last showed) Failure.</summary>
    public InjectionFailedEventArgs? FailureDetails { get; private set; }

    public void Dismiss() => SetState(OverlayState.Hidden);

    /// <summary>Sends the failed app's profile to the reporter, then hides the overlay.</summary>
    public async Task ReportThisAppAsync()
    {
        if (FailureDetails is { } d)
            await _reporter.ReportFailureAsync(new AppProfile(d.ProcessName, d.WindowClass, d.StrategiesTried)).ConfigureAwait(false);
        Dismiss();
    }

    public void Dispose()
    {
        _hook.RecordingStarted -= OnRecordingStarted;
        _hook.RecordingStopped -= OnRecordingStopped;
        _hook.RecordingCancelled -= OnRecordingCancelled;
        _hook.InjectionComplete -= OnInjectionComplete;
        _hook.TranscriptionError -= OnTranscriptionError;
        _injection.InjectionFailed -= OnInjectionFailed;
        if (_capture is not null) _capture.LevelChanged -= OnLevelChanged;
    }

    private void OnRecordingStarted(object? sender, nint hwnd) => SetState(OverlayState.Recording);
    private void OnRecordingStopped(object? sender, EventArgs e) => SetState(OverlayState.Transcribing);
    private void OnRecordingCancelled(object? sender, EventArgs e) => SetState(OverlayState.Hidden);

    private void OnInjectionComplete(object? sender, InjectionCompleteEventArgs e)
    {
        // The engine raises InjectionFailed before the coordinator reports completion, so a
        // Failure already showing belongs to this dictation and stays until dismissed. Empty names
        // are the coordinator's "clear transcribing" signal.
        if (_state == OverlayState.Failure) return;
        SetState(string.IsNullOrEmpty(e.ProcessName) ? OverlayState.Hidden : OverlayState.Success);
    }

    private void OnTranscriptionError(object? sender, string message)
    {
        // An empty process name makes OverlayWindow show StrategiesTried[0] as the message.
        FailureDetails = new InjectionFailedEventArgs("", "", new[] { message });
        SetState(OverlayState.Failure);
    }

    private void OnInjectionFailed(object? sender, InjectionFailedEventArgs e)
    {
        FailureDetails = e;
        SetState(OverlayState.Failure);
    }

    private void OnLevelChanged(object? sender, double level) => LevelChanged?.Invoke(this, level);

    private void SetState(OverlayState state)
    {
        _state = state;
        StateChanged?.Invoke(this, state);
    }
}
