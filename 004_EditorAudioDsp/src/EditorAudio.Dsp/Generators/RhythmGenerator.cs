/*
 * Builds a per-frame metronome source. Beat starts come from a fractional frames-per-beat value,
 * and each beat opens a 30 ms decaying sine click that is higher and louder on the first beat of
 * each bar. The returned function ignores its channel argument, so every channel gets the same
 * sample.
 */
using EditorAudio.Dsp.Effects;

namespace EditorAudio.Dsp.Generators;

/// <summary>Metrônomo: cliques em um andamento, com acento no primeiro tempo de cada compasso.</summary>
public sealed class RhythmGenerator : GeneratorDefinition
{
    public override string Type => "gen_rhythm";
    public override string Name => "Faixa de ritmo (metrônomo)";
    public override string Description => "Cliques no andamento escolhido; o primeiro tempo de cada compasso é acentuado.";

    public override IReadOnlyList<EffectParameter> Parameters { get; } =
    [
        new("bpm", "Andamento", 30, 300, 120, "BPM", false, false),
        new("beats", "Tempos por compasso", 1, 12, 4, "", false, false),
        new("amplitude", "Amplitude", 0, 1, 0.8f, "", false, false),
        Duration(30f)
    ];

    protected override Func<long, int, float> CreateSource(int sampleRate, int channels,
        long totalFrames, IReadOnlyDictionary<string, float> parameters)
    {
        double framesPerBeat = sampleRate * 60.0 / Get(parameters, "bpm");
        int beats = Math.Max(1, (int)Math.Round(Get(parameters, "beats")));
        float amplitude = Get(parameters, "amplitude");
        // At 48000 Hz a click lasts 1440 frames.
        int clickFrames = (int)(0.030 * sampleRate);
        return (n, _) =>
        {
            long beatIndex = (long)Math.Floor(n / framesPerBeat);
            // Each beat start is rounded on its own, so no error builds up over time. At 44100 Hz
            // and 110 BPM a beat is 24054.55 frames, and beat 2 starts at frame 48109.
            long posInClick = n - (long)Math.Round(beatIndex * framesPerBeat);
            if (posInClick < 0 || posInClick >= clickFrames) return 0f;
            // With beats = 4, beat indices 0, 4, 8 and so on are accented.
            bool downbeat = beatIndex % beats == 0;
            double frequency = downbeat ? 1760.0 : 880.0;
            // The time constant is a fifth of the click, so by the end of the click the envelope
            // has fallen to e^-5 ≈ 0.007.
            double envelope = Math.Exp(-posInClick / (clickFrames / 5.0));
            return (float)((downbeat ? 1.0 : 0.6) * amplitude * envelope *
                           Math.Sin(2 * Math.PI * frequency * posInClick / sampleRate));
        };
    }
}
