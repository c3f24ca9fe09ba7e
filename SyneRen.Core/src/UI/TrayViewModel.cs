using SyneRen.Core.Interfaces;

namespace SyneRen.Core.UI;

/// <summary>
/// The tray icon's state and tooltip. Hook events arrive on pool threads, so StateChanged is
/// posted to the synchronization context the view model was created on (raised directly when
/// there was none).
/// </summary>
public sealed class TrayViewModel : IDisposable
{
    private const string AppName = "SyneRen";

    private readonly IGlobalHook _hook;
    private readonly SynchronizationContext? _context = SynchronizationContext.Current;

    public TrayViewModel(IGlobalHook hook)
    {
        _hook = hook;
        _hook.RecordingStarted += OnRecordingStarted;
        _hook.RecordingStopped += OnRecordingStopped;
        _hook.InjectionComplete += OnInjectionComplete;
        _hook.RecordingCancelled += OnRecordingCancelled;
        _hook.TranscriptionError += OnTranscriptionError;
    }

    public event EventHandler<TrayState>? StateChanged;

    public string Tooltip { get; private set; } = AppName;

    public void Dispose()
    {
        _hook.RecordingStarted -= OnRecordingStarted;
        _hook.RecordingStopped -= OnRecordingStopped;
        _hook.InjectionComplete -= OnInjectionComplete;
        _hook.RecordingCancelled -= OnRecordingCancelled;
        _hook.TranscriptionError -= OnTranscriptionError;
    }

    private void OnRecordingStarted(object? sender, nint hwnd) => SetState(TrayState.Recording, $"{AppName} — recording");
    private void OnRecordingStopped(object? sender, EventArgs e) => SetState(TrayState.Transcribing, $"{AppName} — transcribing");
    private void OnInjectionComplete(object? sender, InjectionCompleteEventArgs e) => SetState(TrayState.Idle, AppName);
    private void OnRecordingCancelled(object? sender, EventArgs e) => SetState(TrayState.Idle, AppName);
    private void OnTranscriptionError(object? sender, string message) => SetState(TrayState.Error, $"{AppName} — {message}");

    private void SetState(TrayState state, string tooltip)
    {
        // Tooltip is set together with the event, so the handler reading it sees this state's text.
        void Raise()
        {
            Tooltip = tooltip;
            StateChanged?.Invoke(this, state);
        }

        if (_context is null || SynchronizationContext.Current == _context) Raise();
        else _context.Post(_ => Raise(), null);
    }
}
