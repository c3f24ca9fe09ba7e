using System.Net;
using System.Net.Http;

namespace SyneRen.Core.Meeting;

/// <summary>
/// HttpContent that streams a <see cref="Stream"/> in fixed-size chunks and reports
/// the running number of bytes sent.
///
/// The content length is captured once at construction and reported unchanged from
/// <c>TryComputeLength</c>, so it stays stable for the whole request.
/// </summary>
internal sealed class ProgressStreamContent : HttpContent
{
    private readonly Stream _source;
    private readonly long _contentLength;
    private readonly IProgress<long>? _progress;
    private const int ChunkBytes = 64 * 1024;

    /// <summary>
    /// <paramref name="contentLength"/> must be the stream's true size at the moment
    /// this content is constructed and must remain stable until the request body has
    /// been fully read.
    /// </summary>
    internal ProgressStreamContent(Stream source, long contentLength, IProgress<long>? progress = null)
    {
        _source = source;
        _contentLength = contentLength;
        _progress = progress;
    }

    protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context)
    {
        // A fresh 64 KB buffer per serialization; reading starts at the source's current position,
        // which is not rewound.
        var buffer = new byte[ChunkBytes];
        long sent = 0;
        int read;
        // Stops only when a read returns zero, so a source longer than the declared length sends
        // extra bytes.
        while ((read = await _source.ReadAsync(buffer, 0, ChunkBytes).ConfigureAwait(false)) > 0)
        {
            await stream.WriteAsync(buffer, 0, read).ConfigureAwait(false);
            sent += read;
            // Reports the running total, not the chunk size: a 150 KB stream reports 65536,
            // 131072, then 153600.
            _progress?.Report(sent);
        }
    }

    protected override bool TryComputeLength(out long length)
    {
        // Always returns true so the request carries a fixed Content-Length instead of chunked
        // transfer encoding.
        length = _contentLength;
        return true;
    }
}
