using EditorAudio.Dsp.Effects;

namespace EditorAudio.Dsp.Generators;

/// <summary>
/// Tom que varia de frequência e amplitude ao longo da duração (linear ou logarítmico na
/// frequência) — útil para auditar as formas de onda em diferentes tons e testar filtros.
/// A fase é acumulada entre quadros, de modo que a varredura é contínua (sem estalos).
/// </summary>
public sealed class ChirpGenerator : GeneratorDefinition
{
    public override string Type => "gen_chirp";
    public override string Name => "Varredura (chirp)";
    public override string Description => "Tom que muda de frequência (e amplitude) do começo ao fim — útil para testar filtros e caixas de som.";

    public override IReadOnlyList<EffectParameter> Parameters { get; } =
    [
        EffectParameter.Choice("shape", "Forma de onda", Shapes),
        new EffectParameter("start_hz", "Frequência inicial", 20, 20000, 440f, "Hz", true),
        new EffectParameter("end_hz", "Frequência final", 20, 20000, 1320f, "Hz", true),
        new EffectParameter("start_amp", "Amplitude inicial", 0f, 1f, 0.8f),
        new EffectParameter("end_amp", "Amplitude final", 0f, 1f, 0.1f),
        EffectParameter.Choice("curve", "Varredura", "Linear", "Logarítmica"),
        Duration(),
    ];

    protected override Func<long, int, float> CreateSource(int sampleRate, int channels, long totalFrames,
        IReadOnlyDictionary<string, float> parameters)
    {
        var shape = (int)Math.Round(Get(parameters, "shape"));
        double f0 = Get(parameters, "start_hz");
        double f1 = Get(parameters, "end_hz");
        double a0 = Get(parameters, "start_amp");
        double a1 = Get(parameters, "end_amp");
        var logarithmic = Get(parameters, "curve") >= 0.5f;
        double phase = 0;
        long lastFrame = -1;
        return (n, _) =>
        {
            // A fonte é chamada uma vez por canal com o mesmo n: a fase só avança no
            // primeiro canal de cada quadro.
            var frac = totalFrames <= 1 ? 0.0 : (double)n / (totalFrames - 1);
            if (n != lastFrame)
            {
                // Logarithmic sweep is f0·(f1/f0)^frac. For 440→1320 Hz at the midpoint it gives
                // about 762 Hz, while the linear sweep gives 880 Hz. start_hz is at least 20, so
                // f1/f0 never divides by zero.
                var freq = logarithmic ? f0 * Math.Pow(f1 / f0, frac) : f0 + ((f1 - f0) * frac);
                // Phase advances by freq/sampleRate cycles per frame and wraps into [0, 1) as Wave
                // requires. At frame 0 it is set back to 0, so a rewound writer restarts the sweep
                // cleanly.
                phase = n == 0 ? 0 : (phase + (freq / sampleRate)) % 1.0;
                lastFrame = n;
            }

            // Amplitude is always interpolated linearly, even when the frequency curve is
            // logarithmic.
            var amplitude = a0 + ((a1 - a0) * frac);
            return (float)(amplitude * Wave(shape, phase));
        };
    }
}
