/*
 * Scales every sample by one fixed linear factor. The amplify definition builds that factor from a
 * clamped gain_db converted with Decibels.ToGain.
 */
namespace EditorAudio.Dsp.Effects;

/// <summary>Processador de ganho fixo (usado por amplificar, normalizar, loudness e inverter).</summary>
internal sealed class GainProcessor(float gain) : IAudioEffect
{
    private float _gain = gain;

    public void SetParameters(IReadOnlyDictionary<string, float> parameters)
    {
        // Only a present gain_db changes the factor, and it is converted without clamping to any
        // range; for example, 6 dB gives about 1.995. A missing key keeps the current gain.
        if (parameters.TryGetValue("gain_db", out float db))
            _gain = Decibels.ToGain(db);
    }

    public void Process(Span<float> interleaved)
    {
        for (int i = 0; i < interleaved.Length; i++)
            interleaved[i] *= _gain;
    }

    /// <summary>
    /// Nothing carries over between chunks, so there is no state to clear.
    /// </summary>
    public void Reset() { }
}

/// <summary>Amplificar/atenuar o volume por um valor em dB.</summary>
public sealed class AmplifyEffect : EffectDefinition
{
    public override string Type => "amplify";
    public override string Name => "Amplificar";
    public override string Description => "Aumenta ou reduz o volume por um valor fixo.";

    public override IReadOnlyList<EffectParameter> Parameters { get; } =
    [
        new("gain_db", "Ganho", -36f, 36f, 0f, "dB"),
    ];

    public override IAudioEffect Create(int sampleRate, int channels, IReadOnlyDictionary<string, float> parameters)
        => new GainProcessor(Decibels.ToGain(Get(parameters, "gain_db")));
}
