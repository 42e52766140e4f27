/*
 * Produces a fixed-frequency tone in the chosen waveform for the base generator's frame-driven
 * writer. CreateSource reads shape, frequency and amplitude once, then returns a closure that
 * computes each sample from the frame index alone.
 */
using EditorAudio.Dsp.Effects;

namespace EditorAudio.Dsp.Generators;

/// <summary>
/// Tom senoidal ou com forma de onda (quadrada, serra, triângulo) em uma frequência fixa, por uma
/// duração definida.
/// </summary>
public sealed class ToneGenerator : GeneratorDefinition
{
    public override string Type => "gen_tone";
    public override string Name => "Tom";
    public override string Description => "Um tom contínuo (referência de afinação, teste de equipamento).";

    public override IReadOnlyList<EffectParameter> Parameters { get; } =
    [
        EffectParameter.Choice("shape", "Forma de onda", Shapes),
        new EffectParameter("frequency", "Frequência", 20, 20000, 440f, "Hz", true),
        new EffectParameter("amplitude", "Amplitude", 0f, 1f, 0.8f),
        Duration(),
    ];

    protected override Func<long, int, float> CreateSource(int sampleRate, int channels, long totalFrames,
        IReadOnlyDictionary<string, float> parameters)
    {
        // Rounded to the nearest index. Any value other than 1, 2 or 3 falls through to the sine
        // case in Wave.
        var shape = (int)Math.Round(Get(parameters, "shape"));
        var frequency = Get(parameters, "frequency");
        var amplitude = Get(parameters, "amplitude");
        return (n, _) =>
        {
            // Phase comes from the absolute frame rather than an accumulator, so every channel
            // gets the same value and a writer Reset restarts the tone. Example: 440 Hz at 48000
            // Hz, frame 120 gives 120·440/48000 = 1.1, so phase 0.1.
            var phase = ((double)n * frequency / sampleRate) % 1.0;
            return amplitude * Wave(shape, phase);
        };
    }
}
