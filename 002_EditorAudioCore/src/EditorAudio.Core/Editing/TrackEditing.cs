/*
 * Edits a Track by returning a new Track value built with record `with` expressions, leaving the
 * input untouched. Clip edits collect clips in a builder and finish through WithClips, which sorts
 * them by timeline start and hands back the original instance when nothing changed. The operations
 * build on one another: InsertClips opens a gap with InsertGap, which first cuts straddling clips
 * with SplitAt. Rippling removals and gap inserts also shift the volume automation points, so the
 * envelope stays aligned with the moved clips.
 */
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using EditorAudio.Core.Model;

namespace EditorAudio.Core.Editing;

/// <summary>Non-destructive, primitive edit operations.</summary>
public static class TrackEditing
{
    /// <summary>
    /// Removes the exact timeline range. When <paramref name="ripple"/> is <c>true</c>
    /// everything after the range moves left; otherwise the range simply becomes silence.
    /// </summary>
    public static Track RemoveRange(Track track, long start, long end, bool ripple)
    {
        ArgumentNullException.ThrowIfNull(track);
        // The removed length is end minus start, so an empty or reversed range (end <= start)
        // returns the same track.
        var removed = end - start;
        if (removed <= 0)
        {
            return track;
        }

        var builder = ImmutableArray.CreateBuilder<Clip>();
        foreach (var clip in track.Clips)
        {
            if (clip.TimelineEnd <= start)
            {
                builder.Add(clip);
            }
            else if (clip.TimelineStart >= end)
            {
                // A clip wholly after the range shifts left by the removed length when rippling;
                // with range 100..150, a clip at 200 moves to 150.
                builder.Add(ripple ? clip.MoveTo(clip.TimelineStart - removed) : clip);
            }
            else
            {
                // A clip overlapping the range keeps only its parts outside it; a null slice is
                // skipped.
                var left = clip.Slice(clip.TimelineStart, start);
                if (left is not null)
                {
                    builder.Add(left);
                }

                var right = clip.Slice(end, clip.TimelineEnd);
                if (right is not null)
                {
                    builder.Add(ripple ? right.MoveTo(right.TimelineStart - removed) : right);
                }
            }
        }

        var result = WithClips(track, builder);

        // Without ripple the timeline does not shrink, so the envelope is left as it is.
        if (ripple)
        {
            result = RemoveAutomationRange(result, start, end);
        }
        return result;
    }

    private static Track RemoveAutomationRange(Track track, long start, long end)
    {
        var automation = track.VolumeAutomation;
        // Only the last point is checked because the points are expected sorted by offset; if
        // every point lies before start, nothing moves.
        if (automation.IsDefaultOrEmpty || automation[^1].Offset < start)
        {
            return track;
        }

        var length = end - start;
        var builder = ImmutableArray.CreateBuilder<EnvelopePoint>();
        builder.AddRange(automation.Where(p => p.Offset < start));

        // A seam is needed when points fall inside the range or the range lies between the first
        // and last point. The seam holds the envelope value at start, then steps to the value at
        // end one frame later: gain 1 at start and 0.5 at end gives points (start, 1) and (start +
        // 1, 0.5).
        if (automation.Any(p => p.Offset >= start && p.Offset <= end) || (automation[0].Offset < start && automation[^1].Offset > end))
        {
            builder.Add(new EnvelopePoint(start, ClipGain.Envelope(automation, start)));
            var endGain = ClipGain.Envelope(automation, end);
            if (Math.Abs(endGain - builder[^1].Gain) > 0.000001f)
            {
                builder.Add(new EnvelopePoint(start + 1, endGain));
            }
        }

        // Points after end shift left by the range length; DistinctBy keeps the first point per
        // offset, so the inserted seam wins over a shifted point landing on the same offset.
        builder.AddRange(automation.Where(p => p.Offset > end).Select(p => p with { Offset = p.Offset - length }));
        return track with { VolumeAutomation = [.. builder.DistinctBy(p => p.Offset).OrderBy(p => p.Offset)] };
    }

    public static EditResult SetAutomation(Project project, EditSelection selection, Guid trackId, IEnumerable<EnvelopePoint> points)
    {
        ArgumentNullException.ThrowIfNull(project);
        var track = project.FindTrack(trackId);
        // An unknown track id returns the unchanged project.
        if (track is null)
        {
            return new EditResult(project, selection);
        }

        // Offsets are clamped to at least 0 and gains to 0..2; for duplicate offsets the first
        // supplied point is kept, then points are sorted.
        var updated = points.Select(p => new EnvelopePoint(Math.Max(0, p.Offset), Math.Clamp(p.Gain, 0f, 2f))).DistinctBy(p => p.Offset).OrderBy(p => p.Offset).ToArray();
        // The freshly built array is wrapped as an ImmutableArray without copying; nothing else
        // holds a reference to it.
        var immutable = ImmutableCollectionsMarshal.AsImmutableArray(updated);
        // If the cleaned points equal the current automation, the original project is returned.
        return !immutable.SequenceEqual(track.VolumeAutomation)
            ? new EditResult(project.ReplaceTrack(track with { VolumeAutomation = immutable }), selection)
            : new EditResult(project, selection);
    }

    /// <summary>Keeps only the timeline range, trimming overlapping clips.</summary>
    public static Track KeepRange(Track track, long start, long end)
    {
        ArgumentNullException.ThrowIfNull(track);
        var builder = ImmutableArray.CreateBuilder<Clip>();
        foreach (var clip in track.Clips)
        {
            // Clips are trimmed to the range but keep their timeline positions; automation is not
            // changed.
            var sliced = clip.Slice(start, end);
            if (sliced is not null)
            {
                builder.Add(sliced);
            }
        }
        return WithClips(track, builder);
    }

    /// <summary>Splits every clip overlapping <paramref name="at"/> into two clips.</summary>
    public static Track SplitAt(Track track, long at)
    {
        ArgumentNullException.ThrowIfNull(track);
        var builder = ImmutableArray.CreateBuilder<Clip>();
        foreach (var clip in track.Clips)
        {
            // Strict bounds mean a clip that starts or ends exactly at `at` is not split, so both
            // slices are non-empty.
            if (clip.TimelineStart < at && at < clip.TimelineEnd)
            {
                builder.Add(clip.Slice(clip.TimelineStart, at)!);
                builder.Add(clip.Slice(at, clip.TimelineEnd)!);
            }
            else
            {
                builder.Add(clip);
            }
        }
        return WithClips(track, builder);
    }

    /// <summary>Inserts silence at <paramref name="at"/>, pushing later clips right.</summary>
    public static Track InsertGap(Track track, long at, long length)
    {
        if (length <= 0)
        {
            return track;
        }

        // Splitting first lets a straddling clip's right half move with the gap: with at=100 and
        // length=50, a clip 80..120 becomes 80..100 and 150..170.
        var split = SplitAt(track, at);
        var builder = ImmutableArray.CreateBuilder<Clip>();
        foreach (var clip in split.Clips)
        {
            builder.Add(clip.TimelineStart >= at ? clip.MoveTo(clip.TimelineStart + length) : clip);
        }

        var result = WithClips(split, builder);
        var automation = result.VolumeAutomation;
        if (automation.IsDefaultOrEmpty || automation[^1].Offset < at)
        {
            return result;
        }

        // The gain at `at` is held flat across the gap by two points; a point exactly at `at` is
        // replaced by the new one.
        var gain = ClipGain.Envelope(automation, at);
        var points = new List<EnvelopePoint>();
        points.AddRange(automation.Where(p => p.Offset < at));
        points.Add(new EnvelopePoint(at, gain));
        points.Add(new EnvelopePoint(at + length, gain));
        points.AddRange(automation.Where(p => p.Offset > at).Select(p => p with { Offset = p.Offset + length }));
        var updated = ImmutableCollectionsMarshal.AsImmutableArray(points.ToArray());
        return result with { VolumeAutomation = updated };
    }

    /// <summary>Copies a timeline range into clips normalised to start at 0.</summary>
    public static ImmutableArray<Clip> CopyRange(Track track, long start, long end)
    {
        ArgumentNullException.ThrowIfNull(track);
        var builder = ImmutableArray.CreateBuilder<Clip>();
        foreach (var clip in track.Clips)
        {
            var sliced = clip.Slice(start, end);
            if (sliced is not null)
            {
                // Each slice gets a new id and is shifted so the range start maps to 0: range
                // 100..200 puts a slice at 130 at 30.
                builder.Add(sliced.WithNewId().MoveTo(sliced.TimelineStart - start));
            }
        }
        return builder.ToImmutable();
    }

    /// <summary>Inserts clips at a timeline position, rippling later clips right.</summary>
    public static Track InsertClips(Track track, long at, ImmutableArray<Clip> clips, long length)
    {
        // The gap length comes from the caller, not from the clips, so clips longer than it can
        // overlap later material.
        var split = InsertGap(track, at, length);
        var builder = split.Clips.ToBuilder();
        foreach (var clip in clips)
        {
            // Fresh ids keep repeated inserts of the same clips distinct.
            builder.Add(clip.WithNewId().MoveTo(clip.TimelineStart + at));
        }
        return WithClips(split, builder);
    }

    private static Track WithClips(Track track, ImmutableArray<Clip>.Builder clips)
    {
        var ordered = ImmutableArray.Create(clips.OrderBy(c => c.TimelineStart).ToArray());
        // Returning the same instance when the sorted clips match lets callers detect no-op edits.
        return ordered.SequenceEqual(track.Clips) ? track : track with { Clips = ordered };
    }
}
