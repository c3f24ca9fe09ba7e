using System.Threading.Channels;
using NAudio.Wave;
using SyneRen.Core.Interfaces;

namespace SyneRen.Core.Audio;

/// <summary>
/// Mixes a microphone and a loopback capture into one 16 kHz mono PCM16 stream. Each mic frame
/// is summed with whatever loopback audio is queued (loopback delivers nothing while the PC is
/// silent), clipped to 16 bits, written to the WAV file when one is given, and offered to
/// <see cref="GetFramesAsync"/>. Captures are started and stopped by the owner.
/// </summary>
public sealed class AudioMixer : IDisposable
{
    private readonly IAudioCapture _mic;
    private readonly IAudioCapture _loopback;
    private readonly object _lock = new();
    private readonly List<byte> _loopbackQueue = new();
    // Frames nobody reads are dropped oldest first, so the WAV never waits on a reader.
    private readonly Channel<byte[]> _frames = Channel.CreateBounded<byte[]>(
        new BoundedChannelOptions(256) { FullMode = BoundedChannelFullMode.DropOldest, SingleReader = true });
    private WaveFileWriter? _wav;
    private bool _stopped;

    public AudioMixer(IAudioCapture mic, IAudioCapture loopback, string? wavPath = null)
    {
        _mic = mic;
        _loopback = loopback;
        if (wavPath is not null) _wav = new WaveFileWriter(wavPath, new WaveFormat(16000, 16, 1));
        _mic.DataAvailable += OnMicData;
        _loopback.DataAvailable += OnLoopbackData;
    }

    /// <summary>The mixed frames as they are made, until <see cref="Stop"/>.</summary>
    public IAsyncEnumerable<byte[]> GetFramesAsync(CancellationToken ct) => _frames.Reader.ReadAllAsync(ct);

    private void OnLoopbackData(object? sender, byte[] pcm)
    {
        lock (_lock)
            if (!_stopped) _loopbackQueue.AddRange(pcm);
    }

    private void OnMicData(object? sender, byte[] pcm)
    {
        var mixed = new byte[pcm.Length & ~1];
        lock (_lock)
        {
            if (_stopped) return;
            int queued = Math.Min(mixed.Length, _loopbackQueue.Count & ~1);
            for (int i = 0; i < mixed.Length; i += 2)
            {
                int sum = BitConverter.ToInt16(pcm, i);
                if (i < queued) sum += (short)(_loopbackQueue[i] | (_loopbackQueue[i + 1] << 8));
                BitConverter.TryWriteBytes(mixed.AsSpan(i), (short)Math.Clamp(sum, short.MinValue, short.MaxValue));
            }
            _loopbackQueue.RemoveRange(0, queued);
            _wav?.Write(mixed, 0, mixed.Length);
        }
        _frames.Writer.TryWrite(mixed);
    }

    /// <summary>Stops mixing, completes the WAV file and ends <see cref="GetFramesAsync"/>.</summary>
    public void Stop()
    {
        lock (_lock)
        {
            if (_stopped) return;
            _stopped = true;
            _mic.DataAvailable -= OnMicData;
            _loopback.DataAvailable -= OnLoopbackData;
            _wav?.Dispose();
            _wav = null;
        }
        _frames.Writer.TryComplete();
    }

    public void Dispose() => Stop();
}
