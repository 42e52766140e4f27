using System.Collections.Immutable;
using EditorAudio.Core.Model;

namespace EditorAudio.Core.Editing;

/// <summary>Pure editing operations on a <see cref="Project"/> with a selection.</summary>
public static class TimelineEditing
{
    /// <summary>
    /// Deletes every (start,end) range from every track and shifts the selection to follow.
    /// Ranges are clamped, merged and processed right-to-left so earlier coordinates stay valid.
    /// </summary>
    public static EditResult DeleteTimeRanges(Project project, EditSelection selection,
        IEnumerable<(long Start, long End)> ranges)
    {
        ArgumentNullException.ThrowIfNull(project);
        ArgumentNullException.ThrowIfNull(selection);
        // Merge drops empty or reversed ranges, sorts by start and joins overlapping or touching
        // ones. For example, (0,10), (5,20) and (20,25) become the single cut (0,25).
        List<(long Start, long End)> merged = Merge(ranges);
        if (merged.Count == 0)
            return new EditResult(project, selection);

        Project result = project;
        // Cuts are applied last-first. Each cut only moves material to its right, so the ranges
        // still waiting keep their original coordinates.
        for (int i = merged.Count - 1; i >= 0; i--)
            result = DeleteTimeRange(result, merged[i].Start, merged[i].End);

        // Every cut lies at or after the first merged start, so this coordinate means the same
        // thing in the edited project.
        long cursor = merged[0].Start;
        return new EditResult(result, selection with { Start = cursor, End = cursor });
    }

    private static Project DeleteTimeRange(Project project, long start, long end)
    {
        return RemoveTimeFromAnnotations(project with
        {
            Tracks = [.. project.Tracks.Select(t => TrackEditing.RemoveRange(t, start, end, true))]
        }, start, end);
    }

    /// <summary>
    /// Removes <c>[start,end)</c> from the project's annotation list: labels and transcript words
    /// fully inside the cut are deleted, those covering it are clipped, those after it shift left.
    /// </summary>
    public static Project RemoveTimeFromAnnotations(Project project, long start, long end)
    {
        ArgumentNullException.ThrowIfNull(project);
        long length = end - start;

        // An empty or reversed range changes nothing.
        if (length <= 0)
            return project;

        return project with
        {
            Labels = [.. project.Labels.Select(l => Shift(l.Start, l.End, start, end, length) is var n && n is not null
                ? l with { Start = n.Value.NewStart, End = n.Value.NewEnd }
                : null)
                .OfType<Label>()],
            Transcript = [.. project.Transcript.Select(w => ShiftWord(w, start, end, length))
                .OfType<TranscriptWord>()]
        };
    }

    /// <summary>
    /// Opens <paramref name="length"/> frames of silence at <paramref name="at"/>: annotations
    /// starting at/after the point slide right, one covering it stretches. Coordinate-only — the
    /// caller already appended the silence samples the tracks dragged in.
    /// </summary>
    public static Project InsertTimeIntoAnnotations(Project project, long at, long length)
    {
        ArgumentNullException.ThrowIfNull(project);

        if (length <= 0)
            return project;

        return project with
        {
            Labels = [.. project.Labels.Select(l => l.Start >= at
                ? l with { Start = l.Start + length, End = l.End + length }
                : l.End > at ? l with { End = l.End + length } : l)],
            Transcript = [.. project.Transcript.Select(w => w.Start >= at
                ? w with { Start = w.Start + length, End = w.End + length }
                : w)]
        };
    }

    /// <summary>
    /// Labels fully inside <c>[start,end)</c> and the transcript words covering at least half of each,
    /// shifted so <paramref name="start"/> is zero — the copyable slice of an annotation list.
    /// </summary>
    public static (ImmutableArray<Label> Labels, ImmutableArray<TranscriptWord> Words) CopyAnnotations(
        Project project, long start, long end)
    {
        ArgumentNullException.ThrowIfNull(project);
        ImmutableArray<Label> labels = [.. project.Labels
            .Where(l => l.Start >= start && l.End <= end)
            .Select(l => l with { Start = l.Start - start, End = l.End - start })];
        ImmutableArray<TranscriptWord> words = [.. project.Transcript
            .Where(w => Math.Max(0L, Math.Min(w.End, end) - Math.Max(w.Start, start)) * 2 >= Math.Max(1L, w.End - w.Start))
            .Select(w => w with { Start = Math.Max(0L, w.Start - start), End = Math.Min(end, w.End) - start })];
        return (labels, words);
    }

    /// <summary>
    /// <paramref name="labels"/> and <paramref name="words"/> merged into the project's lists at
    /// <paramref name="at"/>, label ids reminted so copies are independent of their source.
    /// </summary>
    public static Project PasteAnnotations(Project project, long at,
        ImmutableArray<Label> labels, ImmutableArray<TranscriptWord> words)
    {
        ArgumentNullException.ThrowIfNull(project);
        // A default ImmutableArray throws when enumerated, so default counts as empty here and in
        // the IsDefault checks below.
        if (labels.IsDefaultOrEmpty && words.IsDefaultOrEmpty)
            return project;

        return project with
        {
            Labels = [.. project.Labels.Concat(labels.IsDefault
                    ? []
                    : labels.Select(l => l with { Id = Guid.NewGuid(), Start = l.Start + at, End = l.End + at }))
                .OrderBy(l => l.Start).ThenBy(l => l.End)],
            Transcript = [.. project.Transcript
                .Concat(words.IsDefault ? [] : words.Select(w => w with { Start = w.Start + at, End = w.End + at }))
                .OrderBy(w => w.Start)]
        };
    }

    private static TranscriptWord? ShiftWord(TranscriptWord word, long start, long end, long length)
    {
        // A word at least half inside the cut is audio that is gone; one mostly outside it shifts
        // with its speech (past) or stays put (before).
        long overlap = Math.Max(0L, Math.Min(word.End, end) - Math.Max(word.Start, start));
        // Example: word 0..10 with cut 4..20 overlaps 6, and 12 >= 10, so the word is removed.
        // Max(1, …) keeps a zero-length word from always matching, because its overlap is 0.
        if (overlap * 2 >= Math.Max(1L, word.End - word.Start))
            return null;

        return Shift(word.Start, word.End, start, end, length) is var n && n is not null
            ? word with { Start = n.Value.NewStart, End = n.Value.NewEnd }
            : null;
    }

    private static (long NewStart, long NewEnd)? Shift(long a, long b, long start, long end, long length)
    {
        // Points at or before start stay put, points inside the cut collapse to start, and points
        // at or after end move left by length. With cut 100..150, 120 maps to 100 and 160 maps to
        // 110.
        long Map(long x) => x > start ? x < end ? start : x - length : x;
        long na = Map(a), nb = Map(b);
        // An annotation fully inside the cut is gone, and so is one with length that collapses
        // to nothing; a zero-length point keeps its mapped place.
        bool point = a == b;
        // A label straddling the whole cut survives, shortened by length.
        return a > start && b < end || (!point && nb <= na) ? null : (na, nb);
    }

    private static List<(long Start, long End)> Merge(IEnumerable<(long Start, long End)> ranges)
    {
        List<(long Start, long End)> sorted = [.. ranges.Where(r => r.End > r.Start).OrderBy(r => r.Start)];
        List<(long Start, long End)> merged = [];
        foreach ((long start, long end) in sorted)
        {
            // Using <= merges ranges that merely touch, so no zero-width cut is left between them.
            if (merged.Count > 0 && start <= merged[^1].End)
                merged[^1] = (merged[^1].Start, Math.Max(merged[^1].End, end));
            else
                merged.Add((start, end));
        }
        return merged;
    }

    /// <summary>
    /// The frames to actually cut for each silence run after trimming it to `keepFrames`: the
    /// middle, so half of the kept silence stays before the cut and the rest after it.
    /// Runs no longer than the target are left untouched. Ranges come out sorted by start.
    /// </summary>
    public static List<(long Start, long End)> SilenceTrimRanges(
        IEnumerable<(long Start, long End)> silences, long keepFrames)
    {
        ArgumentNullException.ThrowIfNull(silences);
        // With keepFrames 5, keepBefore is 2 and keepAfter is 3, so silence 100..200 yields the
        // cut 102..197. An odd remainder goes after the cut.
        long keepBefore = keepFrames / 2;
        long keepAfter = keepFrames - keepBefore;
        return [.. silences
            .Where(s => s.End - s.Start > keepFrames)
            .Select(s => (Start: s.Start + keepBefore, End: s.End - keepAfter))
            .OrderBy(r => r.Start)];
    }

    /// <summary>
    /// Replaces every transcript word overlapping <c>[start,end)</c> with the given words,
    /// keeping the track audio (and so the selection) untouched.
    /// </summary>
    public static EditResult ReplaceTranscript(Project project, EditSelection selection,
        long start, long end, IEnumerable<TranscriptWord> words)
    {
        ArgumentNullException.ThrowIfNull(project);

        return new EditResult(project with
        {
            Transcript = [.. project.Transcript.Where(w => w.End <= start || w.Start >= end).Concat(words)
                .OrderBy(w => w.Start)]
        }, selection);
    }
}
