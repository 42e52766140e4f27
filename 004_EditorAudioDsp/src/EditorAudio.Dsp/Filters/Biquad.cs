/*
 * Builds second-order filter coefficients for low-pass, high-pass, peaking and shelving shapes
 * from standard bilinear-transform formulas, then runs them with per-channel state in transposed
 * direct form II. Each factory clamps the frequency into the usable band and divides every term by
 * a0, so processing never has to. MagnitudeAt evaluates the same coefficients for display without
 * touching any filter state. A new Biquad starts as the identity filter. An assigned Coefficients
 * value takes effect on the next Process call, and the z1/z2 history is kept until Reset.
 */
namespace EditorAudio.Dsp.Filters;

/// <summary>Coeficientes normalizados (A0 = 1) de um filtro de segunda ordem.</summary>
public readonly record struct BiquadCoefficients(double B0, double B1, double B2, double A1, double A2)
{
    public static BiquadCoefficients Identity => new(1, 0, 0, 0, 0);

    public static BiquadCoefficients LowPass(double sampleRate, double frequency, double q)
    {
        var (cos, alpha) = Prepare(sampleRate, frequency, q);
        return Normalize((1 - cos) / 2, 1 - cos, (1 - cos) / 2, 1 + alpha, -2 * cos, 1 - alpha);
    }

    public static BiquadCoefficients HighPass(double sampleRate, double frequency, double q)
    {
        var (cos, alpha) = Prepare(sampleRate, frequency, q);
        return Normalize((1 + cos) / 2, -(1 + cos), (1 + cos) / 2, 1 + alpha, -2 * cos, 1 - alpha);
    }

    public static BiquadCoefficients Peaking(double sampleRate, double frequency, double q, double gainDb)
    {
        var (cos, alpha) = Prepare(sampleRate, frequency, q);
        // a is the square root of the linear peak gain: +6 dB gives 10^(6/40) ≈ 1.41, and the
        // centre gain a² ≈ 2.0.
        double a = Math.Pow(10, gainDb / 40);
        return Normalize(1 + alpha * a, -2 * cos, 1 - alpha * a, 1 + alpha / a, -2 * cos, 1 - alpha / a);
    }

    public static BiquadCoefficients LowShelf(double sampleRate, double frequency, double gainDb)
    {
        // A Q of √0.5 gives shelf slope 1. The returned alpha serves as beta here, and b =
        // 2·√a·beta.
        var (cos, beta) = Prepare(sampleRate, frequency, Math.Sqrt(0.5)); // shelving: S = 1
        double a = Math.Pow(10, gainDb / 40), b = 2 * Math.Sqrt(a) * beta;
        return Normalize(
            a * (a + 1 - (a - 1) * cos + b),
            2 * a * (a - 1 - (a + 1) * cos),
            a * (a + 1 - (a - 1) * cos - b),
            a + 1 + (a - 1) * cos + b,
            -2 * (a - 1 + (a + 1) * cos),
            a + 1 + (a - 1) * cos - b);
    }

    public static BiquadCoefficients HighShelf(double sampleRate, double frequency, double gainDb)
    {
        var (cos, beta) = Prepare(sampleRate, frequency, Math.Sqrt(0.5));
        double a = Math.Pow(10, gainDb / 40), b = 2 * Math.Sqrt(a) * beta;
        return Normalize(
            a * (a + 1 + (a - 1) * cos + b),
            -2 * a * (a - 1 + (a + 1) * cos),
            a * (a + 1 + (a - 1) * cos - b),
            a + 1 - (a - 1) * cos + b,
            2 * (a - 1 - (a + 1) * cos),
            a + 1 - (a - 1) * cos - b);
    }

    /// <summary>Magnitude da resposta em uma frequência — usada pelo gráfico de resposta do filtro.</summary>
    public double MagnitudeAt(double sampleRate, double frequency)
    {
        // w is the normalised angular frequency, and the transfer function is evaluated at e^{jw}
        // on the unit circle.
        double w = 2 * Math.PI * frequency / sampleRate;
        double cw = Math.Cos(w), sw = Math.Sin(w), c2 = Math.Cos(2 * w), s2 = Math.Sin(2 * w);
        // The real and imaginary parts of the numerator and denominator polynomials are built from
        // cos and sin of w and 2w. Their signs do not matter once squared.
        double num1 = B0 + B1 * cw + B2 * c2, num2 = B1 * sw + B2 * s2;
        double den1 = 1 + A1 * cw + A2 * c2, den2 = A1 * sw + A2 * s2;
        return Math.Sqrt((num1 * num1 + num2 * num2) / (den1 * den1 + den2 * den2));
    }

    private static (double Cos, double Alpha) Prepare(double sampleRate, double frequency, double q)
    {
        // Keeps the frequency between 1 Hz and 1 Hz below Nyquist, so w0 stays inside (0, π) and
        // sin(w0) never becomes zero. Q is floored at 0.01 to keep alpha finite.
        double f = Math.Clamp(frequency, 1, sampleRate / 2 - 1);
        double w0 = 2 * Math.PI * f / sampleRate;
        return (Math.Cos(w0), Math.Sin(w0) / (2 * Math.Max(q, 0.01)));
    }

    private static BiquadCoefficients Normalize(double b0, double b1, double b2, double a0, double a1, double a2)
        => new(b0 / a0, b1 / a0, b2 / a0, a1 / a0, a2 / a0);
}

/// <summary>Biquad (forma direta transposta II) com estado independente por canal.</summary>
public sealed class Biquad
{
    private readonly int _channels;
    private readonly double[] _z1;
    private readonly double[] _z2;

    public Biquad(int channels)
    {
        _channels = channels;
        _z1 = new double[channels];
        _z2 = new double[channels];
        Coefficients = BiquadCoefficients.Identity;
    }

    public BiquadCoefficients Coefficients { get; set; }

    public void Process(Span<float> interleaved)
    {
        var c = Coefficients;
        for (int i = 0; i < interleaved.Length; i++)
        {
            // The channel comes from the sample's position in the interleaved buffer. The span
            // must start on a frame boundary, or samples would update another channel's state.
            int ch = i % _channels;
            double x = interleaved[i];
            // y uses the stored z1 first, and then both delays are updated from x and y for the
            // next sample. Changing this order would break the transposed form.
            double y = c.B0 * x + _z1[ch];
            _z1[ch] = c.B1 * x - c.A1 * y + _z2[ch];
            _z2[ch] = c.B2 * x - c.A2 * y;
            interleaved[i] = (float)y;
        }
    }

    public void Reset()
    {
        Array.Clear(_z1);
        Array.Clear(_z2);
    }
}
