using System.Collections.Immutable;

namespace EditorAudio.Core.Model;

/// <summary>Evaluates a <see cref="Clip"/>'s fades and body envelope at clip-relative offsets.</summary>
public static class ClipGain
{
    public const float MaxEnvelopeGain = 2f;

    /// <summary>True when <paramref name="clip"/> varies within its own bounds — a fade area or a
    /// body breakpoint.</summary>
    public static bool HasCurve(Clip clip)
    {
        ArgumentNullException.ThrowIfNull(clip);
        return clip.FadeIn.Length > 0 || clip.FadeOut.Length > 0 || !clip.Envelope.IsDefaultOrEmpty;
    }

    public static float FadeShape(FadeCurve curve, double t)
    {
        // The clamp keeps the shape within [0, 1] for offsets past the fade area.
        t = Math.Clamp(t, 0, 1);
        return curve switch
        {
            FadeCurve.Logarithmic => t <= 0 ? 0f : (float)Math.Pow(10, (t - 1) * 3),
            FadeCurve.SCurve => (float)(0.5 - 0.5 * Math.Cos(Math.PI * t)),
            _ => (float)t,
        };
    }

    /// <summary>Linear interpolation between the breakpoints, flat past either end.
    /// <c>points</c> must be sorted by offset.</summary>
    public static float Envelope(ImmutableArray<EnvelopePoint> points, double offset)
    {
        if (points.IsDefaultOrEmpty) return 1f;
        if (offset <= points[0].Offset) return points[0].Gain;
        if (offset >= points[^1].Offset) return points[^1].Gain;

        int lo = 0;
        int hi = points.Length - 1;
        // Invariant: points[lo].Offset <= offset < points[hi].Offset. The early returns establish
        // it, so right.Offset - left.Offset is never zero, even with duplicate offsets.
        while (hi - lo > 1)
        {
            int mid = (lo + hi) / 2;
            if (points[mid].Offset <= offset) lo = mid;
            else hi = mid;
        }

        var left = points[lo];
        var right = points[hi];
        double t = (offset - left.Offset) / (right.Offset - left.Offset);
        return (float)(left.Gain + (right.Gain - left.Gain) * t);
    }

    /// <summary>The clip's contribution at a clip-relative offset: its gain times envelope and fades.</summary>
    public static float At(Clip clip, double offset)
    {
        ArgumentNullException.ThrowIfNull(clip);

        float gain = clip.Gain * Envelope(clip.Envelope, offset);

        if (clip.FadeIn.Length > 0 && offset < clip.FadeIn.Length)
            gain *= FadeShape(clip.FadeIn.Curve, offset / clip.FadeIn.Length);

        // The fade-out is measured from the clip's end, mirroring the fade-in. If the two fade
        // areas overlap, both factors multiply.
        long fadeOutStart = clip.Length - clip.FadeOut.Length;
        if (clip.FadeOut.Length > 0 && offset >= fadeOutStart)
            gain *= FadeShape(clip.FadeOut.Curve, (clip.Length - offset) / clip.FadeOut.Length);

        return gain;
    }

    /// <summary>Fills <paramref name="gains"/> for <c>[offsetStart, offsetStart + gains.Length)</c>.</summary>
    public static void Fill(Clip clip, long offsetStart, Span<float> gains)
    {
        // Each frame is evaluated independently through At.
        for (int i = 0; i < gains.Length; i++)
            gains[i] = At(clip, offsetStart + i);
    }
}
