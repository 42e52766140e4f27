using EditorAudio.Core.Audio;
using EditorAudio.Dsp.Analysis;

namespace EditorAudio.Dsp.Effects;

/// <summary>
/// Ajusta o volume para que o pico chegue a um nível alvo. O ganho depende do áudio inteiro,
/// por isso <see cref="Analyze"/> mede a entrada e devolve o valor pronto.
/// </summary>
public sealed class NormalizeEffect : EffectDefinition
{
    public override string Type => "normalize";
    public override string Name => "Normalizar";
    public override string Description => "Ajusta o volume para que o pico chegue ao nível escolhido.";

    public override IReadOnlyList<EffectParameter> Parameters { get; } =
    [
        new("peak_db", "Pico máximo", -24f, 0f, -1f, "dBFS"),
        new("gain_db", "Ganho calculado", -96f, 96f, 0f, "dB", Hidden: true),
    ];

    public override bool NeedsAnalysis => true;

    public override IReadOnlyDictionary<string, float> Analyze(
        IAudioReader input, IReadOnlyDictionary<string, float> parameters)
    {
        // The peak is measured over the whole input, which is why this effect declares
        // NeedsAnalysis.
        float peak = AudioMeasurements.Peak(input);                 // amplitude linear
        float gainDb = peak <= 0f ? 0f :                            // em silêncio não aplica ganho
            (float)(Get(parameters, "peak_db") - Decibels.FromGain(peak));
        // This returns a copy with the hidden gain_db, which Create then clamps to ±96 dB.
        return new Dictionary<string, float>(parameters) { ["gain_db"] = gainDb };
    }

    public override IAudioEffect Create(int sampleRate, int channels, IReadOnlyDictionary<string, float> parameters)
        => new GainProcessor(Decibels.ToGain(Get(parameters, "gain_db")));
}
