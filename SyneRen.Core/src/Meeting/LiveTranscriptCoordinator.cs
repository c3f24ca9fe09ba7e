using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using SyneRen.Core.Audio;
using SyneRen.Core.Interfaces;
using SyneRen.Core.Relay;

namespace SyneRen.Core.Meeting;

/// <summary>
/// Glues <see cref="AudioMixer"/> + <see cref="IStreamingTranscriber"/> for one
/// live-meeting recording session.
///
/// Lifecycle (host owns it; one instance per recording cycle):
///  1. <see cref="StartAsync"/> connects the WebSocket and starts the audio pump.
///  2. <see cref="TranscriptUpdated"/> events stream <see cref="CommittedTranscript"/> + the
///     current <see cref="CurrentPartial"/> value as whisper emits.
///  3. <see cref="StopAsync"/> sends the end-of-stream sentinel, waits for the server-side
///     flush, and returns the final committed transcript.
///
/// On any mid-stream error the coordinator surfaces the message via
/// <see cref="Error"/> so the host UI can flip to batch fallback, and leaves the mixer
/// running so the host's recording still completes successfully.
/// </summary>
public sealed class LiveTranscriptCoordinator : IAsyncDisposable
{
    private readonly AudioMixer _mixer;
    private readonly IStreamingTranscriber _transcriber;
    private readonly ILogger _log;

    /// <summary>
    /// Guards _committed and _partial, which are written from the transcriber's receive thread and
    /// read by the UI through the properties.
    /// </summary>
    private readonly object _textLock = new();
    private readonly System.Text.StringBuilder _committed = new();
    private string _partial = "";

    private CancellationTokenSource? _cts;
    private Task? _pumpTask;
    private DateTimeOffset _startedAt;

    /// <summary>Concatenation of every received <c>final</c> event, joined by single spaces.</summary>
    public string CommittedTranscript
    {
        get { lock (_textLock) return _committed.ToString(); }
    }

    /// <summary>The still-evolving partial text, or empty string when no partial is in flight.</summary>
    public string CurrentPartial
    {
        get { lock (_textLock) return _partial; }
    }

    /// <summary>
    /// _startedAt is only set after a successful connect, so the elapsed time stays at zero for a
    /// session that never started.
    /// </summary>
    public TimeSpan Elapsed => _startedAt == default ? TimeSpan.Zero : DateTimeOffset.UtcNow - _startedAt;

    public event EventHandler? TranscriptUpdated;
    public event EventHandler<string>? Error;

    public LiveTranscriptCoordinator(
        AudioMixer mixer,
        IStreamingTranscriber transcriber,
        ILogger<LiveTranscriptCoordinator>? log = null)
    {
        _mixer = mixer;
        _transcriber = transcriber;
        _log = (ILogger?)log ?? NullLogger.Instance;
    }

    /// <summary>
    /// Connect to whisper and start the audio pump. Returns <c>false</c> if the WebSocket
    /// couldn't be opened (offline, expired JWT, whisper rate limit) — the caller should
    /// fall back to batch transcription rather than treat this as fatal.
    /// </summary>
    public async Task<bool> StartAsync(string language, CancellationToken ct = default)
    {
        // Handlers are attached before connecting so that no server frame arriving straight after
        // connect is missed; they are detached again on failure so a retry does not subscribe
        // twice.
        _transcriber.TranscriptReceived += OnTranscript;
        _transcriber.StreamError += OnStreamError;

        var connected = await _transcriber.ConnectAsync(language, ct).ConfigureAwait(false);
        if (!connected)
        {
            _transcriber.TranscriptReceived -= OnTranscript;
            _transcriber.StreamError -= OnStreamError;
            return false;
        }

        _startedAt = DateTimeOffset.UtcNow;
        _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        _pumpTask = Task.Run(() => PumpAsync(_cts.Token));
        return true;
    }

    private async Task PumpAsync(CancellationToken ct)
    {
        try
        {
            await foreach (var pcm in _mixer.GetFramesAsync(ct).ConfigureAwait(false))
            {
                await _transcriber.SendAudioAsync(pcm, ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) { /* normal shutdown */ }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "LiveTranscriptCoordinator: audio pump ended on error");
            Error?.Invoke(this, ex.Message);
        }
    }

    /// <summary>
    /// Stop the audio pump, send the end-of-stream sentinel to whisper, and return the
    /// final committed transcript. Awaits up to 3s for the server to flush the last
    /// segment; if the socket is already gone, returns whatever's been committed so far.
    /// </summary>
    public async Task<string> StopAsync(CancellationToken ct = default)
    {
        // The pump is stopped first so no audio frame can be sent after the end_stream sentinel.
        try { _cts?.Cancel(); } catch { }

        // Wait briefly for the pump to drain — bounded so a stuck mixer can't hang shutdown.
        if (_pumpTask is not null)
        {
            try { await _pumpTask.WaitAsync(TimeSpan.FromSeconds(2)).ConfigureAwait(false); }
            catch { /* timed out — proceed anyway */ }
        }

        // The handlers stay attached through this call, so any final segments flushed during the
        // 3-second drain still reach _committed before the handlers are detached and the result is
        // returned.
        try { await _transcriber.EndStreamAsync(ct).ConfigureAwait(false); }
        catch (Exception ex) { _log.LogDebug(ex, "LiveTranscriptCoordinator: end stream failed (ignored)"); }

        // Detach handlers — the session is over and we want subsequent StartAsync() to wire fresh ones.
        _transcriber.TranscriptReceived -= OnTranscript;
        _transcriber.StreamError -= OnStreamError;
        return CommittedTranscript;
    }

    private void OnTranscript(object? sender, StreamingTranscriptEvent e)
    {
        lock (_textLock)
        {
            if (e.IsFinal)
            {
                var trimmed = e.Text.Trim();
                if (trimmed.Length > 0)
                {
                    // A single space is added only between non-empty segments. For example, finals
                    // " hi " then "" then "there" give "hi there".
                    if (_committed.Length > 0) _committed.Append(' ');
                    _committed.Append(trimmed);
                }
                _partial = "";
            }
            else
            {
                // A partial replaces the previous partial rather than appending to it; each
                // partial holds the whole in-flight text.
                _partial = e.Text;
            }
        }
        // Raised outside the lock so that handlers reading CommittedTranscript or CurrentPartial
        // cannot deadlock against this thread.
        TranscriptUpdated?.Invoke(this, EventArgs.Empty);
    }

    private void OnStreamError(object? sender, string message) =>
        Error?.Invoke(this, message);

    public async ValueTask DisposeAsync()
    {
        // SAFETY NET — if the host forgot to StopAsync, swallow it here rather than
        // leaking the WebSocket + pump task.
        try { _cts?.Cancel(); } catch { }
        if (_pumpTask is not null)
        {
            try { await _pumpTask.WaitAsync(TimeSpan.FromSeconds(1)).ConfigureAwait(false); }
            catch { }
        }
        _transcriber.TranscriptReceived -= OnTranscript;
        _transcriber.StreamError -= OnStreamError;
        _cts?.Dispose();
        _cts = null;
        _pumpTask = null;
        // The coordinator disposes the transcriber, so the transcriber must not be shared with a
        // later coordinator instance.
        await _transcriber.DisposeAsync().ConfigureAwait(false);
    }
}
