using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using SyneRen.Core.Audio;
using SyneRen.Core.Injection;
using SyneRen.Core.Interfaces;
using SyneRen.Core.Logging;
using SyneRen.Core.Meeting;
using SyneRen.Core.Relay;

namespace SyneRen.Core.Tests;

public class CoreRulesTests
{
    /// <summary>
    /// A null process name makes the entry match on window class alone.
    /// </summary>
    private static CompatEntry Entry(string? process, string strategy, string? cls = null) =>
        new() { Match = new CompatMatch { ProcessName = process, ClassName = cls }, Strategy = strategy };

    [Fact]
    public void CompatTable_searches_user_then_server_then_bundled_and_user_entries_add_and_remove()
    {
        var table = new CompatTable();
        // Bundled layer only: the terminal is forced to Clipboard, and an unlisted process gets
        // null, meaning no forced strategy.
        Assert.Equal("Clipboard", table.FindForcedStrategy("WindowsTerminal.exe", "", ""));
        Assert.Null(table.FindForcedStrategy("notepad.exe", "Edit", "Untitled"));

        table.LoadServerLayer("""{"version":1,"entries":[{"match":{"process_name":"WindowsTerminal.exe"},"strategy":"WmChar"}]}""");
        // The server layer overrides the bundled one, and process names match without regard to
        // case.
        Assert.Equal("WmChar", table.FindForcedStrategy("windowsterminal.EXE", "", ""));

        table.AddUserEntry(Entry("WindowsTerminal.exe", "SendInput"));
        table.AddUserEntry(Entry(null, "EditMsg", cls: "Edit"));
        // This differs from the first user entry only by case, so it replaces it, leaving two user
        // entries rather than three.
        table.AddUserEntry(Entry("windowsterminal.exe", "None"));
        Assert.Equal(2, table.User.Length);
        // Both user entries match here, and the process entry's "None" is returned, which is
        // distinct from a null result.
        Assert.Equal("None", table.FindForcedStrategy("WindowsTerminal.exe", "Edit", ""));

        // Removal is by process name, ignoring case, and the class-only entry stays.
        table.RemoveUserEntry("WINDOWSTERMINAL.EXE");
        Assert.Equal("EditMsg", table.FindForcedStrategy("WindowsTerminal.exe", "Edit", ""));
        // With no user match, lookup falls through to the server layer before the bundled one.
        Assert.Equal("WmChar", table.FindForcedStrategy("WindowsTerminal.exe", "Console", ""));
    }

    [Fact]
    public void Scrub_redacts_jwts_bearer_tokens_emails_and_six_digit_codes_only()
    {
        var scrubbed = ScrubbingLogger.Scrub(
            "auth eyJhbGciOi.eyJzdWIiOi.c2lnbmF0dXJl for jane.doe+x@mail.example, header Bearer abc.def-123, code 123456, order 1234567");

        Assert.Equal(
            "auth [JWT_REDACTED] for [EMAIL_REDACTED], header Bearer [TOKEN_REDACTED] code [OTP_REDACTED], order 1234567",
            scrubbed);
    }

    [Fact]
    public void ScrubbingLogger_hands_the_sink_no_raw_secret_in_an_exception_or_its_inner_exceptions()
    {
        var sink = new CapturingLogger();
        var log = new ScrubbingLogger(sink, "test");

        log.LogError(new InvalidOperationException("refresh failed for jane@mail.example"), "failed");
        // The secret is only in the inner exception, so scrubbing has to reach inner exceptions
        // too.
        log.LogError(new Exception("outer", new Exception("header Bearer abc123")), "failed");

        Assert.All(sink.Exceptions, ex => Assert.DoesNotContain("jane@mail.example", ex!.ToString()));
        Assert.DoesNotContain("abc123", sink.Exceptions[1]!.ToString());
        Assert.Contains("[EMAIL_REDACTED]", sink.Exceptions[0]!.ToString());
    }

    /// <summary>
    /// A sink that keeps only the exception of each call, so the test sees exactly what reached it.
    /// </summary>
    private sealed class CapturingLogger : ILogger
    {
        public List<Exception?> Exceptions { get; } = new();
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
        public bool IsEnabled(LogLevel logLevel) => true;
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter) =>
            Exceptions.Add(exception);
    }

    [Fact]
    public async Task LiveTranscript_joins_finals_replaces_partials_and_pumps_the_mixed_audio()
    {
        var mic = new FakeCapture();
        var mixer = new AudioMixer(mic, new FakeCapture());
        var streaming = new FakeStreaming();
        var live = new LiveTranscriptCoordinator(mixer, streaming);
        var updates = 0;
        live.TranscriptUpdated += (_, _) => updates++;

        Assert.True(await live.StartAsync("en-GB"));
        // 160 samples of 16-bit audio are 320 bytes, the amount the pump must forward.
        mic.Emit(Pcm.Constant(5, 160));
        await Pcm.Until(() => streaming.BytesSent == 320);

        // Partials replace one another; finals are trimmed and joined with one space, and an empty
        // final adds no text.
        streaming.Say("hel", false);
        streaming.Say("hello wor", false);
        Assert.Equal("hello wor", live.CurrentPartial);
        streaming.Say(" hello world ", true);
        streaming.Say("", true);
        streaming.Say("second", true);
        // A final clears the current partial.
        Assert.Equal("", live.CurrentPartial);

        Assert.Equal("hello world second", await live.StopAsync());
        Assert.True(streaming.Ended);
        // One update for each of the five Say calls, the empty final included.
        Assert.Equal(5, updates);
    }

    [Fact]
    public async Task LiveTranscript_raises_Error_when_the_pump_cannot_send_audio()
    {
        var mic = new FakeCapture();
        // Every send throws, so the pump's failure has to come out through Error.
        var streaming = new FakeStreaming { SendFailure = new IOException("socket reset") };
        var live = new LiveTranscriptCoordinator(new AudioMixer(mic, new FakeCapture()), streaming);
        string? error = null;
        live.Error += (_, message) => error = message;

        Assert.True(await live.StartAsync("en-GB"));
        mic.Emit(Pcm.Constant(5, 160));
        await Pcm.Until(() => error is not null);
        await live.StopAsync();
    }

    [Fact]
    public async Task StreamingTranscriber_decodes_a_character_split_across_two_frames()
    {
        // Port zero lets the OS pick a free port, and the listener is stopped so HttpListener can
        // bind that port.
        var port = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        port.Start();
        var url = $"127.0.0.1:{((System.Net.IPEndPoint)port.LocalEndpoint).Port}/";
        port.Stop();
        using var server = new System.Net.HttpListener();
        server.Prefixes.Add("http://" + url);
        server.Start();
        var serve = Task.Run(async () =>
        {
            var ws = (await (await server.GetContextAsync()).AcceptWebSocketAsync(null)).WebSocket;
            // Waits for one message from the client before sending the transcript.
            await ws.ReceiveAsync(new byte[4096], default);
            var message = System.Text.Encoding.UTF8.GetBytes("""{"type":"final","text":"café"}""");
            // The last three bytes are the second byte of é, the quote and the brace, so the cut
            // falls inside é.
            var split = message.Length - 3;
            await ws.SendAsync(message.AsMemory(0, split), System.Net.WebSockets.WebSocketMessageType.Text, false, default);
            await ws.SendAsync(message.AsMemory(split), System.Net.WebSockets.WebSocketMessageType.Text, true, default);
        });

        // The transcriber reads its endpoint from this variable; it is cleared in finally so other
        // tests do not inherit it.
        Environment.SetEnvironmentVariable("SYNEREN_WHISPER_URL", "ws://" + url + "transcribe/stream");
        try
        {
            await using var transcriber = new StreamingTranscriber(new FakeAuth(), NullLogger<StreamingTranscriber>.Instance);
            string? text = null;
            transcriber.TranscriptReceived += (_, e) => text = e.Text;
            Assert.True(await transcriber.ConnectAsync("en-GB"));
            await serve;
            await Pcm.Until(() => text is not null);
            Assert.Equal("café", text);
        }
        finally { Environment.SetEnvironmentVariable("SYNEREN_WHISPER_URL", null); }
    }

    private sealed class FakeStreaming : IStreamingTranscriber
    {
        public int BytesSent;
        public bool Ended;
        public Exception? SendFailure;
        public bool IsConnected => true;
        public event EventHandler<StreamingTranscriptEvent>? TranscriptReceived;
        /// <summary>
        /// StreamError is never raised, so added handlers are discarded.
        /// </summary>
        public event EventHandler<string>? StreamError { add { } remove { } }
        public Task<bool> ConnectAsync(string language, CancellationToken ct = default) => Task.FromResult(true);
        public Task SendAudioAsync(ReadOnlyMemory<byte> pcm16, CancellationToken ct = default)
        {
            if (SendFailure is not null) throw SendFailure;
            // Interlocked, because the pump can add from another thread while the test polls.
            Interlocked.Add(ref BytesSent, pcm16.Length);
            return Task.CompletedTask;
        }
        public Task EndStreamAsync(CancellationToken ct = default) { Ended = true; return Task.CompletedTask; }
        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
        public void Say(string text, bool final) => TranscriptReceived?.Invoke(this, new StreamingTranscriptEvent(text, final));
    }
}
