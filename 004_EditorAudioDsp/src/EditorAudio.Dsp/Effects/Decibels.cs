namespace EditorAudio.Dsp.Effects;

/// <summary>Conversões entre decibéis e amplitude linear.</summary>
public static class Decibels
{
    /// <summary>
    /// Amplitude = 10^(dB/20): 0 dB gives 1, 20 dB gives 10 and -6 dB gives about 0.501.
    /// </summary>
    public static float ToGain(double db) => (float)Math.Pow(10, db / 20);
    /// <summary>
    /// Zero or negative gain maps to negative infinity instead of throwing, so callers have to test
    /// for it.
    /// </summary>
    public static double FromGain(double gain) => gain <= 0 ? double.NegativeInfinity : 20 * Math.Log10(gain);
}
