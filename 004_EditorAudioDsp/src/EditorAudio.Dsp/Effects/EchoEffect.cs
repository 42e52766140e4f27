/*
 * Feedback echo: a circular delay line sized for the 2000 ms maximum stores the input plus the
 * feedback-scaled delayed signal. The output is the dry input plus the mix-scaled delayed signal.
 * SetParameters can change delay, feedback and mix between Process calls without clearing the
 * line.
 */
namespace EditorAudio.Dsp.Effects;

public sealed class EchoEffect : EffectDefinition
{
    private const float MaxDelayMs = 2000;
    public override string Type => "echo";
    public override string Name => "Eco";
    public override string Description => "Repete o som após um intervalo, com repetições que decaem.";

    public override IAudioEffect Create(int sampleRate, int channels, IReadOnlyDictionary<string, float> parameters)
    {
        var processor = new Processor(this, sampleRate, channels);
        processor.SetParameters(parameters);
        return processor;
    }

    public override IReadOnlyList<EffectParameter> Parameters { get; } =
    [
        new("delay_ms", "Intervalo", 10, MaxDelayMs, 350, "ms"),
        new("feedback", "Realimentação", 0, 0.95f, 0.4f),
        new("mix", "Nível do eco", 0, 1, 0.35f),
    ];

    private sealed class Processor(EchoEffect definition, int sampleRate, int channels) : IAudioEffect
    {
        /// <summary>
        /// At 48 kHz this holds 96001 frames per channel, more than the largest delay, so the read
        /// and write positions never coincide.
        /// </summary>
        private readonly float[] _line = new float[(int)(MaxDelayMs * 0.001 * sampleRate + 1) * channels];
        private int _position;
        private int _delayFrames;
        private float _feedback, _mix;

        public void SetParameters(IReadOnlyDictionary<string, float> p)
        {
            _delayFrames = Math.Max(1, (int)(definition.Get(p, "delay_ms") * 0.001 * sampleRate));
            _feedback = definition.Get(p, "feedback");
            _mix = definition.Get(p, "mix");
        }

        public void Process(Span<float> interleaved)
        {
            int frames = _line.Length / channels;
            for (int f = 0; f < interleaved.Length; f += channels)
            {
                // Adding the line length before the modulo keeps the index non-negative.
                int readAt = (_position - _delayFrames + frames) % frames;
                for (int c = 0; c < channels; c++)
                {
                    float input = interleaved[f + c];
                    float delayed = _line[readAt * channels + c];
                    // Each repeat is feedback times the one before: with 0.4, the echoes fall to
                    // 0.4, 0.16 and 0.064 of the first, each scaled by mix in the output.
                    _line[_position * channels + c] = input + delayed * _feedback;
                    interleaved[f + c] = input + delayed * _mix;
                }
                _position = (_position + 1) % frames;
            }
        }

        public void Reset() { Array.Clear(_line); _position = 0; }
    }
}
