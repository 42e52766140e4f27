using System.Linq;
using System.Threading;
using EditorAudio.Core.Audio;

namespace EditorAudio.Dsp.Spectral;

/// <summary>Espectro calculado: níveis em dB por bin de frequência.</summary>
/// <param name="LevelsDb">Um nível por bin (0..FftSize/2), média das FFTs do áudio,
/// em dB FS (-150 dB no piso). <paramref name="FftSize"/> e <paramref name="SampleRate"/>
/// permitem converter bin ↔ frequência.</param>
public sealed record SpectrumResult(double[] LevelsDb, int FftSize, int SampleRate)
{
    /// <summary>Frequência (Hz) do centro do <paramref name="bin"/>.</summary>
    public double FrequencyOf(int bin) => Fft.BinFrequency(bin, FftSize, SampleRate);

    /// <summary>Bin de maior nível (ignora o bin DC).</summary>
    public int PeakBin()
    {
        var best = 1;
        for (var i = 2; i < LevelsDb.Length; i++)
        {
            if (LevelsDb[i] > LevelsDb[best]) best = i;
        }

        return best;
    }

    /// <summary>Frequência do pico estimada por interpolação parabólica (em escala log) entre
    /// bins — mais precisa que o centro do bin para tons isolados.</summary>
    public double PeakFrequency()
    {
        var k = PeakBin();
        // The edge bins have no neighbour on one side, so no interpolation is done there.
        if (k <= 0 || k >= LevelsDb.Length - 1) return FrequencyOf(k);

        var a = LevelsDb[k - 1];
        var b = LevelsDb[k];
        var c = LevelsDb[k + 1];
        var denom = a - (2 * b) + c;
        // The vertex offset of the parabola through the three levels lies within ±0.5 bin when k
        // is the maximum. It is 0 when the three points are collinear.
        var delta = Math.Abs(denom) < 1e-12 ? 0.0 : 0.5 * (a - c) / denom; // em bins

        var binHz = (double)SampleRate / FftSize;
        return FrequencyOf(k) + (delta * binHz);
    }
}

/// <summary>
/// Análise espectral de um áudio inteiro por média de FFTs (método de Welch com janela de
/// Hann, 50% de sobreposição): reduz a variância da estimativa em relação a um único
/// instantâneo. Resultado em dB (20·log10 da amplitude) por bin de frequência linear.
/// </summary>
public static class SpectrumAnalyzer
{
    /// <summary>Piso (dB) para bins sem energia — evita -∞.</summary>
    public const double FloorDb = -150.0;

    /// <summary>Espectro médio do áudio lido de <paramref name="input"/> (mono — stereo é
    /// somado a partir da média dos canais). O sinal é percorrido por inteiro a partir do
    /// quadro 0; o áudio deve caber em memória como float (4 bytes/quadro).</summary>
    public static SpectrumResult Average(IAudioReader input, int fftSize = 4096,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(input);
        var fft = new Fft(fftSize);
        var window = Fft.Hann(fftSize);
        // A Hann window sums to about N/2, for example about 2048 for 4096.
        var windowSum = window.Sum();
        // Half-window hop gives 50% overlap.
        var hop = fftSize / 2;

        var mono = ReadMono(input, cancellationToken);
        var levels = new double[(fftSize / 2) + 1];
        var re = new double[fftSize];
        var im = new double[fftSize];
        var frames = 0;
        // Samples after the last full window are not analysed. With 10000 samples and a 4096-point
        // FFT, windows start at 0, 2048 and 4096, so samples 8192 to 9999 are left out.
        var lastStart = Math.Max(0, mono.Length - fftSize);

        // Áudio mais curto que a FFT: um único quadro, completado com zeros.
        for (var start = 0; start <= lastStart; start += hop)
        {
            cancellationToken.ThrowIfCancellationRequested();
            for (var i = 0; i < fftSize; i++)
            {
                re[i] = (start + i < mono.Length ? mono[start + i] : 0) * window[i];
                im[i] = 0;
            }

            fft.Transform(re, im);
            for (var k = 0; k < levels.Length; k++)
            {
                // Power is accumulated, so the average is over power and the square root comes
                // afterwards.
                levels[k] += (re[k] * re[k]) + (im[k] * im[k]);
            }

            frames++;
        }

        var db = new double[levels.Length];
        var norm = 2.0 / windowSum; // amplitude de um tom ≈ magnitude do bin
        for (var k = 0; k < levels.Length; k++)
        {
            var amp = Math.Sqrt(levels[k] / Math.Max(frames, 1)) * norm;
            // Zero amplitude goes straight to the floor, since log10(0) is -∞.
            db[k] = amp > 0 ? Math.Max(FloorDb, 20.0 * Math.Log10(amp)) : FloorDb;
        }

        return new SpectrumResult(db, fftSize, input.SampleRate);
    }

    private static float[] ReadMono(IAudioReader input, CancellationToken ct)
    {
        var channels = input.Channels;
        // The array is sized from input.Length. Frames read past that are dropped, and frames
        // never read stay 0.
        var mono = new float[input.Length];
        // read counts samples, not frames. Only whole frames are converted.
        var buffer = new float[8192 * channels];
        long written = 0;
        int read;
        while ((read = input.Read(buffer)) > 0)
        {
            ct.ThrowIfCancellationRequested();
            for (var f = 0; f + channels <= read && written < mono.Length; f += channels)
            {
                var sum = 0f;
                for (var c = 0; c < channels; c++)
                {
                    sum += buffer[f + c];
                }

                // Channels are averaged rather than summed, so identical channels keep their
                // level.
                mono[written++] = sum / channels;
            }
        }

        return mono;
    }
}
