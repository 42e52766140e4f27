/*
 * Tests the default effect registry at 48 kHz: it must hold fifteen distinct effects, and each
 * kind of effect must do what its parameters ask on generated tones, impulses and noise. Apply
 * builds an effect from the registry with the given parameters and processes a copy of the input.
 * Most checks measure RMS or peak over a later part of the output. This keeps the start-up
 * behaviour of filters and dynamics from counting.
 */
using EditorAudio.Dsp.Analysis;
using EditorAudio.Dsp.Effects;
using static EditorAudio.Tests.TestAudio;

namespace EditorAudio.Tests.Dsp;

public class EffectTests
{
    private const int Rate = 48_000;
    private static readonly EffectRegistry Registry = EffectRegistry.CreateDefault();

    /// <summary>
    /// Effects process interleaved samples in place, so the input is cloned and left untouched.
    /// </summary>
    private static float[] Apply(string type, float[] input, int channels = 1, Dictionary<string, float>? parameters = null)
    {
        var definition = Registry.Find(type)!;
        var values = parameters ?? [];
        var output = (float[])input.Clone();
        definition.Create(Rate, channels, values).Process(output);
        return output;
    }

    [Fact]
    public void The_default_registry_holds_the_fifteen_effects_once_each()
    {
        Assert.Equal(15, Registry.All.Select(d => d.Type).Distinct().Count());
        // A second invert effect is rejected because its type is already registered.
        Assert.Throws<ArgumentException>(() => Registry.Register(new InvertEffect()));
        Assert.Null(Registry.Find("nenhum"));
    }

    [Fact]
    public void Gain_effects_amplify_invert_and_reverse()
    {
        float[] ramp = [0.1f, 0.2f, 0.3f, 0.4f];
        // 6.0206 dB is a factor of 2, so 0.1 becomes 0.2.
        Assert.Equal(0.2f, Apply("amplify", ramp, parameters: new() { ["gain_db"] = 6.0206f })[0], 3);
        Assert.Equal(-0.3f, Apply("invert", ramp)[2]);
        // With two channels, reverse swaps whole frames: (0.1, 0.2) and (0.3, 0.4) trade places.
        Assert.Equal([0.3f, 0.4f, 0.1f, 0.2f], Apply("reverse", ramp, channels: 2));
    }

    [Fact]
    public void Normalize_and_loudness_analyze_then_reach_their_target()
    {
        float[] tone = Sine(997, Rate, Rate * 2, amplitude: 0.1);
        // A sine of amplitude 0.1 peaks at -20 dB and its RMS lies 3.01 dB lower. Silence, and a
        // tone only a quarter second long, both give negative infinity.
        Assert.Equal(20 * Math.Log10(0.1) - 3.01, LoudnessMeter.Integrated(new ArrayReader(tone, 1, Rate)), 1);
        Assert.Equal(double.NegativeInfinity, LoudnessMeter.Integrated(new ArrayReader(new float[Rate], 1, Rate)));
        Assert.Equal(double.NegativeInfinity, LoudnessMeter.Integrated(new ArrayReader(Sine(997, Rate, Rate / 4), 1, Rate)));

        // Both effects need an analysis pass: Analyze reads the whole signal and returns the
        // parameters that Create receives. The processed level must land within 0.1 dB of the
        // target.
        foreach (var (type, key, target) in new[] { ("normalize", "peak_db", -6f), ("loudness", "target_lufs", -16f) })
        {
            var definition = Registry.Find(type)!;
            Assert.True(definition.NeedsAnalysis);
            var resolved = definition.Analyze(new ArrayReader(tone, 1, Rate), new Dictionary<string, float> { [key] = target });
            var output = (float[])tone.Clone();
            definition.Create(Rate, 1, resolved).Process(output);
            double reached = type == "normalize"
                ? Decibels.FromGain(AudioMeasurements.Peak(new ArrayReader(output, 1, Rate)))
                : LoudnessMeter.Integrated(new ArrayReader(output, 1, Rate));
            Assert.Equal(target, reached, 0.1);
        }
    }

    [Fact]
    public void Filters_attenuate_the_band_they_cut()
    {
        double Through(string type, double hz, Dictionary<string, float> p) =>
            Rms(Apply(type, Sine(hz, Rate, Rate / 2), parameters: p).AsSpan(Rate / 4)) / (0.5 / Math.Sqrt(2));

        var cutoff = new Dictionary<string, float> { ["freq"] = 1000 };
        // With a 1000 Hz cutoff, tones a decade into the cut band drop below 5 percent, and those
        // in the kept band pass above 90 percent.
        Assert.True(Through("highpass", 100, cutoff) < 0.05);
        Assert.True(Through("highpass", 8000, cutoff) > 0.9);
        Assert.True(Through("lowpass", 8000, cutoff) < 0.05);
        Assert.True(Through("lowpass", 100, cutoff) > 0.9);

        var bass = new Dictionary<string, float> { ["low_gain_db"] = -18 };
        Assert.True(Through("eq", 40, bass) < 0.2);
        Assert.True(Through("eq", 3000, bass) > 0.9);
    }

    [Fact]
    public void Dynamics_hold_the_level_and_the_ceiling()
    {
        var compress = new Dictionary<string, float> { ["threshold_db"] = -20, ["ratio"] = 10 };
        // With a -20 dB threshold and ratio 10, a full-scale tone settles below 0.2 peak in the
        // second half. A 0.05 tone, about -26 dB, sits below the threshold and keeps its peak.
        Assert.True(Peak(Apply("compressor", Sine(440, Rate, Rate, 1.0), parameters: compress).AsSpan(Rate / 2)) < 0.2);
        Assert.Equal(0.05f, Peak(Apply("compressor", Sine(440, Rate, Rate, 0.05), parameters: compress).AsSpan(Rate / 2)), 3);

        var limited = Apply("limiter", Sine(440, Rate, Rate, 1.0), parameters: new() { ["ceiling_db"] = -6 });
        // A -6 dB ceiling is about 0.5 and must hold over the whole output, start included, while
        // the settled peak stays above 0.45.
        Assert.True(Peak(limited) <= Decibels.ToGain(-6) + 1e-6);
        Assert.True(Peak(limited.AsSpan(Rate / 2)) > 0.45);
    }

    [Fact]
    public void Echo_repeats_after_the_delay_and_reverb_leaves_a_tail()
    {
        var impulse = new float[Rate];
        impulse[0] = 1;
        // 100 ms is 4800 samples at 48 kHz; at that point the echo is half the impulse, and at 50
        // ms nothing sounds.
        var echoed = Apply("echo", impulse, parameters: new() { ["delay_ms"] = 100, ["mix"] = 0.5f });
        Assert.Equal(0.5f, echoed[Rate / 10], 4);
        Assert.Equal(0f, echoed[Rate / 20]);

        var reverb = Apply("reverb", impulse, channels: 2);
        // The impulse buffer is read as stereo, so samples 9600 to 19200 are frames 100 to 200 ms
        // in, long after the impulse.
        Assert.True(Rms(reverb.AsSpan(Rate / 5, Rate / 5)) > 1e-4);
    }

    [Fact]
    public void Vocal_effects_keep_or_remove_the_centre_of_a_stereo_signal()
    {
        float[] centre = Sine(1000, Rate, Rate / 2, channels: 2);
        float[] side = (float[])centre.Clone();
        // Negating the right channel turns a centred signal into a purely side signal.
        for (int i = 1; i < side.Length; i += 2) side[i] = -side[i];
        // Ratio of output RMS to input RMS over 8192 samples, skipping the first 8192.
        double Kept(string type, float[] input) => Rms(Apply(type, input, channels: 2).AsSpan(8192, 8192)) / Rms(input.AsSpan(8192, 8192));

        Assert.True(Kept("vocal_isolate", centre) > 0.9);
        Assert.True(Kept("vocal_isolate", side) < 0.1);
        Assert.True(Kept("vocal_remove", centre) < 0.1);
        Assert.True(Kept("vocal_remove", side) > 0.9);
    }

    [Fact]
    public void LatencyCompensation_aligns_the_limiter_lookahead()
    {
        var limiter = Registry.Find("limiter")!.Create(Rate, 1, new Dictionary<string, float> { ["lookahead_ms"] = 5 });
        // 5 ms at 48 kHz is 240 frames.
        Assert.Equal(240, ((IHasLatency)limiter).LatencyFrames);
        var input = new float[1000];
        input[300] = 0.5f;
        var output = new List<float>();
        // The output is delayed by the 240-frame latency, and Flush releases the held tail. The
        // output is then as long as the input and the pulse stays at index 300.
        var compensation = new LatencyCompensation(limiter, 1);
        compensation.Process(input, s => output.AddRange(s.ToArray()));
        compensation.Flush(s => output.AddRange(s.ToArray()));
        Assert.Equal(1000, output.Count);
        Assert.Equal(300, output.IndexOf(0.5f));
    }

    [Fact]
    public void Noise_reduction_quiets_captured_noise_and_keeps_a_tone()
    {
        var definition = (NoiseReductionEffect)Registry.Find("noisereduction")!;
        Assert.Throws<InvalidOperationException>(() => definition.Create(Rate, 1, new Dictionary<string, float>()));
        Assert.False(definition.HasProfile);

        // The profile is one second of noise from seed 1. The noise processed below uses seed 2,
        // so similar noise must be reduced, not only the captured samples.
        definition.CaptureProfile(new ArrayReader(Noise(Rate, 0.05, seed: 1), 1, Rate));
        Assert.True(definition.HasProfile);
        Assert.Equal(1.0, definition.Profile!.Seconds);
        var parameters = new Dictionary<string, float> { ["reduction_db"] = 24 };

        float[] noise = Noise(Rate, 0.05, seed: 2), tone = Sine(1000, Rate, Rate, 0.5);
        var quieter = (float[])noise.Clone();
        definition.Create(Rate, 1, parameters).Process(quieter);
        // A 24 dB reduction must bring the noise RMS below a quarter of its input value.
        Assert.True(Rms(quieter) < Rms(noise) / 4);

        var kept = (float[])tone.Clone();
        definition.Create(Rate, 1, parameters).Process(kept);
        // The tone's RMS over 24,000 samples starting at 4096 must stay within 0.02 of the
        // input's.
        Assert.Equal(Rms(tone.AsSpan(4096, Rate / 2)), Rms(kept.AsSpan(4096, Rate / 2)), 0.02);
    }
}
