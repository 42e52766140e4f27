/*
 * Holds the fixed list of available generators and matches them by exact Type string. Find returns
 * null when no Type matches.
 */
namespace EditorAudio.Dsp.Generators;

public static class GeneratorCatalog
{
    public static IReadOnlyList<GeneratorDefinition> All { get; } =
    [
        new ToneGenerator(),
        new ChirpGenerator(),
        new NoiseGenerator(),
        new SilenceGenerator(),
        new RhythmGenerator()
    ];

    public static GeneratorDefinition? Find(string type) => All.FirstOrDefault(g => g.Type == type);
}
