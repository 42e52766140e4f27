/*
 * Reverb with the Freeverb layout. A scaled mono sum of the input feeds eight parallel combs with
 * lowpass feedback, then four allpasses in series, for each side. The right side's delays are 23
 * samples longer so the two sides differ. SetParameters maps the 0–1 controls onto comb feedback,
 * damping and wet and dry gains, and Process mixes both reverb sides back with the dry signal.
 */
namespace EditorAudio.Dsp.Effects;

public sealed class ReverbEffect : EffectDefinition
{
    public override string Type => "reverb";
    public override string Name => "Reverb";
    public override string Description => "Simula a reverberação de uma sala.";

    public override IAudioEffect Create(int sampleRate, int channels, IReadOnlyDictionary<string, float> parameters)
    {
        var processor = new Freeverb(this, sampleRate, channels);
        processor.SetParameters(parameters);
        return processor;
    }

    public override IReadOnlyList<EffectParameter> Parameters { get; } =
    [
        new("room_size", "Tamanho da sala", 0, 1, 0.6f),
        new("damping", "Amortecimento", 0, 1, 0.5f),
        new("wet", "Nível do reverb", 0, 1, 0.3f),
        new("dry", "Nível original", 0, 1, 0.8f),
        new("width", "Largura estéreo", 0, 1, 1f),
    ];

    private sealed class Freeverb : IAudioEffect
    {
        private const float FixedGain = 0.015f;
        private static readonly int[] CombTuning = [1116, 1188, 1277, 1356, 1422, 1491, 1557, 1617];
        private static readonly int[] AllpassTuning = [556, 441, 341, 225];
        private const int StereoSpread = 23;
        private readonly ReverbEffect _definition;
        private readonly int _channels;
        private readonly Comb[][] _combs;
        private readonly Allpass[][] _allpasses;
        private float _wet1, _wet2, _dry;

        public Freeverb(ReverbEffect definition, int sampleRate, int channels)
        {
            _definition = definition;
            _channels = channels;
            // Tunings are in samples at 44.1 kHz; at 48 kHz, for example, 1116 becomes 1214.
            double scale = sampleRate / 44100.0;
            _combs = new Comb[2][];
            _allpasses = new Allpass[2][];
            for (int c = 0; c < 2; c++)
            {
                int spread = c * StereoSpread;
                _combs[c] = CombTuning.Select(t => new Comb((int)Math.Max(1, (t + spread) * scale))).ToArray();
                _allpasses[c] = AllpassTuning.Select(t => new Allpass((int)Math.Max(1, (t + spread) * scale))).ToArray();
            }
        }

        public void SetParameters(IReadOnlyDictionary<string, float> p)
        {
            // Comb feedback spans 0.7 to 0.98, below 1, so the tail decays.
            float roomSize = _definition.Get(p, "room_size") * 0.28f + 0.7f;
            float damping = _definition.Get(p, "damping") * 0.4f;
            foreach (var channel in _combs)
                foreach (var comb in channel) { comb.Feedback = roomSize; comb.Damping = damping; }

            float wet = _definition.Get(p, "wet") * 3;
            float width = _definition.Get(p, "width");
            // Width 1 sends each side only to its own channel; width 0 gives both sides the same
            // weight, wet/2, which collapses the reverb to mono.
            _wet1 = wet * (width / 2 + 0.5f);
            _wet2 = wet * ((1 - width) / 2);
            // Dry is doubled here and halved in Process, so dry 0.8 passes the input at 0.8.
            _dry = _definition.Get(p, "dry") * 2;
        }

        public void Process(Span<float> interleaved)
        {
            for (int f = 0; f < interleaved.Length; f += _channels)
            {
                float left = interleaved[f];
                // For mono input the single channel serves as both sides, which doubles the level
                // fed to the combs.
                float right = _channels > 1 ? interleaved[f + 1] : left;
                float input = (left + right) * FixedGain;
                float outLeft = 0, outRight = 0;
                for (int i = 0; i < CombTuning.Length; i++)
                {
                    outLeft += _combs[0][i].Process(input);
                    outRight += _combs[1][i].Process(input);
                }
                for (int i = 0; i < AllpassTuning.Length; i++)
                {
                    outLeft = _allpasses[0][i].Process(outLeft);
                    outRight = _allpasses[1][i].Process(outRight);
                }
                // With more than two channels, only the first two are rewritten and the rest pass
                // through unchanged.
                if (_channels > 1)
                {
                    interleaved[f] = outLeft * _wet1 + outRight * _wet2 + left * _dry / 2;
                    interleaved[f + 1] = outRight * _wet1 + outLeft * _wet2 + right * _dry / 2;
                }
                else
                {
                    // Mono output adds both wet gains together, so width has no effect.
                    interleaved[f] = outLeft * (_wet1 + _wet2) + left * _dry / 2;
                }
            }
        }

        public void Reset()
        {
            foreach (var channel in _combs) foreach (var comb in channel) comb.Clear();
            foreach (var channel in _allpasses) foreach (var allpass in channel) allpass.Clear();
        }

        private sealed class Comb
        {
            private readonly float[] _buffer;
            private int _index;
            private float _store;
            public Comb(int size) => _buffer = new float[Math.Max(1, size)];
            public float Feedback { get; set; }
            public float Damping { get; set; }
            public float Process(float input)
            {
                float output = _buffer[_index];
                // A one-pole lowpass on the fed-back signal: higher damping removes more high
                // frequencies on each pass.
                _store = output * (1 - Damping) + _store * Damping;
                _buffer[_index] = input + _store * Feedback;
                _index = (_index + 1) % _buffer.Length;
                return output;
            }
            public void Clear() { Array.Clear(_buffer); _store = 0; }
        }

        private sealed class Allpass
        {
            private readonly float[] _buffer;
            private int _index;
            public Allpass(int size) => _buffer = new float[Math.Max(1, size)];
            public float Process(float input)
            {
                float buffered = _buffer[_index];
                // Allpass stage with a fixed feedback of 0.5 that diffuses the summed comb output
                // in time.
                float output = buffered - input;
                _buffer[_index] = input + buffered * 0.5f;
                _index = (_index + 1) % _buffer.Length;
                return output;
            }
            public void Clear() => Array.Clear(_buffer);
        }
    }
}
