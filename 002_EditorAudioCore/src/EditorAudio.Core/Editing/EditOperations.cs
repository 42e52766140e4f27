using System.Collections.Immutable;
using EditorAudio.Core.Model;

namespace EditorAudio.Core.Editing;

/// <summary>Editing operations that reshape the timeline over a selection.</summary>
public static class EditOperations
{
    /// <summary>Whether the selection covers every track that has anything on it. The
    /// annotation layer lives on the timeline rather than on a track, so a region cut may
    /// only move those annotations when nothing is left behind to keep them aligned.</summary>
    public static bool CoversAllTracks(Project project, EditSelection selection)
    {
        ArgumentNullException.ThrowIfNull(project);
        ArgumentNullException.ThrowIfNull(selection);
        // Tracks without clips need not be selected. With no clips anywhere, this is true.
        return project.Tracks
            .Where(t => !t.Clips.IsEmpty)
            .All(t => selection.Includes(t.Id));
    }

    /// <summary>Removes the selected region from every selected track, closing the gap so
    /// everything after slides left.</summary>
    public static EditResult Delete(Project project, EditSelection selection) => Delete(project, selection, false);

    /// <summary>Removes the selected region, and when <paramref name="syncAnnotations"/> is set
    /// and every track is in the selection, closes the matching gap in the label track too. With
    /// tracks left out the annotations stay put rather than drift out of line with what remains.</summary>
    public static EditResult Delete(Project project, EditSelection selection, bool syncAnnotations)
    {
        ArgumentNullException.ThrowIfNull(selection);
        if (selection.IsEmpty)
        {
            return new EditResult(project, selection);
        }

        // The same call Silence makes, but with true, which closes the gap instead of leaving it.
        var edited = MapTracks(project, selection, t => TrackEditing.RemoveRange(t, selection.Start, selection.End, true));
        // Coverage is judged against the project before the removal.
        if (syncAnnotations && CoversAllTracks(project, selection))
        {
            edited = TimelineEditing.RemoveTimeFromAnnotations(edited, selection.Start, selection.End);
        }

        // The removed region no longer exists, so the selection collapses to its start.
        return new EditResult(edited, selection.Collapse());
    }

    /// <summary>Replaces the selected region with silence, leaving the rest of the track in place.</summary>
    public static EditResult Silence(Project project, EditSelection selection)
    {
        ArgumentNullException.ThrowIfNull(selection);
        if (selection.IsEmpty)
        {
            return new EditResult(project, selection);
        }

        var edited = MapTracks(
            project, selection, t => TrackEditing.RemoveRange(t, selection.Start, selection.End, false));
        // Timing is unchanged, so the selection stays as it was.
        return new EditResult(edited, selection);
    }

    /// <summary>Keeps only the selected region, discarding everything around it.</summary>
    public static EditResult Trim(Project project, EditSelection selection)
    {
        ArgumentNullException.ThrowIfNull(selection);
        if (selection.IsEmpty)
        {
            return new EditResult(project, selection);
        }

        var edited = MapTracks(project, selection, t => TrackEditing.KeepRange(t, selection.Start, selection.End));
        return new EditResult(edited, selection);
    }

    /// <summary>Splits clips at the selection's edges without removing anything;
    /// with a collapsed selection, splits at the cursor.</summary>
    public static EditResult Split(Project project, EditSelection selection)
    {
        // Unlike the other edits, there is no early return for an empty selection; it splits at
        // the cursor instead.
        ArgumentNullException.ThrowIfNull(selection);
        var edited = MapTracks(
            project,
            selection,
            t =>
            {
                var split = TrackEditing.SplitAt(t, selection.Start);
                // An empty selection has nothing at End to split, so only one cut is made.
                return selection.IsEmpty ? split : TrackEditing.SplitAt(split, selection.End);
            });
        return new EditResult(edited, selection);
    }

    /// <summary>Copies the selected region of the selected tracks to a clipboard payload.</summary>
    public static ClipboardContent? Copy(Project project, EditSelection selection) => Copy(project, selection, false);

    /// <summary>Copies the selected region, and when <paramref name="syncAnnotations"/> is set and
    /// every track is in the selection, carries the region's labels and transcript words along,
    /// rebased to the region's start, so a paste can put them back.</summary>
    public static ClipboardContent? Copy(Project project, EditSelection selection, bool syncAnnotations)
    {
        ArgumentNullException.ThrowIfNull(project);
        ArgumentNullException.ThrowIfNull(selection);
        // Null means there is nothing to copy: no time or no tracks.
        if (selection.IsEmpty || !selection.HasTracks)
        {
            return null;
        }

        var clipboardTracks = ImmutableArray.CreateBuilder<ClipboardTrack>();
        var sources = ImmutableDictionary.CreateBuilder<Guid, AudioSourceInfo>();
        foreach (var track in project.Tracks)
        {
            if (!selection.Includes(track.Id))
            {
                continue;
            }

            var clips = TrackEditing.CopyRange(track, selection.Start, selection.End);
            foreach (var clip in clips)
            {
                // Indexer assignment, so clips sharing a source store it once instead of throwing
                // on a duplicate key.
                sources[clip.SourceId] = project.Sources[clip.SourceId];
            }

            // Added even when the range held no clips, so a paste keeps the track count and order.
            clipboardTracks.Add(new ClipboardTrack(track.Name, track.Channels, clips));
        }

        // Length is the selection's, not the clips' extent, so silence at the region's end is
        // carried too.
        var content = new ClipboardContent(selection.Length, clipboardTracks.ToImmutable(), sources.ToImmutable());
        if (syncAnnotations && CoversAllTracks(project, selection))
        {
            var (labels, transcript) = TimelineEditing.CopyAnnotations(project, selection.Start, selection.End);
            content = content with { Labels = labels, Transcript = transcript };
        }

        return content;
    }

    /// <summary>Copies the selected region and removes it in one step.</summary>
    public static (ClipboardContent? Clipboard, EditResult Edit) Cut(Project project, EditSelection selection) =>
        Cut(project, selection, false);

    /// <summary>Copies the selected region, then removes it with annotations synced if requested.</summary>
    public static (ClipboardContent? Clipboard, EditResult Edit) Cut(
        Project project, EditSelection selection, bool syncAnnotations) =>
        (Copy(project, selection, syncAnnotations), Delete(project, selection, syncAnnotations));

    /// <summary>
    /// Pastes a clipboard at the start of the selection: the selected region is first removed
    /// (ripple), then the clipboard is inserted there, pushing the rest right.
    /// </summary>
    public static EditResult Paste(Project project, EditSelection selection, ClipboardContent clipboard) =>
        Paste(project, selection, clipboard, false);

    /// <summary>
    /// Pastes with annotations synced if requested and the selection covers every track: the
    /// annotations already at or after the paste point are moved right to make room, and the
    /// clipboard's own labels and transcript words are dropped in at that point so they stay
    /// aligned with the audio they described.
    /// </summary>
    public static EditResult Paste(Project project, EditSelection selection, ClipboardContent clipboard, bool syncAnnotations)
    {
        ArgumentNullException.ThrowIfNull(project);
        ArgumentNullException.ThrowIfNull(selection);
        ArgumentNullException.ThrowIfNull(clipboard);
        // An empty clipboard is a no-op; the selected region is not removed either.
        if (clipboard.Tracks.IsEmpty)
        {
            return new EditResult(project, selection);
        }

        // Decided once against the original project, so the delete and the annotation insert
        // agree.
        var alignAnnotations = syncAnnotations && CoversAllTracks(project, selection);
        // The delete must come first, so the insertion lands at the selection start on the
        // shortened timeline.
        var removed = Delete(project, selection, alignAnnotations);
        var current = removed.Project;
        var at = selection.Start;
        if (alignAnnotations)
        {
            current = TimelineEditing.InsertTimeIntoAnnotations(current, at, clipboard.Length);
            current = TimelineEditing.PasteAnnotations(current, at, clipboard.Labels, clipboard.Transcript);
        }

        // Sources are registered before any pasted clip refers to them.
        foreach (var source in clipboard.Sources.Values)
        {
            current = current.AddSource(source);
        }

        // Tracks selected now serve as paste targets, top-down, in their visible order.
        var targetTrackIds = current.Tracks
            .Where(t => selection.Includes(t.Id))
            .Select(t => t.Id)
            .ToList();
        var resultTrackIds = new List<Guid>();

        // Pairs target tracks with clipboard tracks. Extra targets get a gap so they stay aligned,
        // and extra clipboard tracks become new tracks. With 3 targets and 1 clipboard track: 1
        // splice and 2 gaps. With 2 targets and 3 clipboard tracks: 2 splices and 1 new track.
        // With no targets, every clipboard track becomes a new track.
        for (var i = 0; i < Math.Max(targetTrackIds.Count, clipboard.Tracks.Length); i++)
        {
            if (i < targetTrackIds.Count && i < clipboard.Tracks.Length)
            {
                var incoming = clipboard.Tracks[i];
                // The ids were just read from current and the loop only replaces tracks, so the
                // lookup finds them.
                var target = current.FindTrack(targetTrackIds[i])!;
                var spliced = TrackEditing.InsertClips(target, at, incoming.Clips, clipboard.Length);
                current = current.ReplaceTrack(spliced with
                {
                    Channels = Math.Max(spliced.Channels, incoming.Channels),
                });
                resultTrackIds.Add(spliced.Id);
            }
            else if (i < targetTrackIds.Count)
            {
                var target = current.FindTrack(targetTrackIds[i])!;
                current = current.ReplaceTrack(TrackEditing.InsertGap(target, at, clipboard.Length));
                resultTrackIds.Add(target.Id);
            }
            else
            {
                var incoming = clipboard.Tracks[i];
                var track = new Track
                {
                    Id = Guid.NewGuid(),
                    Name = incoming.Name,
                    Channels = incoming.Channels,
                    Clips = incoming.Clips.Select(c => c.WithNewId().MoveTo(c.TimelineStart + at)).ToArray().ToImmutableArray(),
                };
                current = current.AddTrack(track);
                resultTrackIds.Add(track.Id);
            }
        }

        // The result selects the pasted span on every track that received clips or a gap.
        var pasted = new EditSelection(at, at + clipboard.Length, ImmutableHashSet.Create(resultTrackIds.ToArray()));
        return new EditResult(current, pasted);
    }

    /// <summary>
    /// Copies the selected region of each selected track onto a new track at the same position,
    /// and selects the new tracks.
    /// </summary>
    public static EditResult Duplicate(Project project, EditSelection selection)
    {
        ArgumentNullException.ThrowIfNull(project);
        ArgumentNullException.ThrowIfNull(selection);
        if (selection.IsEmpty)
        {
            return new EditResult(project, selection);
        }

        var current = project;
        var resultTrackIds = new List<Guid>();
        foreach (var track in project.Tracks)
        {
            if (!selection.Includes(track.Id))
            {
                continue;
            }

            var copied = TrackEditing.CopyRange(track, selection.Start, selection.End);
            var repeated = track with
            {
                Id = Guid.NewGuid(),
                Mute = false,
                Solo = false,
                Clips = copied
                    .Select(c => c.MoveTo(c.TimelineStart + selection.Start))
                    .ToArray()
                    .ToImmutableArray(),
            };
            current = current.AddTrack(repeated);
            resultTrackIds.Add(repeated.Id);
        }

        // The time range stays the same; the selection moves to the new tracks.
        var result = selection with { TrackIds = ImmutableHashSet.Create(resultTrackIds.ToArray()) };
        return new EditResult(current, result);
    }

    /// <summary>Removes the listed tracks from the project and drops them from the selection.</summary>
    public static EditResult RemoveTracks(Project project, EditSelection selection, IEnumerable<Guid> trackIds)
    {
        ArgumentNullException.ThrowIfNull(project);
        ArgumentNullException.ThrowIfNull(selection);
        var current = project;
        foreach (var id in trackIds)
        {
            current = current.RemoveTrack(id);
        }

        return new EditResult(current, selection with { TrackIds = selection.TrackIds.Except(trackIds) });
    }

    private static Project MapTracks(
        Project project, EditSelection selection, Func<Track, Track> edit)
    {
        ArgumentNullException.ThrowIfNull(project);
        var changed = false;
        // Capacity equals the final count, which MoveToImmutable requires or it throws.
        var builder = ImmutableArray.CreateBuilder<Track>(project.Tracks.Length);
        foreach (var track in project.Tracks)
        {
            var mapped = selection.Includes(track.Id) ? edit(track) : track;
            // An edit that returns the same instance counts as no change.
            changed |= !ReferenceEquals(mapped, track);
            builder.Add(mapped);
        }

        if (!changed)
        {
            // Nothing changed, so the original instance is returned and callers can detect a no-op
            // by reference.
            return project;
        }

        return project with { Tracks = builder.MoveToImmutable() };
    }
}
