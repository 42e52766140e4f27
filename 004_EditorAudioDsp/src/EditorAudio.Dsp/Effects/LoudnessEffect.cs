using EditorAudio.Core.Audio;
using EditorAudio.Dsp.Analysis;

namespace EditorAudio.Dsp.Effects;

/// <summary>
/// Normaliza pelo <b>loudness percebido</b> (LUFS), não pelo pico: é o que diferencia um áudio
/// que "parece alto" de um que só tem um pico isolado.
/// </summary>
public sealed class LoudnessEffect : EffectDefinition
{
    public override string Type => "loudness";
    public override string Name => "Normalizar loudness";

    public override string Description =>
        "Ajusta o volume percebido (LUFS). Referências: podcast −16, streaming −14, broadcast −23.";

    public override IReadOnlyList<EffectParameter> Parameters { get; } =
    [
        new("target_lufs", "Loudness alvo", -36f, -5f, -16f, "LUFS"),
        new("gain_db", "Ganho calculado", -96f, 96f, 0f, "dB", Hidden: true),
    ];

    public override bool NeedsAnalysis => true;

    public override IReadOnlyDictionary<string, float> Analyze(
        IAudioReader input, IReadOnlyDictionary<string, float> parameters)
    {
        double lufs = LoudnessMeter.Integrated(input);
        // A gain of 0 dB leaves silence untouched instead of producing an infinite gain.
        float gainDb = double.IsNegativeInfinity(lufs) ? 0f    // silêncio não tem loudness definido
            : (float)(Get(parameters, "target_lufs") - lufs);
        // This returns a copy, so the caller's map keeps no computed gain.
        return new Dictionary<string, float>(parameters) { ["gain_db"] = gainDb };
    }

    /// <summary>
    /// If Analyze was not called, gain_db takes its default of 0 dB and the audio passes through at
    /// unity gain.
    /// </summary>
    public override IAudioEffect Create(int sampleRate, int channels, IReadOnlyDictionary<string, float> parameters)
        => new GainProcessor(Decibels.ToGain(Get(parameters, "gain_db")));
}
