/*
 * Test doubles shared by the test classes. They cover HTTP (a handler that is also the client
 * factory), audio capture, authentication, the global hotkey hook and text injection. Each fake
 * records what the code under test asks of it and lets tests raise its events by hand. Pcm builds
 * and reads 16-bit PCM frames and gives asynchronous tests their polling wait. Lists filled from
 * background work are locked when written, but tests read them without a lock.
 */
using System.Net;
using System.Text;
using SyneRen.Core.Hotkey;
using SyneRen.Core.Injection;
using SyneRen.Core.Interfaces;

namespace SyneRen.Core.Tests;

/// <summary>Answers every request of every named client with <see cref="Respond"/> and records it.</summary>
internal sealed class FakeHttp : HttpMessageHandler, IHttpClientFactory
{
    /// <summary>
    /// By default every request gets an empty 200.
    /// </summary>
    public Func<HttpRequestMessage, HttpResponseMessage> Respond { get; set; } = _ => new HttpResponseMessage(HttpStatusCode.OK);
    public List<(HttpRequestMessage Request, string Body)> Requests { get; } = new();

    /// <summary>
    /// disposeHandler is false, so disposing a created client leaves this shared handler usable.
    /// Every client gets the same base address, so only paths tell requests apart.
    /// </summary>
    public HttpClient CreateClient(string name) => new(this, false) { BaseAddress = new Uri("https://api.test") };

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        // The body is read before Respond runs, so multipart and JSON content can be asserted as
        // text later. A request without content records an empty string.
        var body = request.Content is null ? "" : await request.Content.ReadAsStringAsync(ct);
        lock (Requests) Requests.Add((request, body));
        return Respond(request);
    }

    public static HttpResponseMessage Json(string json, HttpStatusCode status = HttpStatusCode.OK) =>
        new(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };
}

internal sealed class FakeCapture : IAudioCapture
{
    public bool IsCapturing { get; set; }
    public bool IsReconnecting { get; set; }
    /// <summary>
    /// Level stays 0; only EmitLevel raises LevelChanged.
    /// </summary>
    public double Level => 0;
    public string? LastOpenError { get; set; }
    public event EventHandler<byte[]>? DataAvailable;
    public event EventHandler<double>? LevelChanged;
    public void Start() => IsCapturing = true;
    public void Stop() => IsCapturing = false;
    public void Dispose() => Stop();
    public void Emit(byte[] pcm) => DataAvailable?.Invoke(this, pcm);
    public void EmitLevel(double level) => LevelChanged?.Invoke(this, level);
}

internal sealed class FakeAuth : IAuthService
{
    /// <summary>
    /// The session expires one hour after the fake is created.
    /// </summary>
    public AuthSession? Session { get; set; } = new("user@mail.example", "jwt-1", DateTimeOffset.UtcNow.AddHours(1));
    public int Invalidations { get; private set; }
    public int SignOuts { get; private set; }
    public bool IsAuthenticated => Session is not null;
    public bool NeedsReAuth => false;
    /// <summary>
    /// The accessors do nothing, so handlers attached here are never called.
    /// </summary>
    public event EventHandler? ReAuthRequired { add { } remove { } }
    public Task<AuthSession?> GetSessionAsync() => Task.FromResult(Session);
    public Task RequestOtpAsync(string email, CancellationToken ct = default) => Task.CompletedTask;
    public Task<AuthSession> VerifyOtpAsync(string email, string otp, CancellationToken ct = default) => throw new NotSupportedException();
    public Task<AuthSession?> TryRefreshAsync(CancellationToken ct = default) => Task.FromResult<AuthSession?>(null);
    /// <summary>
    /// Clears the session, so later GetSessionAsync calls return null, and counts the call.
    /// </summary>
    public Task InvalidateSessionAsync() { Invalidations++; Session = null; return Task.CompletedTask; }
    public Task SignOutAsync() { SignOuts++; Session = null; return Task.CompletedTask; }
    public Task<string?> GetStoredEmailAsync() => Task.FromResult<string?>(null);
}

/// <summary>An IGlobalHook whose events the test raises, recording what the code tells it.</summary>
internal sealed class FakeHook : IGlobalHook
{
    public HotkeyState State { get; set; }
    public List<string> Errors { get; } = new();
    public List<(string Process, string Strategy)> Completions { get; } = new();
    public int Cancels { get; private set; }
    public event EventHandler<nint>? RecordingStarted;
    public event EventHandler? RecordingStopped;
    public event EventHandler<InjectionCompleteEventArgs>? InjectionComplete;
    public event EventHandler<string>? TranscriptionError;
    public event EventHandler? RecordingCancelled;
    public void Install() { }
    public void Uninstall() { }
    public void Dispose() { }
    public void Cancel() { Cancels++; RecordingCancelled?.Invoke(this, EventArgs.Empty); }
    public void NotifyInjectionComplete(string processName = "", string strategyUsed = "")
    {
        // Locked because the coordinator notifies from background work while tests poll
        // Completions.Count.
        lock (Completions) Completions.Add((processName, strategyUsed));
        InjectionComplete?.Invoke(this, new InjectionCompleteEventArgs(processName, strategyUsed));
    }
    public void NotifyTranscriptionError(string message)
    {
        lock (Errors) Errors.Add(message);
        TranscriptionError?.Invoke(this, message);
    }
    public void Start(nint hwnd) => RecordingStarted?.Invoke(this, hwnd);
    public void Stop() => RecordingStopped?.Invoke(this, EventArgs.Empty);
}

internal sealed class FakeInjection : IInjectionEngine
{
    public List<(string Text, nint Hwnd)> Injected { get; } = new();
    public event EventHandler<InjectionFailedEventArgs>? InjectionFailed;
    /// <summary>
    /// Records without a lock and always reports success with one fixed strategy and process.
    /// </summary>
    public Task<InjectionResult> InjectAsync(string text, nint targetHwnd, CancellationToken ct = default)
    {
        Injected.Add((text, targetHwnd));
        return Task.FromResult(InjectionResult.Ok("SendInput", "notepad.exe"));
    }
    public void Fail(InjectionFailedEventArgs args) => InjectionFailed?.Invoke(this, args);
}

internal static class Pcm
{
    /// <summary>A 16-bit mono frame of <paramref name="samples"/> samples all at <paramref name="value"/>.</summary>
    public static byte[] Constant(short value, int samples = 1600)
    {
        // Two bytes per sample: the default 1600 samples make a 3200-byte frame.
        var pcm = new byte[samples * 2];
        // BitConverter writes in machine byte order, and Samples reads the same order, so the pair
        // round-trips.
        for (int i = 0; i < samples; i++) BitConverter.TryWriteBytes(pcm.AsSpan(i * 2), value);
        return pcm;
    }

    /// <summary>
    /// Integer division drops an odd trailing byte.
    /// </summary>
    public static short[] Samples(byte[] pcm) =>
        Enumerable.Range(0, pcm.Length / 2).Select(i => BitConverter.ToInt16(pcm, i * 2)).ToArray();

    /// <summary>Polls until <paramref name="condition"/> holds, for at most five seconds.</summary>
    public static async Task Until(Func<bool> condition)
    {
        // 500 checks 10 ms apart take about five seconds. The final assert fails the test if the
        // condition still does not hold.
        for (int i = 0; i < 500 && !condition(); i++) await Task.Delay(10);
        Assert.True(condition());
    }
}
