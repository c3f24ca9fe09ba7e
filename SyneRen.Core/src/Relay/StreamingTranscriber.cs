using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using SyneRen.Core.Interfaces;

namespace SyneRen.Core.Relay;

/// <summary>
/// Live streaming WebSocket. Implements <see cref="IStreamingTranscriber"/> by
/// wrapping <see cref="ClientWebSocket"/> against the whisper host's
/// <c>/transcribe/stream</c> endpoint.
///
/// Wire protocol (current whisper release):
///   client → first text frame:    <c>{"type":"auth","bearer":"...","language":"..."}</c>
///           then repeated <em>binary</em> frames of raw int16 LE PCM @ 16 kHz mono.
///           final text frame:      <c>{"type":"end_stream"}</c>
///   client ← server text frames:   <c>{"type":"partial","text":"..."}</c>,
///                                  <c>{"type":"final","text":"..."}</c>,
///                                  <c>{"type":"error","message":"..."}</c>
///
/// Failure model — every recoverable state is exposed as an event instead of throwing:
///  * <see cref="StreamError"/> fires on read error / send error / server-sent error frame.
///  * <see cref="SendAudioAsync"/> quietly drops frames if the socket isn't OPEN anymore;
///    the host-side caller (<c>LiveTranscriptCoordinator</c>) decides whether to stop.
/// </summary>
public sealed class StreamingTranscriber : IStreamingTranscriber, IAsyncDisposable
{
    /// <summary>
    /// Used to fetch a fresh session for each ConnectAsync, so the bearer is read at connect time
    /// and never cached here.
    /// </summary>
    private readonly IAuthService _auth;
    private readonly ILogger<StreamingTranscriber> _log;
    private readonly HttpMessageInvoker? _invoker;

    private ClientWebSocket? _socket;
    private CancellationTokenSource? _receiveCts;
    /// <summary>
    /// Serialises every SendAsync on the socket, because ClientWebSocket allows only one
    /// outstanding send at a time and the audio pump and the auth or end_stream frames can send
    /// from different threads.
    /// </summary>
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    private Task? _receiveLoop;
    /// <summary>
    /// Written from the receive loop, the send path and dispose, and read by SendAudioAsync without
    /// a lock, so volatile keeps each thread seeing the latest value.
    /// </summary>
    private volatile bool _connected;

    public event EventHandler<StreamingTranscriptEvent>? TranscriptReceived;
    public event EventHandler<string>? StreamError;
    public bool IsConnected => _connected;

    /// <param name="invoker">
    /// Optional pre-built invoker so tests can inject a recorder instead of the
    /// real network. Production wiring passes none — the SDK falls back
    /// to <c>new SocketsHttpHandler()</c> internally, which is what we want.
    /// </param>
    public StreamingTranscriber(
        IAuthService auth,
        ILogger<StreamingTranscriber> log,
        HttpMessageInvoker? invoker = null)
    {
        _auth = auth;
        _log = log;
        _invoker = invoker;
    }

    /// <summary>
    /// Returns false instead of throwing when there is no session, the connect fails or times out,
    /// or the auth frame cannot be sent; in each case no socket is left behind.
    /// </summary>
    public async Task<bool> ConnectAsync(string language, CancellationToken ct = default)
    {
        // Drop any leftover socket from a previous session before opening a new one.
        await DisposeSocketAsync().ConfigureAwait(false);

        var session = await _auth.GetSessionAsync().ConfigureAwait(false);
        if (session is null || string.IsNullOrEmpty(session.Jwt))
        {
            _log.LogWarning("StreamingTranscriber: no session JWT — cannot open live stream");
            return false;
        }

        var ws = new ClientWebSocket();
        var uri = new Uri(Environment.GetEnvironmentVariable("SYNEREN_WHISPER_URL") ?? "wss://whisper.example/transcribe/stream");
        try
        {
            using var connectCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The connect is bounded at 8 seconds even if the caller's token never fires, so a
            // server that never answers gives a false result rather than a hang.
            connectCts.CancelAfter(TimeSpan.FromSeconds(8));
            if (_invoker is not null)
                await ws.ConnectAsync(uri, _invoker, connectCts.Token).ConfigureAwait(false);
            else
                await ws.ConnectAsync(uri, connectCts.Token).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "StreamingTranscriber: WebSocket connect failed");
            ws.Dispose();
            return false;
        }

        // The socket has to be stored before SendTextAsync runs, because SendTextAsync reads
        // _socket and returns without sending when it is null.
        _socket = ws;
        _connected = true;

        // Auth frame must be the very first text frame.
        var auth = JsonSerializer.Serialize(new Dictionary<string, string>
        {
            ["type"]     = "auth",
            ["bearer"]   = session.Jwt,
            ["language"] = string.IsNullOrWhiteSpace(language) ? "en-GB" : language,
        });
        try
        {
            // This is sent before the receive loop starts and before _socket is visible to audio
            // sends through a connected pump, so the auth frame is the first frame the server
            // gets.
            await SendTextAsync(auth, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "StreamingTranscriber: auth frame send failed");
            // Disposing here clears _socket and _connected, so a later SendAudioAsync drops its
            // frames instead of writing to an unauthenticated stream.
            await DisposeSocketAsync().ConfigureAwait(false);
            return false;
        }

        // Linked to the caller's token so that either that token or DisposeSocketAsync can stop
        // the loop; the source is owned here and disposed in DisposeSocketAsync.
        _receiveCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        _receiveLoop = Task.Run(() => ReceiveLoopAsync(_receiveCts.Token));
        _log.LogInformation("StreamingTranscriber: live stream connected ({Lang})", language);
        return true;
    }

    public async Task SendAudioAsync(ReadOnlyMemory<byte> pcm16, CancellationToken ct = default)
    {
        var s = _socket;
        // Checked before taking the lock so frames are dropped cheaply once the stream is down; a
        // socket that closes after this check still fails in SendAsync and is handled below.
        if (!_connected || s is null || s.State != WebSocketState.Open) return;
        await _sendLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await s.SendAsync(pcm16, WebSocketMessageType.Binary, endOfMessage: true, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Caller cancelled — quietly drop. The pump loop will stop on its next iteration.
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "StreamingTranscriber: audio frame send failed");
            // Cleared before raising the error so that further frames from the pump are dropped at
            // the early return instead of raising the error again.
            _connected = false;
            RaiseError("send_failed");
        }
        finally
        {
            _sendLock.Release();
        }
    }

    public async Task EndStreamAsync(CancellationToken ct = default)
    {
        var s = _socket;
        if (s is null) return;
        // Best-effort: send the sentinel frame. Whisper's contract says it'll flush a final
        // segment + close. If the socket is already gone, skip and let DisposeAsync clean up.
        try
        {
            if (s.State == WebSocketState.Open)
            {
                var sentinel = JsonSerializer.Serialize(new Dictionary<string, string> { ["type"] = "end_stream" });
                await SendTextAsync(sentinel, ct).ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "StreamingTranscriber: end_stream send failed (ignored)");
        }

        // Give the receive loop a moment to drain final segments before tearing down.
        var loop = _receiveLoop;
        if (loop is not null)
        {
            // The wait is bounded at 3 seconds; if the server never closes, this returns and the
            // loop keeps running until DisposeSocketAsync cancels it.
            try { await loop.WaitAsync(TimeSpan.FromSeconds(3)).ConfigureAwait(false); }
            catch { /* receive loop already exited */ }
        }
    }

    private async Task SendTextAsync(string json, CancellationToken ct)
    {
        var s = _socket;
        if (s is null) return;
        var bytes = Encoding.UTF8.GetBytes(json);
        await _sendLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await s.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, endOfMessage: true, ct).ConfigureAwait(false);
        }
        finally
        {
            _sendLock.Release();
        }
    }

    private async Task ReceiveLoopAsync(CancellationToken ct)
    {
        // The socket is captured once so the loop keeps reading the same instance even after
        // DisposeSocketAsync sets _socket to null.
        var s = _socket;
        if (s is null) return;
        var buffer = new byte[8192];
        var sb = new StringBuilder();
        // The decoder, reset for each message, keeps a character whose bytes straddle two reads whole.
        var decoder = Encoding.UTF8.GetDecoder();
        var chars = new char[Encoding.UTF8.GetMaxCharCount(buffer.Length)];

        try
        {
            while (!ct.IsCancellationRequested && s.State == WebSocketState.Open)
            {
                sb.Clear();
                decoder.Reset();
                WebSocketReceiveResult? result;
                do
                {
                    // A message longer than the 8192-byte buffer comes in several reads until
                    // EndOfMessage, and they are joined in sb.
                    result = await s.ReceiveAsync(new ArraySegment<byte>(buffer), ct).ConfigureAwait(false);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        _connected = false;
                        return;
                    }
                    if (result.MessageType == WebSocketMessageType.Text)
                        sb.Append(chars, 0, decoder.GetChars(buffer, 0, result.Count, chars, 0, result.EndOfMessage));
                    // Ignore binary frames from the server — whisper doesn't send them.
                } while (!result.EndOfMessage);

                if (sb.Length > 0) HandleServerMessage(sb.ToString());
            }
        }
        catch (OperationCanceledException) { /* normal shutdown */ }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "StreamingTranscriber: receive loop ended on error");
            RaiseError("receive_failed");
        }
        finally
        {
            // This runs on every exit path, including a server close, a cancel or an error, so
            // IsConnected is false once the loop has stopped.
            _connected = false;
        }
    }

    private void HandleServerMessage(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // A frame with no "type" or an unknown type is ignored without raising anything.
            if (!root.TryGetProperty("type", out var typeEl)) return;
            switch (typeEl.GetString())
            {
                case "partial":
                case "final":
                    // A partial or final frame that has no text still raises an event with empty
                    // text, so a final clears the pending partial.
                    var text = root.TryGetProperty("text", out var txt) ? (txt.GetString() ?? "") : "";
                    var isFinal = typeEl.GetString() == "final";
                    TranscriptReceived?.Invoke(this, new StreamingTranscriptEvent(text, isFinal));
                    break;
                case "error":
                    var msg = root.TryGetProperty("message", out var m) ? (m.GetString() ?? "error") : "error";
                    _log.LogWarning("StreamingTranscriber: server error: {Msg}", msg);
                    RaiseError(msg);
                    break;
            }
        }
        catch (JsonException)
        {
            // Ignore non-JSON frames (whisper only sends JSON, but defensive).
        }
    }

    private void RaiseError(string message) =>
        StreamError?.Invoke(this, message);

    public async ValueTask DisposeAsync()
    {
        await DisposeSocketAsync().ConfigureAwait(false);
    }

    private async Task DisposeSocketAsync()
    {
        _connected = false;
        // Cancelled before closing so the receive loop stops reading and does not race the close
        // handshake.
        try { _receiveCts?.Cancel(); } catch { /* already disposed */ }

        var s = _socket;
        // Cleared before any await so that concurrent senders see null and stop using a socket
        // that is being torn down.
        _socket = null;

        if (s is not null)
        {
            try
            {
                // CloseAsync is only valid in these two states; other states such as Aborted or
                // Closed go straight to Dispose.
                if (s.State == WebSocketState.Open || s.State == WebSocketState.CloseReceived)
                    await s.CloseAsync(WebSocketCloseStatus.NormalClosure, "client_done", CancellationToken.None).ConfigureAwait(false);
            }
            catch { /* socket already closed */ }
            s.Dispose();
        }

        _receiveCts?.Dispose();
        _receiveCts = null;
        _receiveLoop = null;
    }
}
