using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using NAudio.Wave;
using SyneRen.Core.Interfaces;

namespace SyneRen.Core.Relay;

/// <summary>
/// Sends one dictation's 16 kHz mono PCM16 as a WAV to POST /api/v1/transcribe. Every failure is
/// a <see cref="TranscriptionException"/> whose message is the reason code DictationCoordinator
/// maps: "reauth_required", "upgrade_required", "timeout", or a short code such as "http_500".
/// </summary>
public sealed class BatchTranscriber : IBatchTranscriber
{
    private readonly IHttpClientFactory _factory;
    private readonly IAuthService _auth;
    private readonly ILogger<BatchTranscriber> _log;

    public BatchTranscriber(IHttpClientFactory factory, IAuthService auth, ILogger<BatchTranscriber> log)
    {
        _factory = factory;
        _auth    = auth;
        _log     = log;
    }

    public async Task<TranscriptionResult> TranscribeAsync(byte[] pcm16, CancellationToken ct = default)
    {
        // A missing session never reaches the network.
        var session = await _auth.GetSessionAsync().ConfigureAwait(false)
            ?? throw new TranscriptionException("reauth_required");

        using var http = _factory.CreateClient("syneren");
        var audio = new ByteArrayContent(ToWav(pcm16));
        audio.Headers.ContentType = new MediaTypeHeaderValue("audio/wav");
        using var multipart = new MultipartFormDataContent();
        multipart.Add(audio, "audio", "dictation.wav");

        using var req = new HttpRequestMessage(HttpMethod.Post, "/api/v1/transcribe") { Content = multipart };
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.Jwt);

        try
        {
            using var resp = await http.SendAsync(req, ct).ConfigureAwait(false);
            if (resp.StatusCode == HttpStatusCode.Unauthorized)
            {
                // Stale JWT: drop the session so the app asks for sign-in again.
                await _auth.InvalidateSessionAsync().ConfigureAwait(false);
                throw new TranscriptionException("reauth_required");
            }
            if (resp.StatusCode == HttpStatusCode.PaymentRequired)
                throw new TranscriptionException("upgrade_required");
            if (!resp.IsSuccessStatusCode)
            {
                _log.LogWarning("BatchTranscriber: server answered {Status}", (int)resp.StatusCode);
                throw new TranscriptionException($"http_{(int)resp.StatusCode}");
            }

            var dto = await resp.Content.ReadFromJsonAsync<TranscribeResponse>(ct).ConfigureAwait(false);
            // A null body or transcript reads as blank, which the coordinator reports as no speech.
            return new TranscriptionResult(dto?.Transcript ?? "", dto?.Words ?? 0);
        }
        catch (TaskCanceledException ex) when (!ct.IsCancellationRequested)
        {
            // HttpClient reports its own Timeout as a cancellation the caller did not ask for.
            throw new TranscriptionException("timeout", ex);
        }
        catch (HttpRequestException ex)
        {
            _log.LogWarning(ex, "BatchTranscriber: request failed");
            throw new TranscriptionException("network_error", ex);
        }
    }

    /// <summary>The PCM as a WAV file of 16 kHz mono 16-bit PCM.</summary>
    private static byte[] ToWav(byte[] pcm16)
    {
        var ms = new MemoryStream(44 + pcm16.Length);
        using (var wav = new WaveFileWriter(ms, new WaveFormat(16000, 16, 1)))
            wav.Write(pcm16, 0, pcm16.Length);
        // ToArray still works once the writer has closed the stream.
        return ms.ToArray();
    }

    private sealed record TranscribeResponse(
        [property: JsonPropertyName("transcript")] string? Transcript,
        [property: JsonPropertyName("words")]      int Words);
}
