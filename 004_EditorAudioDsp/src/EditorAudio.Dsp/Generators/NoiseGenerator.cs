using EditorAudio.Dsp.Effects;

namespace EditorAudio.Dsp.Generators;

/// <summary>
/// Ruído com semente fixa: cada instância criada gera a mesma sequência. O rosa usa o filtro de
/// Paul Kellet; o marrom, um integrador com vazamento sobre o ruído branco.
/// </summary>
public sealed class NoiseGenerator : GeneratorDefinition
{
    public override string Type => "gen_noise";
    public override string Name => "Ruído";
    public override string Description => "Ruído branco, rosa ou marrom (testes, mascaramento, efeito de chuva/vento).";

    public override IReadOnlyList<EffectParameter> Parameters { get; } =
    [
        EffectParameter.Choice("kind", "Tipo", "Branco", "Rosa", "Marrom"),
        new EffectParameter("amplitude", "Amplitude", 0f, 1f, 0.5f),
        Duration(),
    ];

    protected override Func<long, int, float> CreateSource(int sampleRate, int channels, long totalFrames,
        IReadOnlyDictionary<string, float> parameters)
    {
        var kind = (int)Math.Round(Get(parameters, "kind"));
        var amplitude = Get(parameters, "amplitude");
        // Fixed seed, so each instance gives the same sequence. Reset on the writer does not
        // rewind it, because the Random lives in the closure.
        var random = new Random(12345);
        var state = new double[channels * 7]; // 7 estados por canal (o rosa usa todos; o marrom, o primeiro)
        return (_, ch) =>
        {
            // One draw per call, so each channel gets its own uniform value in [-1, 1).
            var white = (random.NextDouble() * 2.0) - 1.0;
            var i = ch * 7;
            switch (kind)
            {
                case 1:
                    // Filtro de ruído rosa de Paul Kellet.
                    state[i + 0] = (0.99886 * state[i + 0]) + (white * 0.0555179);
                    state[i + 1] = (0.99332 * state[i + 1]) + (white * 0.0750759);
                    state[i + 2] = (0.96900 * state[i + 2]) + (white * 0.1538520);
                    state[i + 3] = (0.86650 * state[i + 3]) + (white * 0.3104856);
                    state[i + 4] = (0.55000 * state[i + 4]) + (white * 0.5329522);
                    state[i + 5] = (-0.7616 * state[i + 5]) - (white * 0.0168980);
                    var pink = state[i + 0] + state[i + 1] + state[i + 2] + state[i + 3] + state[i + 4]
                        + state[i + 5] + state[i + 6] + (white * 0.5362);
                    // Updated after the sum, so the next sample sees this sample's white term, a
                    // one-sample delay.
                    state[i + 6] = white * 0.115926;
                    // The 0.11 gain brings the summed filter to roughly ±1, and the clamp cuts the
                    // peaks that remain.
                    return (float)(amplitude * Math.Clamp(pink * 0.11, -1.0, 1.0));
                case 2:
                    state[i] = (state[i] + (0.02 * white)) / 1.02; // integrador com vazamento (marrom)
                    // The leak holds |state| at or below 1 (fixed point s = (s + 0.02)/1.02 gives
                    // s = 1). The ×3.5 gain restores level, so the clamp is needed.
                    return (float)(amplitude * Math.Clamp(state[i] * 3.5, -1.0, 1.0));
                default:
                    return (float)(amplitude * white);
            }
        };
    }
}
