using EditorAudio.Dsp.Effects;

namespace EditorAudio.Dsp.Generators;

/// <summary>
/// Base dos geradores: produzem um sinal a partir de <c>duration_s</c> (segundos) e mantêm um
/// contador de quadros, já que o motor pede um bloco por vez. São fontes: ignoram o áudio de
/// entrada e sobrescrevem o bloco inteiro.
/// </summary>
public abstract class GeneratorDefinition : EffectDefinition
{
    public const string DurationKey = "duration_s";
    protected static readonly string[] Shapes = { "Senoide", "Quadrada", "Dente de serra", "Triângulo" };

    /// <summary>Parâmetro padrão de duração.</summary>
    protected static EffectParameter Duration(float defaultSeconds = 30f) => new(
        DurationKey, "Duração", 0.1f, 3600f, defaultSeconds, "s", true);

    protected abstract Func<long, int, float> CreateSource(int sampleRate, int channels, long totalFrames, IReadOnlyDictionary<string, float> parameters);

    /// <summary>Quadros gerados pelos parâmetros dados — o motor usa na estimativa de duração.</summary>
    public long FramesFor(IReadOnlyDictionary<string, float> parameters, int sampleRate) =>
        Math.Max(1, (long)Math.Round(Get(parameters, DurationKey) * sampleRate));

    public override IAudioEffect Create(int sampleRate, int channels, IReadOnlyDictionary<string, float> parameters) =>
        new Writer(CreateSource(sampleRate, channels, FramesFor(parameters, sampleRate), parameters), channels);

    /// <summary>Forma de onda no momento <paramref name="phase"/> (em [0, 1), um ciclo).</summary>
    protected static float Wave(int shape, double phase) => shape switch
    {
        1 => phase < 0.5 ? 1f : -1f,
        2 => (float)((2 * phase) - 1.0),
        3 => (float)(phase < 0.5 ? (4 * phase) - 1.0 : 3.0 - (4 * phase)),
        _ => (float)Math.Sin(2 * Math.PI * phase),
    };

    private sealed class Writer : IAudioEffect
    {
        private readonly Func<long, int, float> _source;
        private readonly int _channels;
        private long _frame;

        public Writer(Func<long, int, float> source, int channels) => (_source, _channels) = (source, channels);

        /// <summary>
        /// Parameters are fixed when Create runs, so later changes are ignored.
        /// </summary>
        public void SetParameters(IReadOnlyDictionary<string, float> parameters)
        {
        }

        /// <summary>
        /// Integer division leaves trailing samples that don't make a whole frame untouched. _frame
        /// advances once per frame, after all channels, so the source sees the same n for every
        /// channel.
        /// </summary>
        public void Process(Span<float> interleaved)
        {
            var frames = interleaved.Length / _channels;
            for (var f = 0; f < frames; f++)
            {
                for (var ch = 0; ch < _channels; ch++)
                {
                    interleaved[(f * _channels) + ch] = _source(_frame, ch);
                }

                _frame++;
            }
        }

        /// <summary>
        /// Only the frame counter is rewound. State kept inside the source closure is not reset.
        /// </summary>
        public void Reset() => _frame = 0;
    }
}
