/*
 * Tests MeetingViewModel's meeting flow. It checks the account, claims the microphone from
 * AudioSessionManager and captures mic and loopback audio. It streams that audio for a live
 * transcript, writes a mixed WAV into the test directory, uploads it and polls the meeting status.
 * Fakes replace both captures, the streaming transcriber, the meeting API, the conflict dialog and
 * the account lookup. Tests emit PCM frames by hand and queue the statuses the API returns.
 */
using NAudio.Wave;
using SyneRen.Core.Interfaces;
using SyneRen.Core.Meeting;
using SyneRen.Core.Relay;
using SyneRen.Core.UI;
using SyneRen.Core.Usage;

namespace SyneRen.Core.Tests;

public sealed class MeetingViewModelTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "syneren-meeting-" + Guid.NewGuid().ToString("N"));
    private readonly FakeCapture _mic = new(), _loopback = new();
    private readonly FakeStreaming _streaming = new();
    private readonly FakeMeetingApi _api = new();
    private readonly FakeDialogs _dialogs = new();
    private readonly FakeHook _hook = new();
    private readonly AudioSessionManager _sessions = new();
    /// <summary>
    /// Starts active, not blocked and with trial words left.
    /// </summary>
    private AccountInfo _account = new("a@mail.example", "active", 0, 1000, false, null, false);

    /// <summary>
    /// The lambda reads _account on each call, so a test that reassigns it before Vm() changes what
    /// the view model sees.
    /// </summary>
    private MeetingViewModel Vm() => new(_mic, _loopback, _api, _sessions, _hook, _dialogs,
        new FakeAccount(() => _account), _streaming, _dir, TimeSpan.FromMilliseconds(1), _ => long.MaxValue);

    public void Dispose() { if (Directory.Exists(_dir)) Directory.Delete(_dir, true); }

    [Fact]
    public async Task Records_mixed_audio_with_live_transcript_uploads_and_polls_until_complete()
    {
        // Only one status is queued: the first poll sees processing and the second falls back to
        // complete, giving two polls.
        _api.Statuses.Enqueue("processing");
        using var vm = Vm();
        await vm.StartAsync();
        Assert.Equal(MeetingState.Recording, vm.State);
        Assert.True(_mic.IsCapturing && _loopback.IsCapturing);

        // One second of loopback at 500 and two seconds of mic at 1000, 16000 samples per frame.
        _loopback.Emit(Pcm.Constant(500, 16000));
        _mic.Emit(Pcm.Constant(1000, 16000));
        _mic.Emit(Pcm.Constant(1000, 16000));
        // Waits until at least two chunks reach the streaming fake before sending transcript
        // events.
        await Pcm.Until(() => _streaming.Sent >= 2);
        // A final segment is kept and a partial one is appended after it, giving hello wor. The
        // next final replaces the partial, giving hello world.
        _streaming.Say("hello", true);
        _streaming.Say("wor", false);
        await Pcm.Until(() => vm.LiveTranscript == "hello wor");
        _streaming.Say("world", true);

        await vm.StopAsync();

        Assert.Equal("hello world", vm.LiveTranscript);
        Assert.False(_mic.IsCapturing || _loopback.IsCapturing);
        Assert.Equal(AudioMode.Idle, _sessions.CurrentMode);
        var req = _api.Uploaded!;
        Assert.Equal(_dir, Path.GetDirectoryName(req.FilePath));
        Assert.Equal(new FileInfo(req.FilePath).Length, req.FileSizeBytes);
        // 32000 mixed samples are reported as 2 seconds.
        Assert.Equal(2, req.DurationSecs);
        Assert.Null(req.TemplateSlug);
        using (var wav = new WaveFileReader(req.FilePath))
        {
            var bytes = new byte[wav.Length];
            wav.ReadExactly(bytes);
            var samples = Pcm.Samples(bytes);
            Assert.Equal(32000, samples.Length);
            // The first sample sums both sources (500 + 1000 = 1500). The last comes from the
            // second mic frame, which had no loopback frame to mix with, so it stays 1000.
            Assert.Equal(1500, samples[0]);
            Assert.Equal(1000, samples[^1]);
        }
        Assert.Equal(2, _api.Polls);
        Assert.Equal(MeetingState.Done, vm.State);
        Assert.Equal("m1", vm.Result!.Id);
        // Polled because the progress update may not be visible at once.
        await Pcm.Until(() => vm.UploadProgress == 100);
    }

    [Fact]
    public async Task Dictation_conflict_declined_starts_nothing_and_accepted_cancels_the_dictation()
    {
        _sessions.Request(AudioMode.Dictation, out _);
        // Cancelling the dictation releases its session, so the meeting can then claim the
        // microphone.
        _hook.RecordingCancelled += (_, _) => _sessions.Release(AudioMode.Dictation);
        using var vm = Vm();

        // The dialog declines at first, so nothing starts and the dictation is not cancelled.
        await vm.StartAsync();
        Assert.Equal(MeetingState.Idle, vm.State);
        Assert.False(_mic.IsCapturing);
        Assert.Equal(0, _hook.Cancels);

        _dialogs.StopDictation = true;
        await vm.StartAsync();
        Assert.Equal(1, _hook.Cancels);
        Assert.Equal(MeetingState.Recording, vm.State);
        Assert.Equal(AudioMode.Meeting, _sessions.CurrentMode);
    }

    [Fact]
    public async Task Failed_live_connect_still_records_and_uploads()
    {
        // With live transcription unavailable, recording still starts and the status text says so.
        _streaming.Connects = false;
        using var vm = Vm();
        await vm.StartAsync();
        Assert.Equal(MeetingState.Recording, vm.State);
        Assert.Contains("unavailable", vm.StatusText);
        // One 16000-sample frame gives a one-second recording.
        _mic.Emit(Pcm.Constant(100, 16000));

        await vm.StopAsync();

        Assert.Equal(1, _api.Uploaded!.DurationSecs);
        Assert.Equal(MeetingState.Done, vm.State);
    }

    [Fact]
    public async Task Failed_status_shows_the_error_and_keeps_the_wav()
    {
        // A failed status leaves the WAV in place and puts its path in the error message.
        _api.Statuses.Enqueue("failed");
        using var vm = Vm();
        await vm.StartAsync();
        await vm.StopAsync();

        Assert.Equal(MeetingState.Failed, vm.State);
        Assert.Null(vm.Result);
        Assert.Contains(_api.Uploaded!.FilePath, vm.ErrorMessage);
        Assert.True(File.Exists(_api.Uploaded.FilePath));
    }

    [Theory]
    [InlineData(true, false, "blocked")]
    [InlineData(false, true, "trial")]
    public async Task Blocked_or_exhausted_account_cannot_record(bool blocked, bool exhausted, string why)
    {
        // Flips exactly one of the two flags per case.
        _account = _account with { IsBlocked = blocked, TrialExhausted = exhausted };
        using var vm = Vm();
        await vm.StartAsync();

        Assert.Equal(MeetingState.Idle, vm.State);
        Assert.Contains(why, vm.ErrorMessage);
        Assert.False(_mic.IsCapturing);
        Assert.Equal(AudioMode.Idle, _sessions.CurrentMode);
    }

    private sealed class FakeStreaming : IStreamingTranscriber
    {
        public bool Connects = true;
        public int Sent;
        public bool IsConnected => Connects;
        public event EventHandler<StreamingTranscriptEvent>? TranscriptReceived;
        public event EventHandler<string>? StreamError { add { } remove { } }
        public Task<bool> ConnectAsync(string language, CancellationToken ct = default) => Task.FromResult(Connects);
        /// <summary>
        /// Interlocked because chunks are sent off the test thread while the test polls Sent.
        /// </summary>
        public Task SendAudioAsync(ReadOnlyMemory<byte> pcm16, CancellationToken ct = default) { Interlocked.Increment(ref Sent); return Task.CompletedTask; }
        public Task EndStreamAsync(CancellationToken ct = default) => Task.CompletedTask;
        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
        public void Say(string text, bool final) => TranscriptReceived?.Invoke(this, new(text, final));
    }

    private sealed class FakeMeetingApi : IMeetingApiClient
    {
        public MeetingUploadRequest? Uploaded;
        public Queue<string> Statuses = new();
        public int Polls;
        public Task<string> UploadAsync(MeetingUploadRequest request, IProgress<(long bytesSent, long totalBytes)>? progress = null, CancellationToken ct = default)
        {
            Uploaded = request;
            // Reports the whole file as sent in one call.
            progress?.Report((request.FileSizeBytes, request.FileSizeBytes));
            return Task.FromResult("m1");
        }
        public Task<MeetingResult> GetStatusAsync(string meetingId, CancellationToken ct = default)
        {
            Polls++;
            // Queued statuses are used first; after that every poll returns complete.
            return Task.FromResult(new MeetingResult(meetingId, Statuses.TryDequeue(out var s) ? s : "complete", "Meeting"));
        }
        public Task<IReadOnlyList<MeetingSummary>> GetMeetingsAsync(CancellationToken ct = default) => throw new NotSupportedException();
        public Task DeleteMeetingAsync(string meetingId, CancellationToken ct = default) => throw new NotSupportedException();
    }

    private sealed class FakeDialogs : IConflictDialogService
    {
        public bool StopDictation;
        public Task<bool> ConfirmStopDictationAsync(CancellationToken ct = default) => Task.FromResult(StopDictation);
        public Task<bool> ConfirmAbandonUploadAsync(CancellationToken ct = default) => Task.FromResult(false);
    }

    private sealed class FakeAccount(Func<AccountInfo> info) : IAccountService
    {
        public Task<AccountInfo?> GetAccountInfoAsync(CancellationToken ct = default) => Task.FromResult<AccountInfo?>(info());
    }
}
