/*
 * Checks the signal-processing layer on synthetic audio: generators, peak pyramids and live peaks,
 * spectrum analysis, time stretching, PCM conversion and metering. Buffers come from the local
 * Generate helper or from TestAudio's Sine. Zero-crossing counts, peaks and levels are then
 * compared with ranges worked out from frequency and duration.
 */
using EditorAudio.Dsp.Analysis;
using EditorAudio.Dsp.Conversion;
using EditorAudio.Dsp.Generators;
using EditorAudio.Dsp.Peaks;
using EditorAudio.Dsp.Spectral;
using static EditorAudio.Tests.TestAudio;

namespace EditorAudio.Tests.Dsp;

public class SignalTests
{
    private const int Rate = 48_000;

    /// <summary>
    /// Writes frames/Rate seconds into the passed dictionary, so 48,000 frames gives 1.0, and
    /// checks that the generator maps it back to the same frame count. The block starts filled with
    /// 1f, so any sample the generator leaves unwritten stays at 1; the silence check relies on
    /// this.
    /// </summary>
    private static float[] Generate(string type, Dictionary<string, float> parameters, int frames = Rate)
    {
        var generator = GeneratorCatalog.Find(type)!;
        parameters[GeneratorDefinition.DurationKey] = frames / (float)Rate;
        Assert.Equal(frames, generator.FramesFor(parameters, Rate));
        var block = Enumerable.Repeat(1f, frames).ToArray();
        generator.Create(Rate, 1, parameters).Process(block);
        return block;
    }

    /// <summary>
    /// Counts sign changes between neighbouring samples, with zero counting as positive. A tone
    /// gives about two per cycle, so 1000 Hz for one second gives about 2000.
    /// </summary>
    private static int Crossings(ReadOnlySpan<float> samples)
    {
        int count = 0;
        for (int i = 1; i < samples.Length; i++) if (samples[i - 1] < 0 != samples[i] < 0) count++;
        return count;
    }

    [Fact]
    public void Generators_make_tone_sweep_noise_silence_and_clicks()
    {
        Assert.Equal(5, GeneratorCatalog.All.Count);
        Assert.InRange(Crossings(Generate("gen_tone", new() { ["frequency"] = 1000 })), 1998, 2002);

        var chirp = Generate("gen_chirp", new() { ["start_hz"] = 200, ["end_hz"] = 2000 });
        // Near 200 Hz the first 4800 frames hold about 40 crossings, and near 2000 Hz the last
        // 4800 hold about 400.
        Assert.True(Crossings(chirp.AsSpan(Rate - 4800)) > 5 * Crossings(chirp.AsSpan(0, 4800)));

        var noise = Generate("gen_noise", new() { ["amplitude"] = 0.3f });
        Assert.True(Peak(noise) <= 0.3f && Rms(noise) > 0.1);

        Assert.All(Generate("gen_silence", []), s => Assert.Equal(0f, s));

        // At 120 bpm the beats fall every 24,000 frames, so frames 0 and 24,000 hold clicks and
        // the stretch starting at frame 12,000 is silent.
        var clicks = Generate("gen_rhythm", new() { ["bpm"] = 120 });
        Assert.True(Peak(clicks.AsSpan(0, 100)) > 0.3f);
        Assert.True(Peak(clicks.AsSpan(Rate / 2, 100)) > 0.1f);
        Assert.Equal(0f, Peak(clicks.AsSpan(Rate / 4, 1000)));
    }

    [Fact]
    public void Peak_pyramid_levels_aggregate_and_round_trip()
    {
        var builder = new PeakPyramidBuilder(2);
        var samples = Sine(100, Rate, PeakPyramid.BaseBinSize * 20, channels: 2);
        // Raising the second channel of frame 0 to 0.9 makes that channel's maximum differ from
        // the 0.5 sine. Three floats are not whole stereo frames, so Append must throw.
        samples[1] = 0.9f;
        builder.Append(samples);
        Assert.Throws<ArgumentException>(() => builder.Append(new float[3]));
        var pyramid = builder.Build();

        // Each level holds a quarter of the bins of the level below, rounded up: 20, 5, 2, 1.
        Assert.Equal([20L, 5L, 2L, 1L], Enumerable.Range(0, pyramid.LevelCount).Select(l => pyramid.BinCount(l)));
        Assert.Equal(0.9f, pyramid.Aggregate(0, 0, 20, 1).Max);
        Assert.Equal(0.5f, pyramid.GetBin(3, 0, 0).Max, 3);
        Assert.Equal(1, pyramid.ChooseLevel(1500));

        var copy = PeakPyramid.Deserialize(pyramid.Serialize())!;
        Assert.Equal(pyramid.Frames, copy.Frames);
        Assert.Equal(pyramid.GetBin(1, 3, 1), copy.GetBin(1, 3, 1));
        var blob = pyramid.Serialize();
        Assert.Null(PeakPyramid.Deserialize(blob.AsSpan(0, blob.Length - 1)));
        blob[0] = 9;
        Assert.Null(PeakPyramid.Deserialize(blob));

        var live = new LivePeaks(1);
        live.Append(Sine(100, Rate, 1000));
        Assert.Equal(1000, live.Frames);
        Assert.True(live.Range(0, 0, 768)!.Value.Max > 0.4f);
        Assert.Null(live.Range(0, 800, 1000));
        Assert.Equal(live.Range(0, 0, 768), live.Range(0, 0, LivePeaks.CoarseBin * 4));
        live.Append(new float[LivePeaks.CoarseBin]);
        live.Append(Enumerable.Repeat(0.95f, LivePeaks.FineBin).ToArray());
        Assert.Equal(0.95f, live.Range(0, 0, LivePeaks.CoarseBin * 4)!.Value.Max);
    }

    [Fact]
    public void Spectrum_finds_the_frequency_of_a_tone()
    {
        var spectrum = SpectrumAnalyzer.Average(new ArrayReader(Sine(1234, Rate, Rate, channels: 2), 2, Rate));
        // The tolerance is 2% of 48,000/4096, about 0.23 Hz. A tone of amplitude 0.5 sits near
        // 20·log10(0.5) ≈ −6 dB.
        Assert.Equal(1234, spectrum.PeakFrequency(), 0.02 * Rate / 4096);
        Assert.InRange(spectrum.LevelsDb[spectrum.PeakBin()], -7.5, -5.9);
    }

    [Fact]
    public void TimePitch_changes_length_and_pitch_independently()
    {
        float[][] tone = [Sine(440, Rate, Rate)];
        var faster = TimePitch.Process(tone, Rate, tempo: 2, semitones: 0);
        Assert.Equal(Rate / 2, faster[0].Length);
        // Tempo 2 halves one second to 24,000 frames. Still at 440 Hz, its 220 cycles give about
        // 440 crossings.
        Assert.InRange(Crossings(faster[0]), 432, 448);

        var higher = TimePitch.Process(tone, Rate, tempo: 1, semitones: 12);
        Assert.Equal(Rate, higher[0].Length);
        // Twelve semitones raise 440 Hz to 880 Hz, about 1760 crossings a second. The count over
        // the first 43,200 frames is scaled by 48,000/43,200 to a per-second rate.
        Assert.InRange(Crossings(higher[0].AsSpan(0, Rate - 4800)) * Rate / (Rate - 4800.0), 1740, 1780);
    }

    /// <summary>
    /// The sine's phase follows the running frame count, so successive reads continue it without a
    /// break. i / channels gives both samples of a frame the same value, and Frames records how
    /// much input was pulled.
    /// </summary>
    private sealed class CountingSource(int channels) : IStretchSource
    {
        public long Frames;
        public void Read(Span<float> interleaved)
        {
            for (int i = 0; i < interleaved.Length; i++) interleaved[i] = (float)Math.Sin((Frames + i / channels) * 0.05);
            Frames += interleaved.Length / channels;
        }
    }

    [Fact]
    public void Streaming_stretch_consumes_input_at_its_speed()
    {
        // A requested speed of 5 is held at MaxSpeed. The asserts expect 48,000 output frames to
        // advance the input by 96,000 frames, with source reads running up to 8,000 frames ahead.
        var stretch = new StreamingTimeStretch(2, Rate) { Speed = 5 };
        Assert.Equal(StreamingTimeStretch.MaxSpeed, stretch.Speed);
        var source = new CountingSource(2);
        var output = new float[Rate * 2];
        stretch.Render(output, source);
        Assert.Equal(2.0 * Rate, stretch.InputPosition, 1);
        Assert.InRange(source.Frames, 2 * Rate, 2 * Rate + 8000);
        Assert.True(Rms(output) > 0.3);
    }

    [Fact]
    public void SampleConverter_quantises_and_clips_pcm()
    {
        var converter = new SampleConverter(dither: false);
        var pcm16 = new byte[8];
        converter.ToPcm16([0.5f, 1.5f, -1.5f, -0.25f], pcm16);
        Assert.Equal(new short[] { 16384, 32767, -32768, -8192 }, Enumerable.Range(0, 4).Select(i => BitConverter.ToInt16(pcm16, i * 2)));

        var pcm24 = new byte[6];
        converter.ToPcm24([1f, -0.5f], pcm24);
        Assert.Equal([0xFF, 0xFF, 0x7F], pcm24[..3]);
        // The three little-endian bytes are joined, then shifted left and right by 8 to
        // sign-extend from 24 bits. −0.5 × 2^23 is −4,194,304.
        Assert.Equal(-4194304, (pcm24[3] | pcm24[4] << 8 | pcm24[5] << 16) << 8 >> 8);

        var dithered = new byte[2000];
        new SampleConverter(dither: true).ToPcm16(new float[1000], dithered);
        Assert.Contains(Enumerable.Range(0, 1000), i => BitConverter.ToInt16(dithered, i * 2) != 0);
        Assert.Equal(3, SampleConverter.BytesPerSample(24));
    }

    [Fact]
    public void LevelMeter_holds_each_channel_peak_until_read()
    {
        var meter = new LevelMeter();
        // Channel 0 sees 0.5, −0.1 and 0.1, and channel 1 sees −0.25, 0.2 and 0. The held peaks
        // are the largest magnitudes, and TakePeaks resets them to zero.
        meter.Process([0.5f, -0.25f, -0.1f, 0.2f], 2);
        meter.Process([0.1f, 0f], 2);
        Assert.Equal([0.5f, 0.25f], meter.TakePeaks());
        Assert.Equal([0f, 0f], meter.TakePeaks());
    }
}
