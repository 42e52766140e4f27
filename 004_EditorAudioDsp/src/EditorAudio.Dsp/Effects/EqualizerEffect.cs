/*
 * Builds a three-band equalizer from a low shelf, a peaking mid band and a high shelf, each a
 * Biquad sized to the channel count. Create makes a Processor and applies the parameters at once,
 * so coefficients exist before the first Process call. Process then runs the three filters in
 * series over the same interleaved span, in place.
 */
using EditorAudio.Dsp.Filters;

namespace EditorAudio.Dsp.Effects;

/// <summary>Equalizador de três bandas: graves, médios e agudos.</summary>
public sealed class EqualizerEffect : EffectDefinition
{
    public override string Type => "eq";
    public override string Name => "Equalizador (3 bandas)";
    public override string Description => "Realça ou atenua graves, médios e agudos.";

    /// <summary>
    /// Gains span ±18 dB with 0 dB as the default, and the frequency ranges of neighbouring bands
    /// overlap (low up to 500 Hz against mid from 200 Hz, mid up to 8000 Hz against high from 1500
    /// Hz).
    /// </summary>
    public override IReadOnlyList<EffectParameter> Parameters { get; } =
    [
        new("low_gain_db", "Graves", -18f, 18f, 0f, "dB"),
        new("low_freq", "Frequência dos graves", 30f, 500f, 120f, "Hz", Logarithmic: true),
        new("mid_gain_db", "Médios", -18f, 18f, 0f, "dB"),
        new("mid_freq", "Frequência dos médios", 200f, 8000f, 1000f, "Hz", Logarithmic: true),
        new("mid_q", "Largura dos médios (Q)", 0.3f, 8f, 1f),
        new("high_gain_db", "Agudos", -18f, 18f, 0f, "dB"),
        new("high_freq", "Frequência dos agudos", 1500f, 16000f, 6000f, "Hz", Logarithmic: true),
    ];

    public override IAudioEffect Create(int sampleRate, int channels, IReadOnlyDictionary<string, float> parameters)
    {
        var processor = new Processor(this, sampleRate, channels);
        processor.SetParameters(parameters);
        return processor;
    }

    private sealed class Processor(EqualizerEffect definition, int sampleRate, int channels) : IAudioEffect
    {
        private readonly Biquad _low = new(channels);
        private readonly Biquad _mid = new(channels);
        private readonly Biquad _high = new(channels);

        public void SetParameters(IReadOnlyDictionary<string, float> p)
        {
            // Each value comes through Get, so a missing key takes its default and an out-of-range
            // one is clamped; for example, low_gain_db 24 becomes 18.
            _low.Coefficients = BiquadCoefficients.LowShelf(sampleRate,
                definition.Get(p, "low_freq"), definition.Get(p, "low_gain_db"));
            _mid.Coefficients = BiquadCoefficients.Peaking(sampleRate,
                definition.Get(p, "mid_freq"), definition.Get(p, "mid_q"), definition.Get(p, "mid_gain_db"));
            _high.Coefficients = BiquadCoefficients.HighShelf(sampleRate,
                definition.Get(p, "high_freq"), definition.Get(p, "high_gain_db"));
        }

        public void Process(Span<float> interleaved)
        {
            // The order is low, mid, high, and each stage reads the output that the previous stage
            // wrote into the span.
            _low.Process(interleaved);
            _mid.Process(interleaved);
            _high.Process(interleaved);
        }

        public void Reset()
        {
            _low.Reset();
            _mid.Reset();
            _high.Reset();
        }
    }
}
