/*
 * Defines a single resonant Biquad filter whose direction comes from the highPass constructor
 * argument, which sets the Type, the texts, the cutoff range and the coefficient formula. Create
 * builds a Processor and applies the parameters immediately, and the Processor reads the choice
 * back through IsHighPass.
 */
using EditorAudio.Dsp.Filters;

namespace EditorAudio.Dsp.Effects;

/// <summary>
/// Filtro passa-baixas / passa-altas com ressonância ajustável. O passa-altas remove ronco,
/// vento e "pops" sem abafar o timbre da voz.
/// </summary>
public sealed class PassFilterEffect(bool highPass) : EffectDefinition
{
    private bool IsHighPass => highPass;
    public override string Type => highPass ? "highpass" : "lowpass";
    public override string Name => highPass ? "Filtro passa-altas" : "Filtro passa-baixas";

    public override string Description => highPass
        ? "Remove graves abaixo da frequência de corte (ex.: ronco, vento, 'pops' do microfone)."
        : "Remove agudos acima da frequência de corte (ex.: chiado).";

    /// <summary>
    /// The list is built per instance from highPass. The high-pass cutoff runs 20–2000 Hz with a
    /// default of 80, and the low-pass cutoff runs 500–20000 Hz with a default of 8000; both share
    /// the Q range 0.3–4.
    /// </summary>
    public override IReadOnlyList<EffectParameter> Parameters { get; } =
    [
        highPass
            ? new EffectParameter("freq", "Frequência de corte", 20f, 2000f, 80f, "Hz", Logarithmic: true)
            : new EffectParameter("freq", "Frequência de corte", 500f, 20000f, 8000f, "Hz", Logarithmic: true),
        new("q", "Ressonância (Q)", 0.3f, 4f, 0.707f),
    ];

    public override IAudioEffect Create(int sampleRate, int channels, IReadOnlyDictionary<string, float> parameters)
    {
        var processor = new Processor(this, sampleRate, channels);
        processor.SetParameters(parameters);
        return processor;
    }

    private sealed class Processor(PassFilterEffect definition, int sampleRate, int channels) : IAudioEffect
    {
        private readonly Biquad _filter = new(channels);

        public void SetParameters(IReadOnlyDictionary<string, float> p)
        {
            // Get clamps to the active range, so a cutoff of 10 Hz on the high-pass becomes 20 Hz.
            float freq = definition.Get(p, "freq");
            float q = definition.Get(p, "q");
            _filter.Coefficients = definition.IsHighPass
                ? BiquadCoefficients.HighPass(sampleRate, freq, q)
                : BiquadCoefficients.LowPass(sampleRate, freq, q);
        }

        public void Process(Span<float> interleaved) => _filter.Process(interleaved);
        /// <summary>
        /// Reset is delegated to the Biquad, the only state the processor holds.
        /// </summary>
        public void Reset() => _filter.Reset();
    }
}
