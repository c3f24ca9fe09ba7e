/*
 * Runs the real dictation coordinator and batch transcriber end to end through fakes. Each test
 * scripts the HTTP reply, plays one hotkey hold with PCM frames through Dictate, then checks
 * injection, history, hook notifications and the transcribe request. Work after key-up finishes
 * off the test thread, so the asynchronous tests poll with Pcm.Until before asserting. The
 * no-audio cases are checked right after Dictate returns.
 */
using System.Net;
using Microsoft.Extensions.Logging.Abstractions;
using SyneRen.Core.History;
using SyneRen.Core.Relay;

namespace SyneRen.Core.Tests;

public sealed class DictationTests : IDisposable
{
    /// <summary>
    /// A GUID-named directory per test instance keeps instances from sharing a history file.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "syneren-" + Guid.NewGuid());
    private readonly FakeHttp _http = new();
    private readonly FakeAuth _auth = new();
    private readonly FakeHook _hook = new();
    private readonly FakeCapture _capture = new();
    private readonly FakeInjection _injection = new();
    private readonly JsonTranscriptionHistory _history;
    private readonly DictationCoordinator _coordinator;
    private readonly List<string> _failed = new();

    public DictationTests()
    {
        _history = new JsonTranscriptionHistory(_dir);
        _coordinator = new DictationCoordinator(_hook, _capture,
            new BatchTranscriber(_http, _auth, NullLogger<BatchTranscriber>.Instance),
            _injection, new NullUsageClient(), _history, NullLogger<DictationCoordinator>.Instance);
        // Reasons arrive after key-up, off the test thread, so they are collected under a lock.
        _coordinator.TranscriptionFailed += (_, reason) => { lock (_failed) _failed.Add(reason); };
    }

    public void Dispose()
    {
        // The coordinator is disposed first, so it is stopped before its history directory is
        // removed.
        _coordinator.Dispose();
        if (Directory.Exists(_dir)) Directory.Delete(_dir, true);
    }

    /// <summary>
    /// Plays one hold: key-down targets window 42, then frames of one constant level (1600 samples
    /// each) arrive, then key-up. With frames at 0 the hold has no audio at all.
    /// </summary>
    private void Dictate(short level, int frames)
    {
        _hook.Start(42);
        for (int i = 0; i < frames; i++) _capture.Emit(Pcm.Constant(level));
        _hook.Stop();
    }

    [Fact]
    public async Task Dictation_InjectsTranscriptIntoKeyDownWindowAndKeepsIt()
    {
        _http.Respond = _ => FakeHttp.Json("""{"transcript":"hello world","words":2}""");
        Dictate(3000, frames: 2);

        // The history file appears under the append's lock, so the read below waits for it.
        await Pcm.Until(() => File.Exists(Path.Combine(_dir, "history.json")));
        var entry = Assert.Single(await _history.GetRecentAsync(10));
        Assert.Equal(("hello world", 2), (entry.Text, entry.Words));
        // Window 42 is the handle Dictate passed at key-down, so the transcript goes to the window
        // captured at key-down.
        Assert.Equal(("hello world", (nint)42), Assert.Single(_injection.Injected));
        // Process and strategy come from FakeInjection's result and are forwarded to the hook.
        Assert.Equal(("notepad.exe", "SendInput"), Assert.Single(_hook.Completions));
        var (req, body) = Assert.Single(_http.Requests);
        Assert.Equal("/api/v1/transcribe", req.RequestUri!.AbsolutePath);
        Assert.Equal("Bearer jwt-1", req.Headers.Authorization!.ToString());
        Assert.Contains("name=audio", body);
        Assert.Contains("Content-Type: audio/wav", body);
        Assert.Contains("RIFF", body);
        Assert.Empty(_failed);
    }

    [Fact]
    public void NoOrSilentAudio_ReportsErrorWithoutRequest()
    {
        // The first hold emits no frames; the second emits two frames of zero samples.
        Dictate(3000, frames: 0);
        Dictate(0, frames: 2);

        Assert.StartsWith("No audio", _hook.Errors[0]);
        Assert.StartsWith("Mic is silent", _hook.Errors[1]);
        Assert.Empty(_http.Requests);
    }

    [Fact]
    public async Task PaymentRequired_RaisesUpgradeRequired()
    {
        _http.Respond = _ => new HttpResponseMessage(HttpStatusCode.PaymentRequired);
        Dictate(3000, frames: 1);

        await Pcm.Until(() => _hook.Completions.Count == 1);
        // A 402 maps to the reason upgrade_required. Completions are awaited because the hook is
        // notified on failure too.
        Assert.Equal(["upgrade_required"], _failed);
    }

    [Fact]
    public async Task Unauthorized_InvalidatesSessionWithoutFailureEvent()
    {
        _http.Respond = _ => new HttpResponseMessage(HttpStatusCode.Unauthorized);
        Dictate(3000, frames: 1);

        await Pcm.Until(() => _hook.Completions.Count == 1);
        // A 401 invalidates the session once and is not raised as a transcription failure.
        Assert.Equal(1, _auth.Invalidations);
        Assert.Empty(_failed);
    }

    [Fact]
    public async Task BlankTranscript_ReportsNoSpeech()
    {
        // A whitespace-only transcript counts as no speech, so nothing is injected.
        _http.Respond = _ => FakeHttp.Json("""{"transcript":"  ","words":0}""");
        Dictate(3000, frames: 1);

        await Pcm.Until(() => _hook.Errors.Count == 1);
        Assert.StartsWith("No speech detected", _hook.Errors[0]);
        Assert.Empty(_injection.Injected);
    }
}
