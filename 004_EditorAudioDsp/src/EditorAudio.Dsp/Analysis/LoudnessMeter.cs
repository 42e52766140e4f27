using EditorAudio.Core.Audio;
using EditorAudio.Dsp.Filters;

namespace EditorAudio.Dsp.Analysis;

/// <summary>Loudness integrado (LUFS) pela ITU-R BS.1770: ponderação K, blocos de 400 ms com 75 % de
/// sobreposição, porta absoluta de -70 LUFS e relativa de -10 LU.</summary>
public static class LoudnessMeter
{
    private const double AbsoluteGate = -70, RelativeGate = -10;

    /// <summary>Loudness integrado da entrada; -∞ em silêncio ou em áudio mais curto que um bloco.</summary>
    public static double Integrated(IAudioReader input)
    {
        ArgumentNullException.ThrowIfNull(input);
        int channels = input.Channels, rate = input.SampleRate;
        var shelf = new Biquad(channels) { Coefficients = Shelf(rate) };
        var highPass = new Biquad(channels) { Coefficients = HighPass(rate) };

        // Sub-blocos de 100 ms: um bloco de 400 ms são quatro seguidos, o passo é um.
        int step = (int)Math.Round(rate * 0.1);
        var quarters = new List<double>();
        double energy = 0;
        int inQuarter = 0;
        var buffer = new float[8192 * channels];
        int read;
        while ((read = input.Read(buffer)) > 0)
        {
            Span<float> block = buffer.AsSpan(0, read - read % channels);
            shelf.Process(block);
            highPass.Process(block);
            for (int i = 0; i < block.Length; i += channels)
            {
                for (int c = 0; c < channels; c++) energy += block[i + c] * (double)block[i + c];
                if (++inQuarter == step)
                {
                    quarters.Add(energy / step);
                    energy = 0;
                    inQuarter = 0;
                }
            }
        }

        var blocks = new List<double>();
        for (int i = 0; i + 4 <= quarters.Count; i++)
            blocks.Add((quarters[i] + quarters[i + 1] + quarters[i + 2] + quarters[i + 3]) / 4);

        var absolute = blocks.Where(z => Loudness(z) > AbsoluteGate).ToList();
        if (absolute.Count == 0) return double.NegativeInfinity;
        double threshold = Loudness(absolute.Average()) + RelativeGate;
        var gated = absolute.Where(z => Loudness(z) > threshold).ToList();
        return gated.Count == 0 ? double.NegativeInfinity : Loudness(gated.Average());
    }

    private static double Loudness(double meanSquare) =>
        meanSquare <= 0 ? double.NegativeInfinity : -0.691 + 10 * Math.Log10(meanSquare);

    // Pré-filtro (prateleira alta de +4 dB) e filtro RLB (passa-altas), pela transformada bilinear
    // dos protótipos analógicos da norma, para qualquer taxa.
    private static BiquadCoefficients Shelf(int rate)
    {
        double k = Math.Tan(Math.PI * 1681.974450955533 / rate), q = 0.7071752369554196;
        double vh = Math.Pow(10, 3.999843853973347 / 20), vb = Math.Pow(vh, 0.4996667741545416);
        double a0 = 1 + k / q + k * k;
        return new BiquadCoefficients((vh + vb * k / q + k * k) / a0, 2 * (k * k - vh) / a0,
            (vh - vb * k / q + k * k) / a0, 2 * (k * k - 1) / a0, (1 - k / q + k * k) / a0);
    }

    private static BiquadCoefficients HighPass(int rate)
    {
        double k = Math.Tan(Math.PI * 38.13547087602444 / rate), q = 0.5003270373238773;
        double a0 = 1 + k / q + k * k;
        return new BiquadCoefficients(1, -2, 1, 2 * (k * k - 1) / a0, (1 - k / q + k * k) / a0);
    }
}
