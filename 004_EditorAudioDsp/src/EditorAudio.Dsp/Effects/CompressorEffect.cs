/*
 * Exposes a dynamics compressor as an effect definition. Create builds one DynamicsProcessor with
 * output clamping turned off, configures it from the five parameters and wraps it in an adapter.
 * Callers then process audio through that adapter. SetParameters rereads the same five keys and
 * reconfigures the same processor, so the running gain reduction carries over instead of starting
 * again.
 */
namespace EditorAudio.Dsp.Effects;

/// <summary>Compressor de dinâmica: reduz a parte alta, mantendo a baixa intacta.</summary>
public sealed class CompressorEffect : EffectDefinition
{
    public override string Type => "compressor";
    public override string Name => "Compressor";
    public override string Description => "Reduz a diferença entre partes altas e baixas, deixando o volume mais uniforme.";

    public override IReadOnlyList<EffectParameter> Parameters { get; } =
    [
        new("threshold_db", "Limiar", -60, 0, -18, "dB", false, false),
        new("ratio", "Razão", 1, 20, 3, ":1", false, false),
        new("attack_ms", "Ataque", 0.1f, 200, 10, "ms", true, false),
        new("release_ms", "Liberação", 10, 2000, 150, "ms", true, false),
        new("makeup_db", "Ganho de compensação", 0, 24, 0, "dB", false, false)
    ];

    public override IAudioEffect Create(int sampleRate, int channels, IReadOnlyDictionary<string, float> parameters)
    {
        // limiter: false leaves the output unclamped, so makeup gain can push samples past full
        // scale.
        var processor = new DynamicsProcessor(sampleRate, channels, limiter: false);
        processor.Configure(Get(parameters, "threshold_db"), Get(parameters, "ratio"),
            Get(parameters, "attack_ms"), Get(parameters, "release_ms"), Get(parameters, "makeup_db"));
        return new Adapter(this, processor);
    }

    private sealed class Adapter : IAudioEffect
    {
        private readonly CompressorEffect _definition;
        private readonly DynamicsProcessor _processor;

        public Adapter(CompressorEffect definition, DynamicsProcessor processor)
        {
            _definition = definition; _processor = processor;
        }

        /// <summary>
        /// Configure only recomputes coefficients and never calls Reset, so a change during
        /// playback keeps the current reduction and glides from there to the new target.
        /// </summary>
        public void SetParameters(IReadOnlyDictionary<string, float> p) => _processor.Configure(
            _definition.Get(p, "threshold_db"), _definition.Get(p, "ratio"), _definition.Get(p, "attack_ms"),
            _definition.Get(p, "release_ms"), _definition.Get(p, "makeup_db"));

        public void Process(Span<float> interleaved) => _processor.Process(interleaved);
        public void Reset() => _processor.Reset();
    }
}
