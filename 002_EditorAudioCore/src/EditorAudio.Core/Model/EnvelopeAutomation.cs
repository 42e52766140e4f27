namespace EditorAudio.Core.Model;

/// <summary>Interpolation curve applied over a clip fade's duration.</summary>
public enum FadeCurve
{
    Linear,
    Logarithmic,
    SCurve,
}
