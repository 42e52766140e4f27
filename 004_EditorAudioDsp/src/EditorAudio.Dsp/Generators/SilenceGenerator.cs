/*
 * Generator whose source returns 0 for every frame and channel. Duration, default 5, is its only
 * parameter, so it alone sets how much silence is produced.
 */
using EditorAudio.Dsp.Effects;

namespace EditorAudio.Dsp.Generators;

/// <summary>Preenche com silêncio — útil para abrir espaço ou inserir pausas.</summary>
public sealed class SilenceGenerator : GeneratorDefinition
{
    public override string Type => "gen_silence";
    public override string Name => "Silêncio";
    public override string Description => "Silêncio absoluto (abrir espaço, pausas).";

    public override IReadOnlyList<EffectParameter> Parameters { get; } =
    [
        Duration(5f)
    ];

    protected override Func<long, int, float> CreateSource(int sampleRate, int channels,
        long totalFrames, IReadOnlyDictionary<string, float> parameters)
        => (_, _) => 0f;
}
