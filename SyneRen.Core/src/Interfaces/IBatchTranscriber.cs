/*
 * Transcribes one whole recording of PCM16 audio in a single request.
 */
using SyneRen.Core.Relay;

namespace SyneRen.Core.Interfaces;

public interface IBatchTranscriber
{
    Task<TranscriptionResult> TranscribeAsync(byte[] pcm16, CancellationToken ct = default);
}
