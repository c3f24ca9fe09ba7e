using Microsoft.Extensions.Logging;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace SyneRen.Core.Audio;

/// <summary>The default microphone over WASAPI, as 16 kHz mono PCM16.</summary>
public sealed class MicCapture : WasapiAudioCapture
{
    public MicCapture(ILogger<MicCapture> log) : base(log) { }

    protected override IWaveIn CreateDevice() => new WasapiCapture();

    /// <summary>RMS of 16-bit little-endian samples on a 0..1 scale; 0 for an empty buffer.</summary>
    public static double ComputeRms(byte[] pcm16)
    {
        int samples = pcm16.Length / 2;
        if (samples == 0) return 0;
        double sum = 0;
        for (int i = 0; i < samples; i++)
        {
            double s = BitConverter.ToInt16(pcm16, i * 2) / 32768.0;
            sum += s * s;
        }
        return Math.Sqrt(sum / samples);
    }
}
