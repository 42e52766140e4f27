/*
 * Removes or isolates the centre of a stereo mix. Both channels go through 2048-point Hann STFT
 * frames at hop 512. For each bin inside the chosen frequency range, a similarity measure between
 * left and right decides how much of the shared centre part to subtract or keep. Outside the
 * range, bins pass unchanged when removing and are zeroed when isolating. Frames are overlap-added
 * into buffers shifted by one FFT size and copied back in place; input with any other channel
 * count is returned untouched.
 */
using EditorAudio.Dsp.Spectral;

namespace EditorAudio.Dsp.Effects;

/// <summary>
/// Separa o que está no centro do estéreo (igual nos dois canais, geralmente a voz) do que difere
/// entre os canais, dentro de uma faixa de frequências. Só funciona em áudio estéreo.
/// </summary>
public sealed class VocalEffect : EffectDefinition
{
    private const int FftSize = 2048;
    private const int Hop = 512;
    private const double OverlapNormalization = 1.5; // janela de Hann em 75 %

    private readonly bool _isolate;

    public VocalEffect(bool isolate)
    {
        _isolate = isolate;
        Parameters = new EffectParameter[]
        {
            new("low_hz", "Frequência mínima", 20, 2000, 120, "Hz", Logarithmic: true),
            new("high_hz", "Frequência máxima", 1000, 20000, 9000, "Hz", Logarithmic: true),
            new("strength", "Intensidade", 0, 1, 1),
        };
    }

    public override string Type => _isolate ? "vocal_isolate" : "vocal_remove";
    public override string Name => _isolate ? "Isolar voz" : "Remover voz (karaokê)";
    public override string Description => _isolate
        ? "Mantém o que está no centro do estéreo (geralmente a voz) dentro da faixa de frequências. Só funciona em áudio estéreo."
        : "Remove o que está no centro do estéreo (geralmente a voz) dentro da faixa de frequências; graves e agudos fora dela ficam. Só funciona em áudio estéreo.";
    public override bool RequiresWholeInput => true;
    public override IReadOnlyList<EffectParameter> Parameters { get; }

    public override IAudioEffect Create(int sampleRate, int channels, IReadOnlyDictionary<string, float> parameters)
        => new Processor(_isolate, sampleRate, channels, Get(parameters, "low_hz"), Get(parameters, "high_hz"), Get(parameters, "strength"));

    private sealed class Processor(bool isolate, int sampleRate, int channels, double lowHz, double highHz, double strength) : IAudioEffect
    {
        public void SetParameters(IReadOnlyDictionary<string, float> parameters) { }
        public void Reset() { }

        public void Process(Span<float> interleaved)
        {
            if (channels != 2) return;
            int frames = interleaved.Length / 2;
            var fft = new Fft(FftSize);
            double[] window = Fft.Hann(FftSize);
            int bins = FftSize / 2 + 1;
            double binHz = sampleRate / (double)FftSize;
            // At 44.1 kHz a bin is about 21.5 Hz wide, so 120 Hz maps to bin 5 and 9000 Hz to bin
            // 418.
            int fromBin = (int)Math.Floor(lowHz / binHz);
            // Max stops the upper bin from falling below the lower one when high is set under low.
            int toBin = (int)Math.Ceiling(Math.Max(lowHz, highHz) / binHz);

            double[] leftRe = new double[FftSize], leftIm = new double[FftSize];
            double[] rightRe = new double[FftSize], rightIm = new double[FftSize];
            double[] outLeft = new double[frames + 4096], outRight = new double[frames + 4096];

            // Starting one frame early means the first samples are covered by all four overlapping
            // frames, which matches the FftSize offset used when writing output.
            for (int start = -FftSize; start < frames; start += Hop)
            {
                for (int i = 0; i < FftSize; i++)
                {
                    int source = start + i;
                    bool inside = source >= 0 && source < frames;
                    leftRe[i] = inside ? interleaved[2 * source] * window[i] : 0;
                    rightRe[i] = inside ? interleaved[2 * source + 1] * window[i] : 0;
                    leftIm[i] = rightIm[i] = 0;
                }
                fft.Transform(leftRe, leftIm, false);
                fft.Transform(rightRe, rightIm, false);

                for (int k = 0; k < bins; k++)
                {
                    if (k < fromBin || k > toBin)
                    {
                        if (!isolate)
                        {
                            // Fora da faixa escolhida: o sinal volta inalterado.
                            SetBin(leftRe, leftIm, k, leftRe[k], leftIm[k]);
                            SetBin(rightRe, rightIm, k, rightRe[k], rightIm[k]);
                        }
                        else
                        {
                            SetBin(leftRe, leftIm, k, 0, 0);
                            SetBin(rightRe, rightIm, k, 0, 0);
                        }
                        continue;
                    }
                    double power = leftRe[k] * leftRe[k] + leftIm[k] * leftIm[k]
                        + rightRe[k] * rightRe[k] + rightIm[k] * rightIm[k];
                    double cross = leftRe[k] * rightRe[k] + leftIm[k] * rightIm[k];
                    // 2·Re(L·conj R)/(|L|²+|R|²) is 1 when L equals R and 0 or less for
                    // uncorrelated or opposite-phase bins, which are clamped to 0. Silent bins
                    // count as 0.
                    double mid = power > 1e-20 ? Math.Clamp(2 * cross / power, 0, 1) : 0;
                    mid *= mid; // curva mais forte

                    double centerRe = (leftRe[k] + rightRe[k]) / 2, centerIm = (leftIm[k] + rightIm[k]) / 2;
                    if (isolate)
                    {
                        // Strength 1 scales the centre by mid, while strength 0 keeps the full
                        // centre. When L equals R, mid is 1 and the bin stays unchanged.
                        double gain = 1 - strength * (1 - mid);
                        SetBin(leftRe, leftIm, k, centerRe * gain, centerIm * gain);
                        // Both channels receive the same centre value, so the isolated band comes
                        // out mono.
                        SetBin(rightRe, rightIm, k, centerRe * gain, centerIm * gain);
                    }
                    else
                    {
                        // When L equals R and strength is 1, subtracting the centre leaves 0,
                        // which removes the centred part. Content that differs between the
                        // channels keeps more of itself.
                        double weight = strength * mid;
                        SetBin(leftRe, leftIm, k, leftRe[k] - weight * centerRe, leftIm[k] - weight * centerIm);
                        SetBin(rightRe, rightIm, k, rightRe[k] - weight * centerRe, rightIm[k] - weight * centerIm);
                    }
                }

                fft.Transform(leftRe, leftIm, true);
                fft.Transform(rightRe, rightIm, true);
                for (int i = 0; i < FftSize; i++)
                {
                    // Analysis and synthesis windowing at 75 % overlap sum to 1.5, which this
                    // normalization removes.
                    outLeft[start + FftSize + i] += leftRe[i] * window[i] / OverlapNormalization;
                    outRight[start + FftSize + i] += rightRe[i] * window[i] / OverlapNormalization;
                }
            }

            for (int f = 0; f < frames; f++)
            {
                interleaved[2 * f] = (float)outLeft[f + FftSize];
                interleaved[2 * f + 1] = (float)outRight[f + FftSize];
            }
        }

        private static void SetBin(double[] re, double[] im, int k, double valueRe, double valueIm)
        {
            re[k] = valueRe; im[k] = valueIm;
            // Bins 0 and N/2 have no mirror; every other bin's mirror gets the conjugate so the
            // inverse transform stays real.
            if (k > 0 && k < FftSize / 2) { re[FftSize - k] = valueRe; im[FftSize - k] = -valueIm; }
        }
    }
}
