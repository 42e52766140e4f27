/*
 * Computes an in-place complex FFT of one fixed power-of-two size, using cosine and sine tables
 * built once in the constructor and reused by every Transform call. Transform first reorders both
 * arrays by bit reversal, then runs butterfly passes of doubling length. The inverse flips the
 * twiddle sign and scales by 1/N.
 */
namespace EditorAudio.Dsp.Spectral;

/// <summary>FFT complexa radix-2 no lugar; a inversa já divide por N.</summary>
public sealed class Fft
{
    private readonly int _size;
    private readonly double[] _cos;
    private readonly double[] _sin;

    public Fft(int size)
    {
        // size & (size - 1) is zero only for powers of two: 8 & 7 = 0, but 12 & 11 = 8.
        if (size < 2 || (size & (size - 1)) != 0)
            throw new ArgumentException("O tamanho da FFT precisa ser potência de 2.", nameof(size));
        _size = size;
        // Half a turn of twiddles is enough, because the index k * step used below always stays
        // under size / 2.
        _cos = new double[size / 2];
        _sin = new double[size / 2];
        for (int i = 0; i < size / 2; i++)
        {
            _cos[i] = Math.Cos(2 * Math.PI * i / size);
            _sin[i] = Math.Sin(2 * Math.PI * i / size);
        }
    }

    public void Transform(double[] re, double[] im, bool inverse = false)
    {
        int n = _size;
        // Advances j as the bit-reversed count of i by clearing its high set bits and then setting
        // the next one. For n = 8, i = 1 pairs with j = 4 and i = 3 with j = 6, while i = 2 maps
        // to itself.
        for (int i = 1, j = 0; i < n; i++)
        {
            int bit = n >> 1;
            for (; (j & bit) != 0; bit >>= 1) j ^= bit;
            j ^= bit;
            if (i < j) { (re[i], re[j]) = (re[j], re[i]); (im[i], im[j]) = (im[j], im[i]); }
        }

        double sign = inverse ? 1 : -1;
        for (int length = 2; length <= n; length <<= 1)
        {
            int half = length / 2, step = n / length;
            for (int start = 0; start < n; start += length)
            {
                for (int k = 0; k < half; k++)
                {
                    // k * step equals k * n / length, so the entry is the angle 2πk/length for
                    // this pass; the sign selects e^(-i…) forward and e^(+i…) inverse.
                    double wr = _cos[k * step], wi = sign * _sin[k * step];
                    int a = start + k, b = a + half;
                    double tr = re[b] * wr - im[b] * wi, ti = re[b] * wi + im[b] * wr;
                    re[b] = re[a] - tr; im[b] = im[a] - ti;
                    re[a] += tr; im[a] += ti;
                }
            }
        }

        if (inverse)
            for (int i = 0; i < n; i++) { re[i] /= n; im[i] /= n; }
    }

    /// <summary>Janela de Hann periódica: a soma dos quadrados a 75 % de sobreposição é 1,5.</summary>
    public static double[] Hann(int n)
    {
        var window = new double[n];
        // Dividing by n rather than n - 1 is what makes the window periodic.
        for (int i = 0; i < n; i++) window[i] = 0.5 - 0.5 * Math.Cos(2 * Math.PI * i / n);
        return window;
    }

    /// <summary>Frequência (Hz) do centro do <paramref name="bin"/>.</summary>
    public static double BinFrequency(int bin, int fftSize, int sampleRate) => bin * (double)sampleRate / fftSize;
}
