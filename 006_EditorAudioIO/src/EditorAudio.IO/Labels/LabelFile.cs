using System.Globalization;
using System.Text;
using EditorAudio.Core.Model;

namespace EditorAudio.IO.Labels;

/// <summary>
/// Audacity label track format: a tab-separated list of
/// <c>start &lt;TAB&gt; end &lt;TAB&gt; title</c> lines, times in seconds.
/// Lines opening with a backslash carry extra data for the label above them;
/// the reader skips them along with blank lines, and any other line that does
/// not start with two numbers is rejected.
/// </summary>
public static class LabelFile {
    /// <summary>
    /// Frame positions become seconds at sampleRate. Lines always end in "\n".
    /// </summary>
    public static string Write(IEnumerable<Label> labels, int sampleRate) {
        ArgumentNullException.ThrowIfNull(labels);
        StringBuilder builder = new();
        foreach (Label label in labels) {
            builder.Append(CultureInfo.InvariantCulture,
                $"{Seconds(label.Start, sampleRate)}\t{Seconds(label.End, sampleRate)}\t{label.Text}\n");
        }
        return builder.ToString();
    }

    public static IReadOnlyList<Label> Read(string content, int sampleRate) {
        ArgumentNullException.ThrowIfNull(content);
        List<Label> labels = new();
        int lineNumber = 0;
        // Splitting on '\n' and trimming '\r' accepts both LF and CRLF files.
        foreach (string raw in content.Split('\n')) {
            lineNumber++;
            string line = raw.TrimEnd('\r');
            if (line.Length == 0 || line.StartsWith('\\')) {
                continue; // blank line or backslash-escaped metadata
            }
            // The count of 3 keeps tabs inside the title: "1\t2\ta\tb" yields the title "a\tb".
            string[] fields = line.Split('\t', 3);
            if (fields.Length < 2
                || !double.TryParse(fields[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double start)
                || !double.TryParse(fields[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double end)) {
                throw new FormatException($"Linha {lineNumber} inválida no arquivo de rótulos: \"{line}\"");
            }
            // Seconds are rounded to the nearest frame: 1.5 s at 44100 Hz becomes frame 66150.
            labels.Add(new Label(
                Guid.NewGuid(),
                (long)Math.Round(start * sampleRate),
                (long)Math.Round(end * sampleRate),
                fields.Length > 2 ? fields[2] : string.Empty));
        }
        return labels;
    }

    // Invariant, fixed precision: Audacity refuses label files it cannot parse.
    private static string Seconds(long frames, int sampleRate) =>
        ((double)frames / sampleRate).ToString("0.000000", CultureInfo.InvariantCulture);
}
