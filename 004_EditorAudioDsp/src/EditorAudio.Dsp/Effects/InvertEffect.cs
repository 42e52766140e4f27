/*
 * Defines two effects without parameters. Polarity inversion reuses GainProcessor with a factor of
 * -1, and time reversal uses a Processor that reverses the frame order of whatever span it
 * receives.
 */
namespace EditorAudio.Dsp.Effects;

/// <summary>Inverter polaridade (multiplica cada amostra por -1).</summary>
public sealed class InvertEffect : EffectDefinition
{
    public override string Type => "invert";
    public override string Name => "Inverter";
    public override string Description => "Inverte a polaridade (fase) do sinal.";
    public override IReadOnlyList<EffectParameter> Parameters { get; } = [];

    public override IAudioEffect Create(int sampleRate, int channels, IReadOnlyDictionary<string, float> parameters)
        => new GainProcessor(-1f);
}

/// <summary>
/// Inverter o áudio no tempo. Precisa do intervalo inteiro desde o começo, por isso é
/// marcado com <see cref="RequiresWholeInput"/>.
/// </summary>
public sealed class ReverseEffect : EffectDefinition
{
    public override string Type => "reverse";
    public override string Name => "Reverter";
    public override string Description => "Inverte o trecho no tempo (do fim para o começo).";
    /// <summary>
    /// The processor only reverses within the span it is handed, so the result is the reversed
    /// section only when the whole input arrives as one span.
    /// </summary>
    public override bool RequiresWholeInput => true;
    public override IReadOnlyList<EffectParameter> Parameters { get; } = [];

    public override IAudioEffect Create(int sampleRate, int channels, IReadOnlyDictionary<string, float> parameters)
        => new Processor(channels);

    private sealed class Processor(int channels) : IAudioEffect
    {
        public void SetParameters(IReadOnlyDictionary<string, float> parameters) { }

        public void Process(Span<float> interleaved)
        {
            // Integer division drops any trailing partial frame, which stays in place. For
            // example, 2 channels and 6 samples give 3 frames: frames 0 and 2 swap and frame 1
            // stays.
            int frames = interleaved.Length / channels;
            for (int a = 0, b = frames - 1; a < b; a++, b--)        // troca os quadros entre si
                for (int c = 0; c < channels; c++)
                    (interleaved[a * channels + c], interleaved[b * channels + c])
                        = (interleaved[b * channels + c], interleaved[a * channels + c]);
        }

        public void Reset() { }
    }
}
