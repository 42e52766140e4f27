/*
 * Converts between frame counts and seconds at a sample rate, and turns frame or second values
 * into text for cursor readouts and ruler ticks; the text is built in the invariant culture, with
 * a comma before fractional seconds.
 */
using System.Globalization;

namespace EditorAudio.Core.Time;

public static class TimeFormat
{
    public static double ToSeconds(long frames, int sampleRate) =>
        (double)frames / sampleRate;

    public static long ToFrames(double seconds, int sampleRate) =>
        (long)Math.Round(seconds * sampleRate);

    /// <summary>Full timestamp for cursor readouts and status bars, with millisecond precision.</summary>
    public static string ToHms(long frames, int sampleRate)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(sampleRate);

        // Negative frames clamp to zero and integer division truncates, so 72000 frames at 48000
        // Hz gives 1500 ms, shown as "00 h 00 m 01,500 s".
        long totalMilliseconds = Math.Max(0L, frames) * 1000L / sampleRate;
        long hours = totalMilliseconds / 3_600_000L;
        long minutes = (totalMilliseconds / 60_000L) % 60L;
        long seconds = (totalMilliseconds / 1_000L) % 60L;
        long milliseconds = totalMilliseconds % 1_000L;

        return string.Create(CultureInfo.InvariantCulture,
            $"{hours:00} h {minutes:00} m {seconds:00},{milliseconds:000} s");
    }

    /// <summary>Compact m:ss label for the timeline ruler, with decimals chosen by the step size.</summary>
    public static string ToRulerLabel(double seconds, double step)
    {
        // A step of 0.05 falls in the 0.01 band, so labels show two decimals.
        int decimals = step >= 1 ? 0 : step >= 0.1 ? 1 : step >= 0.01 ? 2 : 3;
        string sign = seconds < 0 ? "-" : string.Empty;

        // Rounding comes before the minute split, so 59.96 at one decimal becomes 60.0 and prints
        // as "1:00,0".
        var total = Math.Round(Math.Abs(seconds), decimals);
        long m = (long)(total / 60);
        var sec = total - m * 60L;

        string format = decimals == 0 ? "00" : "00." + new string('0', decimals);
        string secText = sec.ToString(format, CultureInfo.InvariantCulture).Replace('.', ',');

        // Sixty minutes or more switches to h:mm:ss.
        return m >= 60
            ? string.Create(CultureInfo.InvariantCulture, $"{sign}{m / 60}:{m % 60:00}:{secText}")
            : string.Create(CultureInfo.InvariantCulture, $"{sign}{m}:{secText}");
    }
}
