using System.ComponentModel;
using System.Diagnostics;
using NAudio.Wave;
using SyneRen.Core.Audio;
using SyneRen.Core.Interfaces;
using SyneRen.Core.Meeting;

namespace SyneRen.Core.UI;

public enum MeetingState { Idle, Recording, Uploading, Processing, Done, Failed }

/// <summary>
/// Meeting mode for MeetingWindow: records the microphone and what the PC plays to a WAV file
/// with a live transcript, uploads it with progress and waits until the server's notes are ready
/// (<see cref="Result"/>).
/// </summary>
public sealed class MeetingViewModel : INotifyPropertyChanged, IDisposable
{
    // Two hours of 16 kHz mono PCM16 (32,000 bytes a second), about 230 MB.
    private const long MinFreeBytes = 2L * 3600 * 32000;

    private readonly IAudioCapture _mic;
    private readonly IAudioCapture _loopback;
    private readonly IMeetingApiClient _api;
    private readonly AudioSessionManager _sessions;
    private readonly IGlobalHook _hook;
    private readonly IConflictDialogService _dialogs;
    private readonly IAccountService _account;
    private readonly IStreamingTranscriber _streaming;
    private readonly string _folder;
    private readonly TimeSpan _pollInterval;
    private readonly Func<string, long> _freeBytes;
    private readonly SynchronizationContext? _context;

    private readonly Stopwatch _elapsed = new();
    private Timer? _elapsedTimer;
    private AudioMixer? _mixer;
    private LiveTranscriptCoordinator? _live;
    private Task<bool>? _liveStart;
    private volatile bool _liveOn;
    private bool _starting;
    private CancellationTokenSource? _uploadCts;
    private string _wavPath = "";
    private DateTime _startedAt;

    private MeetingState _state;
    private string _elapsedText = "00:00";
    private string _liveTranscript = "";
    private double _uploadProgress;
    private string? _errorMessage;
    private MeetingResult? _result;

    public MeetingViewModel(
        MicCapture mic,
        LoopbackCapture loopback,
        IMeetingApiClient api,
        AudioSessionManager sessions,
        IGlobalHook hook,
        IConflictDialogService dialogs,
        IAccountService account,
        IStreamingTranscriber streaming)
        : this(mic, loopback, api, sessions, hook, dialogs, account, streaming,
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SyneRen", "Meetings"),
            TimeSpan.FromSeconds(3),
            folder => new DriveInfo(Path.GetPathRoot(Path.GetFullPath(folder))!).AvailableFreeSpace)
    {
    }

    /// <summary>Opens no device and touches no disk; the folder is created when recording starts.</summary>
    internal MeetingViewModel(
        IAudioCapture mic,
        IAudioCapture loopback,
        IMeetingApiClient api,
        AudioSessionManager sessions,
        IGlobalHook hook,
        IConflictDialogService dialogs,
        IAccountService account,
        IStreamingTranscriber streaming,
        string folder,
        TimeSpan pollInterval,
        Func<string, long> freeBytes)
    {
        _mic = mic;
        _loopback = loopback;
        _api = api;
        _sessions = sessions;
        _hook = hook;
        _dialogs = dialogs;
        _account = account;
        _streaming = streaming;
        _folder = folder;
        _pollInterval = pollInterval;
        _freeBytes = freeBytes;
        _context = SynchronizationContext.Current;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public MeetingState State
    {
        get => _state;
        private set
        {
            _state = value;
            Raise(nameof(State));
            Raise(nameof(StatusText));
            Raise(nameof(CanStart));
            Raise(nameof(CanStop));
        }
    }

    public string StatusText => _state switch
    {
        MeetingState.Recording => _liveOn ? "Recording" : "Recording (live transcript unavailable)",
        MeetingState.Uploading => "Uploading the recording…",
        MeetingState.Processing => "Processing the meeting…",
        MeetingState.Done => "Your meeting notes are ready",
        MeetingState.Failed => "The meeting could not be processed",
        _ => "Ready to record",
    };

    public bool CanStart => _state is MeetingState.Idle or MeetingState.Done or MeetingState.Failed;
    public bool CanStop => _state == MeetingState.Recording;

    /// <summary>Time recorded so far, "mm:ss" (or "h:mm:ss" past an hour).</summary>
    public string ElapsedText { get => _elapsedText; private set { _elapsedText = value; Raise(nameof(ElapsedText)); } }

    /// <summary>The committed live text followed by the current partial.</summary>
    public string LiveTranscript { get => _liveTranscript; private set { _liveTranscript = value; Raise(nameof(LiveTranscript)); } }

    /// <summary>Upload progress, 0..100.</summary>
    public double UploadProgress { get => _uploadProgress; private set { _uploadProgress = value; Raise(nameof(UploadProgress)); } }

    /// <summary>Why recording could not start or the meeting failed; null when all is well.</summary>
    public string? ErrorMessage { get => _errorMessage; private set { _errorMessage = value; Raise(nameof(ErrorMessage)); } }

    /// <summary>The processed meeting, set once the server reports it complete.</summary>
    public MeetingResult? Result { get => _result; private set { _result = value; Raise(nameof(Result)); } }

    /// <summary>
    /// Checks the account and free disk space, takes the microphone from a dictation if the user
    /// agrees, then records both captures to a new WAV file and starts the live transcript.
    /// </summary>
    public async Task StartAsync()
    {
        // A second click while the account or the conflict question is pending starts nothing.
        if (!CanStart || _starting) return;
        _starting = true;
        try { await StartRecordingAsync(); }
        finally { _starting = false; }
    }

    private async Task StartRecordingAsync()
    {
        ErrorMessage = null;
        Result = null;
        LiveTranscript = "";
        UploadProgress = 0;
        ElapsedText = "00:00";
        try
        {
            var info = await _account.GetAccountInfoAsync();
            if (info is { IsBlocked: true })
                throw new InvalidOperationException("Your account is blocked, so it cannot record meetings.");
            if (info is { TrialExhausted: true })
                throw new InvalidOperationException("Your free trial has ended. Upgrade your plan to record meetings.");
            if (_freeBytes(_folder) < MinFreeBytes)
                throw new DiskInsufficientException("There is not enough free disk space to record a meeting.");
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
            return;
        }

        if (!_sessions.Request(AudioMode.Meeting, out _))
        {
            if (!await _dialogs.ConfirmStopDictationAsync()) return;
            _hook.Cancel();
            if (!_sessions.Request(AudioMode.Meeting, out _))
            {
                ErrorMessage = "The microphone is still in use by a dictation.";
                return;
            }
        }

        try
        {
            Directory.CreateDirectory(_folder);
            _startedAt = DateTime.Now;
            _wavPath = Path.Combine(_folder, $"meeting-{_startedAt:yyyyMMdd-HHmmss}.wav");
            _mixer = new AudioMixer(_mic, _loopback, _wavPath);
        }
        catch (Exception ex)
        {
            _sessions.Release(AudioMode.Meeting);
            ErrorMessage = ex.Message;
            return;
        }
        _mic.Start();
        _loopback.Start();
        _elapsed.Restart();
        _elapsedTimer = new Timer(_ => ElapsedText = FormatElapsed(_elapsed.Elapsed), null, 1000, 1000);
        _liveOn = true;
        State = MeetingState.Recording;

        // A live transcript that cannot connect or fails later only switches itself off; the
        // recording goes on. An empty language leaves the transcriber's default.
        _live = new LiveTranscriptCoordinator(_mixer, _streaming);
        _live.TranscriptUpdated += OnLiveUpdated;
        _live.Error += OnLiveError;
        _liveStart = _live.StartAsync("");
        if (!await _liveStart) LiveOff();
    }

    /// <summary>
    /// Ends the recording, uploads the WAV and polls until the server has processed it. On a
    /// failure the WAV stays on disk and <see cref="ErrorMessage"/> says where.
    /// </summary>
    public async Task StopAsync()
    {
        if (!CanStop) return;
        var live = _live!;
        var liveStart = _liveStart!;
        StopRecording();
        try
        {
            if (await liveStart) LiveTranscript = await live.StopAsync();
        }
        finally
        {
            live.TranscriptUpdated -= OnLiveUpdated;
            live.Error -= OnLiveError;
            // Also disposes the shared transcriber, which reconnects on its next ConnectAsync.
            await live.DisposeAsync();
        }

        var cts = _uploadCts = new CancellationTokenSource();
        State = MeetingState.Uploading;
        try
        {
            int durationSecs;
            using (var reader = new WaveFileReader(_wavPath))
                durationSecs = (int)Math.Round(reader.TotalTime.TotalSeconds);
            var request = new MeetingUploadRequest(
                _wavPath, new FileInfo(_wavPath).Length, $"Meeting {_startedAt:yyyy-MM-dd HH:mm}", null, durationSecs);
            var progress = new Progress<(long bytesSent, long totalBytes)>(p =>
                UploadProgress = p.totalBytes > 0 ? p.bytesSent * 100.0 / p.totalBytes : 0);
            var id = await _api.UploadAsync(request, progress, cts.Token);
            UploadProgress = 100;

            State = MeetingState.Processing;
            while (true)
            {
                var status = await _api.GetStatusAsync(id, cts.Token);
                if (status.Status == "complete")
                {
                    Result = status;
                    State = MeetingState.Done;
                    return;
                }
                if (status.Status == "failed")
                {
                    Fail(status.ErrorMessage ?? "The server could not process the meeting.");
                    return;
                }
                await Task.Delay(_pollInterval, cts.Token);
            }
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested)
        {
            ErrorMessage = $"Upload cancelled. The recording is kept at {_wavPath}.";
            State = MeetingState.Idle;
        }
        catch (Exception ex)
        {
            Fail(ex.Message);
        }
    }

    /// <summary>
    /// For the window's Closing handler: while uploading it asks whether to abandon the upload
    /// and cancels it on yes. True when the window may close.
    /// </summary>
    public async Task<bool> ConfirmCloseAsync()
    {
        if (_state != MeetingState.Uploading) return true;
        if (!await _dialogs.ConfirmAbandonUploadAsync()) return false;
        _uploadCts?.Cancel();
        return true;
    }

    public void Dispose()
    {
        _uploadCts?.Cancel();
        if (_state != MeetingState.Recording) return;
        StopRecording();
        _ = _live?.DisposeAsync().AsTask();
    }

    /// <summary>Stops the captures, completes the WAV and gives the microphone back.</summary>
    private void StopRecording()
    {
        _elapsedTimer?.Dispose();
        _elapsedTimer = null;
        _elapsed.Stop();
        _mic.Stop();
        _loopback.Stop();
        _mixer?.Stop();
        _mixer = null;
        _sessions.Release(AudioMode.Meeting);
        ElapsedText = FormatElapsed(_elapsed.Elapsed);
    }

    private void Fail(string reason)
    {
        ErrorMessage = $"{reason} The recording is kept at {_wavPath}.";
        State = MeetingState.Failed;
    }

    private void OnLiveUpdated(object? sender, EventArgs e)
    {
        var live = (LiveTranscriptCoordinator)sender!;
        var committed = live.CommittedTranscript;
        var partial = live.CurrentPartial;
        LiveTranscript = committed.Length > 0 && partial.Length > 0 ? $"{committed} {partial}" : committed + partial;
    }

    private void OnLiveError(object? sender, string message) => LiveOff();

    private void LiveOff()
    {
        _liveOn = false;
        Raise(nameof(StatusText));
    }

    private static string FormatElapsed(TimeSpan t) =>
        t.ToString(t.TotalHours >= 1 ? @"h\:mm\:ss" : @"mm\:ss");

    /// <summary>Raised on the context the view model was created on, since capture and live transcript events come from other threads.</summary>
    private void Raise(string name)
    {
        if (_context is null || SynchronizationContext.Current == _context)
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        else
            _context.Post(_ => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name)), null);
    }
}
