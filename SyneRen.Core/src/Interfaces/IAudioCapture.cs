namespace SyneRen.Core.Interfaces;

/// <summary>
/// A capture device delivering 16 kHz mono 16-bit PCM in DataAvailable and the RMS of each
/// buffer (0..1) in Level and LevelChanged.
/// </summary>
public interface IAudioCapture : IDisposable
{
    bool IsCapturing { get; }
    bool IsReconnecting { get; }
    double Level { get; }
    string? LastOpenError { get; }
    event EventHandler<byte[]>? DataAvailable;
    event EventHandler<double>? LevelChanged;
    void Start();
    void Stop();
}
