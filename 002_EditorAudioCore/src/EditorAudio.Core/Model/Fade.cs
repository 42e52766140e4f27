namespace EditorAudio.Core.Model;

public enum FadeCurve
{
    Linear,

    /// <summary>Equal perceived loudness steps — a straight line in dB.</summary>
    Logarithmic,

    /// <summary>Raised-cosine shape, easing in and out.</summary>
    SCurve,
}

/// <summary>First or last <see cref="Length"/> frames of a clip. <see cref="Length"/> 0 is no fade.</summary>
public readonly record struct Fade(long Length, FadeCurve Curve = FadeCurve.Linear)
{
    /// <summary>
    /// default has Length 0, which every check treats as no fade.
    /// </summary>
    public static Fade None => default;
}
