using Microsoft.Extensions.Logging;
using NAudio.Wave;

namespace SyneRen.Core.Audio;

/// <summary>What the PC plays (WASAPI loopback), as 16 kHz mono PCM16. Silent output delivers nothing.</summary>
public sealed class LoopbackCapture : WasapiAudioCapture
{
    public LoopbackCapture(ILogger<LoopbackCapture> log) : base(log) { }

    protected override IWaveIn CreateDevice() => new WasapiLoopbackCapture();
}
