using NAudio.Wave;
using SyneRen.Core.Audio;

namespace SyneRen.Core.Tests;

public class AudioTests
{
    [Fact]
    public void ComputeRms_is_zero_for_silence_and_amplitude_over_root_two_for_a_tone()
    {
        Assert.Equal(0, MicCapture.ComputeRms(new byte[3200]));

        var tone = new byte[3200];
        for (int i = 0; i < 1600; i++)
            BitConverter.TryWriteBytes(tone.AsSpan(i * 2), (short)(16384 * Math.Sin(2 * Math.PI * 440 * i / 16000.0)));
        Assert.Equal(0.5 / Math.Sqrt(2), MicCapture.ComputeRms(tone), 3);
    }

    [Fact]
    public void Converter_turns_a_48kHz_stereo_float_device_format_into_16kHz_mono_pcm16()
    {
        var converter = new Pcm16MonoConverter(new WaveFormatExtensible(48000, 32, 2));
        var input = new byte[4800 * 2 * 4];
        for (int i = 0; i < 4800 * 2; i++) BitConverter.TryWriteBytes(input.AsSpan(i * 4), 0.25f);

        var output = Pcm.Samples(converter.Convert(input, input.Length));

        Assert.InRange(output.Length, 1400, 1600);
        Assert.InRange(output[^1], 8000, 8400);
    }

    [Fact]
    public async Task Mixer_sums_queued_loopback_into_mic_frames_clips_and_writes_the_wav()
    {
        var mic = new FakeCapture();
        var loopback = new FakeCapture();
        var wav = Path.Combine(Path.GetTempPath(), $"mix-{Guid.NewGuid():N}.wav");
        var mixer = new AudioMixer(mic, loopback, wav);
        var frames = mixer.GetFramesAsync(default).GetAsyncEnumerator();

        loopback.Emit(Pcm.Constant(30000, 2));
        mic.Emit(Pcm.Constant(1000, 4));   // only two loopback samples queued
        mic.Emit(Pcm.Constant(10, 2));     // loopback missing: the mic alone

        Assert.True(await frames.MoveNextAsync());
        Assert.Equal(new short[] { 31000, 31000, 1000, 1000 }, Pcm.Samples(frames.Current));
        Assert.True(await frames.MoveNextAsync());
        Assert.Equal(new short[] { 10, 10 }, Pcm.Samples(frames.Current));

        loopback.Emit(Pcm.Constant(30000, 1));
        mic.Emit(Pcm.Constant(30000, 1));
        Assert.True(await frames.MoveNextAsync());
        Assert.Equal(new short[] { short.MaxValue }, Pcm.Samples(frames.Current));

        mixer.Stop();
        Assert.False(await frames.MoveNextAsync());
        using (var reader = new WaveFileReader(wav))
        {
            Assert.Equal(16000, reader.WaveFormat.SampleRate);
            Assert.Equal(7 * 2, reader.Length);
        }
        File.Delete(wav);
    }
}
