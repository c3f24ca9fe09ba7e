using Microsoft.Extensions.Logging;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using SyneRen.Core.Interfaces;

namespace SyneRen.Core.Audio;

/// <summary>
/// Shared body of <see cref="MicCapture"/> and <see cref="LoopbackCapture"/>: opens a WASAPI
/// device in Start, converts what it delivers to 16 kHz mono PCM16 and raises DataAvailable
/// and LevelChanged. When the device fails to open or is lost, LastOpenError says why and it is
/// reopened every two seconds until Stop.
/// </summary>
public abstract class WasapiAudioCapture : IAudioCapture
{
    private static readonly TimeSpan RetryInterval = TimeSpan.FromSeconds(2);

    private readonly ILogger _log;
    private readonly object _lock = new();
    private IWaveIn? _device;
    private Pcm16MonoConverter? _converter;
    private Timer? _retry;
    private bool _wanted;
    private volatile bool _capturing;
    private volatile bool _reconnecting;

    protected WasapiAudioCapture(ILogger log) => _log = log;

    public bool IsCapturing => _capturing;
    public bool IsReconnecting => _reconnecting;
    public double Level { get; private set; }
    public string? LastOpenError { get; private set; }

    public event EventHandler<byte[]>? DataAvailable;
    public event EventHandler<double>? LevelChanged;

    /// <summary>Creates the NAudio capture for this device; called on each open attempt.</summary>
    protected abstract IWaveIn CreateDevice();

    public void Start()
    {
        lock (_lock)
        {
            if (_wanted) return;
            _wanted = true;
            Open();
        }
    }

    public void Stop()
    {
        lock (_lock)
        {
            _wanted = false;
            _retry?.Dispose();
            _retry = null;
            _reconnecting = false;
            _capturing = false;
            CloseDevice();
        }
    }

    public void Dispose() => Stop();

    // Called under _lock.
    private void Open()
    {
        IWaveIn? device = null;
        try
        {
            device = CreateDevice();
            _converter = new Pcm16MonoConverter(device.WaveFormat);
            device.DataAvailable += OnDeviceData;
            device.RecordingStopped += OnDeviceStopped;
            device.StartRecording();
            _device = device;
            _capturing = true;
            _reconnecting = false;
            LastOpenError = null;
            _retry?.Dispose();
            _retry = null;
        }
        catch (Exception ex)
        {
            try { device?.Dispose(); } catch { /* half-open device */ }
            _log.LogWarning(ex, "{Capture}: device failed to open", GetType().Name);
            Lost(ex.Message);
        }
    }

    // Called under _lock.
    private void Lost(string reason)
    {
        LastOpenError = reason;
        _capturing = false;
        _reconnecting = true;
        _retry ??= new Timer(_ =>
        {
            lock (_lock)
                if (_wanted && !_capturing) Open();
        }, null, RetryInterval, RetryInterval);
    }

    // Called under _lock.
    private void CloseDevice()
    {
        var device = _device;
        _device = null;
        if (device is null) return;
        device.DataAvailable -= OnDeviceData;
        device.RecordingStopped -= OnDeviceStopped;
        try { device.StopRecording(); } catch { /* already stopped */ }
        device.Dispose();
    }

    private void OnDeviceData(object? sender, WaveInEventArgs e)
    {
        var converter = _converter;
        if (converter is null || e.BytesRecorded == 0) return;
        var pcm = converter.Convert(e.Buffer, e.BytesRecorded);
        if (pcm.Length == 0) return;
        Level = MicCapture.ComputeRms(pcm);
        DataAvailable?.Invoke(this, pcm);
        LevelChanged?.Invoke(this, Level);
    }

    private void OnDeviceStopped(object? sender, StoppedEventArgs e)
    {
        if (e.Exception is null) return;
        _log.LogWarning(e.Exception, "{Capture}: device lost", GetType().Name);
        lock (_lock)
        {
            if (!_wanted || !ReferenceEquals(sender, _device)) return;
            CloseDevice();
            Lost(e.Exception.Message);
        }
    }
}

/// <summary>Converts a device's own format to 16 kHz mono 16-bit PCM as buffers arrive.</summary>
internal sealed class Pcm16MonoConverter
{
    private readonly BufferedWaveProvider _input;
    private readonly IWaveProvider _output;
    private readonly byte[] _chunk = new byte[8192];

    public Pcm16MonoConverter(WaveFormat source)
    {
        // WASAPI mix formats are WAVE_FORMAT_EXTENSIBLE, which NAudio's converters don't read.
        if (source is WaveFormatExtensible extensible) source = extensible.ToStandardWaveFormat();
        _input = new BufferedWaveProvider(source) { DiscardOnBufferOverflow = true, ReadFully = false };
        ISampleProvider samples = _input.ToSampleProvider();
        if (source.Channels == 2) samples = samples.ToMono();
        else if (source.Channels > 2) samples = new MultiplexingSampleProvider(new[] { samples }, 1);
        if (source.SampleRate != 16000) samples = new WdlResamplingSampleProvider(samples, 16000);
        _output = new SampleToWaveProvider16(samples);
    }

    public byte[] Convert(byte[] buffer, int count)
    {
        _input.AddSamples(buffer, 0, count);
        using var result = new MemoryStream();
        int read;
        while ((read = _output.Read(_chunk, 0, _chunk.Length)) > 0)
            result.Write(_chunk, 0, read);
        return result.ToArray();
    }
}
