/*
 * Streams live PCM16 audio for transcription: ConnectAsync opens a session for a language,
 * SendAudioAsync feeds the audio, EndStreamAsync finishes it, and transcripts or errors arrive as
 * events.
 */
using SyneRen.Core.Relay;

namespace SyneRen.Core.Interfaces;

public interface IStreamingTranscriber : IAsyncDisposable
{
    bool IsConnected { get; }
    event EventHandler<StreamingTranscriptEvent>? TranscriptReceived;
    event EventHandler<string>? StreamError;
    Task<bool> ConnectAsync(string language, CancellationToken ct = default);
    Task SendAudioAsync(ReadOnlyMemory<byte> pcm16, CancellationToken ct = default);
    Task EndStreamAsync(CancellationToken ct = default);
}
