using System.Collections.Immutable;
using EditorAudio.Core.Model;

namespace EditorAudio.Core.Editing;

/// <summary>Editing operations that work on the clip <i>objects</i> themselves (fades, envelope)
/// rather than on region selections of tracks.</summary>
public static class ClipEditing
{
    /// <summary>Finds a clip anywhere in the project by id.</summary>
    public static (Track Track, Clip Clip)? Find(Project project, Guid clipId)
    {
        // Linear scan over every track; returns the first clip with the id, or null when none has
        // it.
        ArgumentNullException.ThrowIfNull(project);
        foreach (var track in project.Tracks)
        {
            foreach (var clip in track.Clips)
            {
                if (clip.Id == clipId)
                {
                    return (track, clip);
                }
            }
        }

        return null;
    }

    /// <summary>Whether a clip of the given geometry can be placed on the track without
    /// overlapping another clip. Clips may touch end-to-end; overlap is not allowed. A
    /// clip being itself moved is excepted via <paramref name="ignoreClipId"/>.</summary>
    public static bool CanPlace(Track track, long start, long length, Guid ignoreClipId)
    {
        ArgumentNullException.ThrowIfNull(track);
        if (start < 0)
        {
            return false;
        }

        // Half-open span: end is exclusive, so a clip at 0 with length 100 covers 0..99.
        var end = start + length;
        foreach (var clip in track.Clips)
        {
            if (clip.Id == ignoreClipId)
            {
                continue;
            }

            // Overlap only when each span starts before the other ends. Existing 0..100 and new
            // 100..150 give 100 < 100, which is false, so touching clips are allowed.
            if (clip.TimelineStart < end && start < clip.TimelineEnd)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>Moves a clip to a new position, possibly onto another track, without
    /// disturbing anything else.</summary>
    public static EditResult MoveClip(
        Project project, EditSelection selection, Guid clipId, Guid targetTrackId, long newStart)
    {
        ArgumentNullException.ThrowIfNull(project);
        // An unknown clip or target track leaves the project and selection as they were.
        if (Find(project, clipId) is not { } found)
        {
            return new EditResult(project, selection);
        }

        var (sourceTrack, clip) = found;
        var targetTrack = project.FindTrack(targetTrackId);
        if (targetTrack is null)
        {
            return new EditResult(project, selection);
        }

        // A move to the same place returns the original project instance.
        if (targetTrack.Id == sourceTrack.Id && clip.TimelineStart == newStart)
        {
            return new EditResult(project, selection);
        }

        // The clip's own id is ignored, so it may shift over its old span.
        if (!CanPlace(targetTrack, newStart, clip.Length, clip.Id))
        {
            return new EditResult(project, selection);
        }

        var moved = clip.MoveTo(newStart);
        if (targetTrack.Id == sourceTrack.Id)
        {
            return new EditResult(project.ReplaceTrack(WithClip(sourceTrack, clip.Id, moved)), selection);
        }

        // A cross-track move must deliver the clip's own channels or they would fold through
        // the host's mixdown, so a revealed stereo track widens like a paste.
        var clipChannels = project.Sources.TryGetValue(clip.SourceId, out var info) ? info.Channels : 1;
        var reduced = project.ReplaceTrack(sourceTrack with
        {
            Clips = sourceTrack.Clips.RemoveAll(c => c.Id == clip.Id),
        });
        var widened = targetTrack with
        {
            Channels = Math.Max(targetTrack.Channels, clipChannels),
            Clips = targetTrack.Clips.Add(moved).OrderBy(c => c.TimelineStart).ToArray().ToImmutableArray(),
        };
        return new EditResult(reduced.ReplaceTrack(widened), selection);
    }

    /// <summary>Sets a clip's fades.</summary>
    public static EditResult SetFades(
        Project project, EditSelection selection, Guid clipId, Fade fadeIn, Fade fadeOut)
    {
        ArgumentNullException.ThrowIfNull(project);
        if (Find(project, clipId) is not ({ } track, { } clip))
        {
            return new EditResult(project, selection);
        }

        var fadeInLength = Math.Clamp(fadeIn.Length, 0, clip.Length);
        // The fade-out only gets what the fade-in leaves, so the fades never overlap. For a clip
        // of 100, a fade-in of 70 and a fade-out of 50 give a fade-out of 30. Negative lengths
        // become 0.
        var fadeOutLength = Math.Clamp(fadeOut.Length, 0, clip.Length - fadeInLength);
        var edited = clip with
        {
            FadeIn = fadeIn with { Length = fadeInLength },
            FadeOut = fadeOut with { Length = fadeOutLength },
        };
        // Record equality: if clamping leaves the fades as they were, the project is returned
        // untouched.
        if (edited == clip)
        {
            return new EditResult(project, selection);
        }

        return new EditResult(project.ReplaceTrack(WithClip(track, clip.Id, edited)), selection);
    }

    /// <summary>Replaces a clip's volume envelope.</summary>
    public static EditResult SetEnvelope(
        Project project, EditSelection selection, Guid clipId, IEnumerable<EnvelopePoint> points)
    {
        ArgumentNullException.ThrowIfNull(project);
        if (Find(project, clipId) is not ({ } track, { } clip))
        {
            return new EditResult(project, selection);
        }

        // Offsets are clamped into the clip (0..Length) and gains to 0..2. The sort is stable, so
        // points at the same offset keep their input order.
        var normalized = points
            .Select(p => new EnvelopePoint(Math.Clamp(p.Offset, 0, clip.Length), Math.Clamp(p.Gain, 0f, 2f)))
            .OrderBy(p => p.Offset)
            .ToArray()
            .ToImmutableArray();
        // An envelope equal to the current one, point by point, is not an edit.
        if (normalized.SequenceEqual(clip.Envelope))
        {
            return new EditResult(project, selection);
        }

        return new EditResult(
            project.ReplaceTrack(WithClip(track, clip.Id, clip with { Envelope = normalized })), selection);
    }

    private static Track WithClip(Track track, Guid clipId, Clip replacement)
    {
        // Re-sorts because the replacement may have a new start.
        var clips = track.Clips
            .Select(c => c.Id == clipId ? replacement : c)
            .OrderBy(c => c.TimelineStart)
            .ToArray()
            .ToImmutableArray();
        return track with { Clips = clips };
    }
}
