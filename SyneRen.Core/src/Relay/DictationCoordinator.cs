using Microsoft.Extensions.Logging;
using SyneRen.Core.Audio;
using SyneRen.Core.History;
using SyneRen.Core.Injection;
using SyneRen.Core.Interfaces;

namespace SyneRen.Core.Relay
{
    /// <summary>
    /// Orchestrates the full dictation pipeline:
    /// hotkey → audio capture → transcription → text injection → usage increment.
    /// </summary>
    public sealed class DictationCoordinator : IDisposable
    {
        private readonly IGlobalHook              _hook;
        private readonly IAudioCapture            _capture;
        private readonly IBatchTranscriber        _transcriber;
        private readonly IInjectionEngine         _injection;
        private readonly IUsageClient             _usage;
        private readonly ITranscriptionHistory    _history;
        private readonly ILogger<DictationCoordinator> _log;

        private readonly EventHandler<nint>  _onRecordingStarted;
        private readonly EventHandler        _onRecordingStopped;
        private readonly EventHandler        _onRecordingCancelled;
        private readonly EventHandler<byte[]> _onAudioFrame;

        /// <summary>
        /// Raised on the thread-pool thread when a transcription fails. Carries a fixed
        /// reason code so the UI can map it to the correct toast without the coordinator
        /// knowing about the UI layer:
        ///   "upgrade_required" — client build too old; app must update
        ///   "timeout"          — transient timeout; user should simply retry
        ///   "server_error"     — unexpected server error
        /// Not raised when the session expired ("reauth_required").
        /// </summary>
        public event EventHandler<string>? TranscriptionFailed;

        // The hwnd captured at key-press time.  By the time OnRecordingStopped fires the
        // user may have switched windows, so we must read the value that the hook recorded
        // on key-down, not call GetForegroundWindow() again.
        private nint _pressHwnd;

        // Tracks whether we are inside a recording window (between RecordingStarted and
        // RecordingStopped or RecordingCancelled).  Audio frames that arrive outside that
        // window are discarded.
        private volatile bool _isRecording;

        // The mic-unavailable message reported at the last key-down, repeated at its key-up.
        private string? _startError;

        // PCM16 frames captured since the last RecordingStarted event.
        private readonly List<byte[]> _frames = new();
        private readonly object _frameLock = new();

        public DictationCoordinator(
            IGlobalHook                     hook,
            IAudioCapture                   capture,
            IBatchTranscriber               transcriber,
            IInjectionEngine                injection,
            IUsageClient                    usage,
            ITranscriptionHistory           history,
            ILogger<DictationCoordinator>   log)
        {
            _hook        = hook;
            _capture     = capture;
            _transcriber = transcriber;
            _injection   = injection;
            _usage       = usage;
            _history     = history;
            _log         = log;

            // The delegates are cached in fields so Dispose can unsubscribe the exact same
            // instances that were subscribed.
            _onRecordingStarted = OnRecordingStarted;
            _onRecordingStopped = OnRecordingStopped;
            _onRecordingCancelled = OnRecordingCancelled;
            _onAudioFrame       = OnAudioFrame;

            // Wire capture → frame buffer
            _capture.DataAvailable += _onAudioFrame;
            // Capture starts here and keeps running between presses; frames outside a recording
            // window are dropped by OnAudioFrame rather than by stopping the device.
            _capture.Start();

            // Wire hook → coordinator
            _hook.RecordingStarted += _onRecordingStarted;
            _hook.RecordingStopped += _onRecordingStopped;
            _hook.RecordingCancelled += _onRecordingCancelled;
        }

        // ------------------------------------------------------------------
        // Hook event handlers
        // ------------------------------------------------------------------

        private void OnRecordingStarted(object? sender, nint hwnd)
        {
            // The mic is in the middle of reconnecting — it cannot deliver frames yet.
            // Surface a specific message — different from "no speech" — and skip
            // the recording window entirely.
            if (!_capture.IsCapturing && _capture.IsReconnecting)
            {
                // An empty or null open error falls through to the generic privacy-settings
                // message.
                var diag = _capture.LastOpenError;
                string micMsg = diag is { Length: > 0 }
                    ? $"Mic unavailable: {_capture.LastOpenError}"
                    : "Mic unavailable — check Windows Settings → Privacy → Microphone";
                _log.LogWarning("DictationCoordinator: mic is reconnecting on keydown — {Msg}", micMsg);
                _hook.NotifyTranscriptionError(micMsg);
                // Returning here leaves _isRecording false, so the following RecordingStopped sees
                // no frames and reports this message again rather than a generic "no audio" one.
                _startError = micMsg;
                return;
            }

            // Capture was stopped (not reconnecting) — restart it before opening the window.
            if (!_capture.IsCapturing && !_capture.IsReconnecting)
            {
                _log.LogInformation("DictationCoordinator: mic was stopped (meeting mode?) — restarting");
                // Start is called before the window opens, but frames may still arrive late, so an
                // early release can yield an empty buffer.
                _capture.Start();
            }

            _startError = null;
            // Drain the frame buffer and open the window.
            lock (_frameLock)
            {
                // All three fields change under the lock so a frame arriving concurrently can't
                // land in the buffer before it is cleared for this press.
                _pressHwnd   = hwnd;
                _frames.Clear();
                _isRecording = true;
            }
            _log.LogInformation("DictationCoordinator: recording window opened (IsCapturing={Cap})", _capture.IsCapturing);
        }

        private void OnRecordingStopped(object? sender, EventArgs e)
        {
            byte[] pcm16;
            nint   hwnd;
            int    frames;

            lock (_frameLock)
            {
                // Clearing the flag inside the lock means any frame already past the volatile
                // check is either included here or added after the clear and discarded at the next
                // press.
                _isRecording = false;
                frames = _frames.Count;
                // Frames are concatenated in arrival order; e.g. three 3200-byte frames give one
                // 9600-byte buffer.
                pcm16  = frames > 0
                    ? _frames.SelectMany(f => f).ToArray()
                    : Array.Empty<byte>();
                hwnd   = _pressHwnd;
                _frames.Clear();
            }

            _log.LogInformation("DictationCoordinator: recording window closed — {N} frames = {Total} bytes",
                frames, pcm16.Length);

            if (pcm16.Length == 0)
            {
                // No audio arrived — mic not open or never gave us a frame.
                // LastOpenError carries the error from the last failed open attempt
                // so we can show a precise message rather than the generic fallback.
                var diag = _capture.LastOpenError;
                string msg = _startError ?? (diag is { Length: > 0 }
                    ? $"No audio — mic failed to open: {_capture.LastOpenError}"
                    : "No audio captured — check Windows Settings → Privacy → Microphone");
                _log.LogWarning(
                    "DictationCoordinator: no audio captured (IsCapturing={Cap}, IsReconnecting={Recon}, LastError={Err})",
                    _capture.IsCapturing, _capture.IsReconnecting, _capture.LastOpenError ?? "none");
                _hook.NotifyTranscriptionError(msg);
                return;
            }

            // Silence gate: if the audio is essentially zero (< 0.002 RMS) the mic is muted
            // or gain is set so low that the speech is buried in noise floor.
            // Skip the backend call and tell the user immediately instead.
            double rms = MicCapture.ComputeRms(pcm16);
            // RMS is compared against 0.002, the threshold below which the audio is treated as
            // muted rather than sent to the backend.
            if (rms < 0.002)
            {
                _log.LogWarning("DictationCoordinator: audio is silent (RMS={Rms:F4}) — mic may be muted or wrong device selected", rms);
                _hook.NotifyTranscriptionError("Mic is silent — check volume levels or select the correct microphone");
                return;
            }

            // Duration assumes 16 kHz mono PCM16 at 2 bytes per sample; e.g. 64000 bytes logs as
            // 2.0 s.
            _log.LogInformation("DictationCoordinator: sending {Bytes} bytes PCM16, RMS={Rms:F3}, duration={Duration:F1}s",
                pcm16.Length, rms, pcm16.Length / (16000.0 * 2));

            // Fire-and-forget the async pipeline on a thread-pool thread.
            // DictationCoordinator owns the lambda so it is safe to discard the Task.
            _ = TranscribeAndInjectAsync(pcm16, hwnd).ContinueWith(t =>
            {
                if (t.IsFaulted || t.IsCanceled)
                {
                    // NotifyInjectionComplete with empty names is used as the signal to clear the
                    // "transcribing" state.
                    _log.LogError(t.Exception, "DictationCoordinator: unhandled error in transcription pipeline");
                    // Clear "transcribing" toast if the pipeline threw unexpectedly.
                    _hook.NotifyInjectionComplete(string.Empty, string.Empty);
                }
            }, TaskScheduler.Default);
        }

        private void OnRecordingCancelled(object? sender, EventArgs e)
        {
            // A tap or Cancel() closes the window with nothing transcribed.
            lock (_frameLock)
            {
                _isRecording = false;
                _frames.Clear();
            }
            _log.LogInformation("DictationCoordinator: recording window cancelled");
        }

        private void OnAudioFrame(object? sender, byte[] frame)
        {
            // Cheap unlocked check to drop frames between presses; the lock below still guards the
            // list itself.
            if (!_isRecording) return;

            lock (_frameLock)
            {
                bool first = _frames.Count == 0;
                _frames.Add(frame);
                if (first)
                    _log.LogInformation("DictationCoordinator: first audio frame received ({Bytes} bytes)", frame.Length);
            }
        }

        // ------------------------------------------------------------------
        // Async pipeline
        // ------------------------------------------------------------------

        private async Task TranscribeAndInjectAsync(byte[] pcm16, nint hwnd)
        {
            TranscriptionResult result;
            try
            {
                // Only TranscriptionException is handled here; any other exception faults the task
                // and is handled by the continuation in OnRecordingStopped.
                result = await _transcriber.TranscribeAsync(pcm16);
            }
            catch (TranscriptionException ex)
            {
                _log.LogWarning("DictationCoordinator: transcription failed — {Reason}", ex.Message);

                // Map reason code to what the UI layer needs.
                string failureType = ex.Message switch
                {
                    "reauth_required"  => "reauth_required",
                    "upgrade_required" => "upgrade_required",
                    "timeout"          => "timeout",
                    _                  => "server_error",
                };

                // Session expiry is deliberately kept off TranscriptionFailed; only the other
                // three codes reach subscribers.
                if (failureType != "reauth_required")
                    TranscriptionFailed?.Invoke(this, failureType);

                // Clear "Transcribing…" toast or surface the right message to the user.
                // Auth/upgrade errors are terminal — no error toast needed (the app handles it).
                // Timeout is transient — show an informative toast so the user knows to retry.
                switch (failureType)
                {
                    case "reauth_required":
                        _hook.NotifyInjectionComplete(string.Empty, string.Empty);
                        break;
                    case "upgrade_required":
                        _hook.NotifyInjectionComplete(string.Empty, string.Empty);
                        break;
                    case "timeout":
                        _hook.NotifyTranscriptionError("Transcription timed out — server may be slow, try again");
                        break;
                    default:
                        // Unknown codes are mapped to "server_error" for the event, but the raw
                        // message is still shown in the toast.
                        _hook.NotifyTranscriptionError($"Transcription error ({ex.Message}) — check connection");
                        break;
                }
                return;
            }

            // A whitespace-only transcript counts as no speech and never reaches injection, usage
            // or history.
            if (string.IsNullOrWhiteSpace(result.Transcript))
            {
                _log.LogInformation("DictationCoordinator: empty transcript returned — no speech detected");
                _hook.NotifyTranscriptionError("No speech detected — speak clearly and try again");
                return;
            }

            // Injection targets the window captured at key-down, not the one focused now.
            var injectionResult = await _injection.InjectAsync(result.Transcript, hwnd);

            // Update the floating overlay with the injection outcome.
            _hook.NotifyInjectionComplete(injectionResult.ProcessName, injectionResult.StrategyUsed);

            // Only count words and write history when the text actually landed in the app.
            if (injectionResult.Outcome == InjectionOutcome.Success && result.Words > 0)
            {
                // Usage and history are isolated in separate try blocks so a failure in one never
                // blocks the other or the already-completed injection.
                try
                {
                    await _usage.IncrementWordsAsync(result.Words);
                }
                catch (Exception ex)
                {
                    _log.LogWarning(ex, "DictationCoordinator: usage increment failed (non-fatal)");
                }

                try
                {
                    await _history.AppendAsync(new TranscriptionEntry(DateTimeOffset.Now, result.Transcript, result.Words));
                }
                catch (Exception ex)
                {
                    _log.LogWarning(ex, "DictationCoordinator: history append failed (non-fatal)");
                }
            }
        }

        public void Dispose()
        {
            _hook.RecordingStarted -= _onRecordingStarted;
            _hook.RecordingStopped -= _onRecordingStopped;
            _hook.RecordingCancelled -= _onRecordingCancelled;
            _capture.DataAvailable -= _onAudioFrame;
            // Unsubscribing before Stop ensures no late frame or hook event reaches a disposed
            // coordinator's handlers.
            _capture.Stop();
        }
    }
}
