/*
 * Exercises the immutable editing layer: range edits, clip moves, fades and envelopes, effect
 * chains, labels, junction fades, snapping, the undo session, timeline range edits and time
 * formatting. Every project is built by WithTracks, with one track per source at 44.1 kHz. Each
 * edit returns a new project together with a selection, so the tests compare the result with the
 * input. Assert.Same checks that an edit which changes nothing hands back the very same project
 * object.
 */
using System.Collections.Immutable;
using EditorAudio.Core.Editing;
using EditorAudio.Core.Model;
using EditorAudio.Core.Time;

namespace EditorAudio.Tests.Core;

public class EditingTests
{
    /// <summary>
    /// Each call makes a new Guid, so two sources of equal length are still distinct.
    /// </summary>
    internal static AudioSourceInfo Source(long length, int channels = 1) =>
        new(Guid.NewGuid(), "fonte", 44_100, channels, length);

    /// <summary>
    /// Each source is registered and given one track built from it, in argument order.
    /// </summary>
    internal static Project WithTracks(params AudioSourceInfo[] sources)
    {
        var project = Project.CreateEmpty();
        foreach (var source in sources)
            project = project.AddSource(source).AddTrack(Track.FromSource(source));
        return project;
    }

    private static EditSelection Select(long a, long b, params Track[] tracks) => EditSelection.Create(a, b, tracks.Select(t => t.Id));

    [Fact]
    public void Delete_closes_the_gap_and_moves_annotations_only_when_every_track_is_selected()
    {
        // Two 1000-sample tracks, with a label and a word at 600–700, which lies after the range
        // that gets deleted.
        var project = WithTracks(Source(1000), Source(1000)) with
        {
            Labels = [new Label(Guid.NewGuid(), 600, 700, "fala")],
            Transcript = [new TranscriptWord(600, 700, "olá")],
        };
        var (a, b) = (project.Tracks[0], project.Tracks[1]);

        // Deleting 100–300 from both tracks removes 200 samples. The length becomes 800, the
        // annotations shift from 600–700 to 400–500, and the selection collapses to end at 100.
        var all = EditOperations.Delete(project, Select(100, 300, a, b), syncAnnotations: true);
        Assert.Equal(800, all.Project.Length);
        Assert.Equal((400L, 500L), (all.Project.Labels[0].Start, all.Project.Labels[0].End));
        Assert.Equal(400, all.Project.Transcript[0].Start);
        Assert.Equal(100, all.Selection.End);

        // With only track a selected, a shrinks to 800. Track b is the same object as before, and
        // the label stays at 600 because not every track was cut.
        var one = EditOperations.Delete(project, Select(100, 300, a), syncAnnotations: true);
        Assert.Equal(800, one.Project.Tracks[0].End);
        Assert.Same(b, one.Project.Tracks[1]);
        Assert.Equal(600, one.Project.Labels[0].Start);
    }

    [Fact]
    public void Region_edits_silence_trim_split_and_duplicate_the_selection()
    {
        var project = WithTracks(Source(1000));
        var track = project.Tracks[0];
        var selection = Select(100, 300, track);

        // Silence leaves a hole between two clips instead of shifting the audio.
        var silenced = EditOperations.Silence(project, selection).Project.Tracks[0];
        Assert.Equal([(0L, 100L), (300L, 1000L)], silenced.Clips.Select(c => (c.TimelineStart, c.TimelineEnd)));

        // Trim keeps only 100–300, in place on the timeline.
        var trimmed = EditOperations.Trim(project, selection).Project.Tracks[0];
        Assert.Equal((100L, 300L), (trimmed.Clips.Single().TimelineStart, trimmed.Clips.Single().TimelineEnd));

        // A range split cuts at both ends into three clips; a zero-length selection at 500 cuts
        // once, into two.
        Assert.Equal(3, EditOperations.Split(project, selection).Project.Tracks[0].Clips.Length);
        Assert.Equal(2, EditOperations.Split(project, Select(500, 500, track)).Project.Tracks[0].Clips.Length);

        // The copy goes onto a new second track at the same timeline position, reading source
        // samples up to 300, and the selection moves to that track.
        var duplicated = EditOperations.Duplicate(project, selection);
        var copy = duplicated.Project.Tracks[1];
        Assert.Equal((100L, 300L, 300L), (copy.Clips.Single().TimelineStart, copy.Clips.Single().TimelineEnd, copy.Clips.Single().SourceEnd));
        Assert.Equal([copy.Id], duplicated.Selection.TrackIds);

        var removed = EditOperations.RemoveTracks(project, selection, [track.Id]);
        Assert.Empty(removed.Project.Tracks);
        Assert.False(removed.Selection.HasTracks);
    }

    [Fact]
    public void Split_and_delete_keep_the_envelope_gain_of_every_piece()
    {
        var project = WithTracks(Source(4000));
        var track = project.Tracks[0];
        // The envelope points at source offsets 0, 1000 and 3000 make the gain vary across each
        // cut.
        var clip = track.Clips[0] with { Envelope = [new(0, 0.5f), new(1000, 1.5f), new(3000, 1f)] };
        project = project.ReplaceTrack(track with { Clips = [clip] });

        foreach (var edit in new[] { EditOperations.Split(project, Select(500, 500, track)), EditOperations.Delete(project, Select(1500, 2500, track)) })
        {
            var pieces = edit.Project.Tracks[0].Clips;
            Assert.Equal(2, pieces.Length);
            // For each piece, the gain at a piece-relative offset must equal the original clip's
            // gain at SourceStart plus that offset. This shows the envelope was shifted with the
            // cut, not restarted.
            foreach (var piece in pieces)
                foreach (long offset in new[] { 0, 250, piece.Length / 2, piece.Length - 1 })
                    Assert.Equal(ClipGain.At(clip, piece.SourceStart + offset), ClipGain.At(piece, offset), 4);
        }
    }

    [Fact]
    public void Cut_then_paste_puts_the_audio_and_its_annotations_back_elsewhere()
    {
        var project = WithTracks(Source(1000)) with { Labels = [new Label(Guid.NewGuid(), 10, 20, "a")] };
        var track = project.Tracks[0];

        // The label at 10–20 lies wholly inside the cut 0–100, so it leaves the project and goes
        // into the clipboard.
        var (clipboard, cut) = EditOperations.Cut(project, Select(0, 100, track), syncAnnotations: true);
        Assert.NotNull(clipboard);
        Assert.Equal(900, cut.Project.Length);
        Assert.Empty(cut.Project.Labels);

        // Pasting at 500 inserts 100 samples, so the length is back to 1000. The inserted clip
        // reads source 0–100, and the label returns at 500 + 10.
        var pasted = EditOperations.Paste(cut.Project, Select(500, 500, track), clipboard, syncAnnotations: true);
        Assert.Equal(1000, pasted.Project.Length);
        Assert.Equal((500L, 600L), (pasted.Selection.Start, pasted.Selection.End));
        var inserted = pasted.Project.Tracks[0].Clips.Single(c => c.TimelineStart == 500);
        Assert.Equal((0L, 100L), (inserted.SourceStart, inserted.SourceEnd));
        Assert.Equal(510, pasted.Project.Labels.Single().Start);

        // A selection with no tracks copies nothing.
        Assert.Null(EditOperations.Copy(project, Select(0, 100)));
    }

    [Fact]
    public void MoveClip_moves_on_a_track_widens_the_target_and_refuses_an_overlap()
    {
        // One 1000-sample stereo track and one 100-sample mono track.
        var project = WithTracks(Source(1000, channels: 2), Source(100));
        var (stereo, mono) = (project.Tracks[0], project.Tracks[1]);
        var clipId = stereo.Clips[0].Id;

        var same = ClipEditing.MoveClip(project, EditSelection.Empty, clipId, stereo.Id, 50).Project;
        Assert.Equal(50, same.Tracks[0].Clips[0].TimelineStart);

        // The moved clip leaves its old track, and the mono target becomes stereo to hold it. The
        // target's own clip stays at 0, ahead of the moved clip at 200.
        var across = ClipEditing.MoveClip(project, EditSelection.Empty, clipId, mono.Id, 200).Project;
        Assert.Empty(across.Tracks[0].Clips);
        Assert.Equal(2, across.Tracks[1].Channels);
        Assert.Equal([0L, 200L], across.Tracks[1].Clips.Select(c => c.TimelineStart));

        // At 50 the moved clip would overlap the mono clip at 0–100, so the move is refused and
        // the input project comes back.
        var overlap = ClipEditing.MoveClip(project, EditSelection.Empty, clipId, mono.Id, 50);
        Assert.Same(project, overlap.Project);
    }

    [Fact]
    public void Clip_fades_are_clamped_and_the_gain_multiplies_fades_and_envelope()
    {
        var project = WithTracks(Source(1000));
        var clipId = project.Tracks[0].Clips[0].Id;

        // Two 800-sample fades on a 1000-sample clip would overlap, so the fade-in keeps 800 and
        // the fade-out gets the remaining 200.
        var faded = ClipEditing.SetFades(project, EditSelection.Empty, clipId, new Fade(800), new Fade(800)).Project;
        var clip = faded.Tracks[0].Clips[0];
        Assert.Equal((800L, 200L), (clip.FadeIn.Length, clip.FadeOut.Length));

        // Points are clamped to the clip and sorted: offset -5 becomes 0, offset 1500 becomes
        // 1000, and gain 3 is capped at 2.
        var shaped = ClipEditing.SetEnvelope(faded, EditSelection.Empty, clipId, [new(1500, 3f), new(-5, 0.5f)]).Project;
        Assert.Equal([new EnvelopePoint(0, 0.5f), new EnvelopePoint(1000, 2f)], shaped.Tracks[0].Clips[0].Envelope.ToArray());

        var gained = clip with { Gain = 0.5f, FadeIn = new Fade(100), FadeOut = new Fade(100), Envelope = [new(0, 1f), new(1000, 2f)] };
        // Gain 0.5, 100-sample fades, and an envelope rising from 1 to 2 over 1000 samples. At 50
        // the result is 0.5 × 1.05 × 0.5 fade = 0.2625. At 500 no fade applies and the envelope is
        // 1.5, giving 0.75. At 950 it is 0.5 × 1.95 × 0.5 = 0.4875.
        Assert.Equal(0.2625f, ClipGain.At(gained, 50), 4);
        Assert.Equal(0.75f, ClipGain.At(gained, 500), 4);
        Assert.Equal(0.4875f, ClipGain.At(gained, 950), 4);
        Assert.Equal(0.5f, ClipGain.FadeShape(FadeCurve.SCurve, 0.5), 4);
    }

    [Fact]
    public void SetAutomation_clamps_dedupes_and_sorts_points()
    {
        var project = WithTracks(Source(1000));
        var id = project.Tracks[0].Id;
        // Of the two points at 100, the first one (gain 1) is kept. Offset -10 becomes 0 and its
        // gain 3 is clamped to 2, and the result is sorted by offset.
        var edited = TrackEditing.SetAutomation(project, EditSelection.Empty, id, [new(100, 1f), new(100, 0.5f), new(-10, 3f)]).Project;
        Assert.Equal([new EnvelopePoint(0, 2f), new EnvelopePoint(100, 1f)], edited.Tracks[0].VolumeAutomation.ToArray());
        Assert.Same(edited, TrackEditing.SetAutomation(edited, EditSelection.Empty, id, edited.Tracks[0].VolumeAutomation).Project);
    }

    [Fact]
    public void Effect_chains_are_edited_on_a_track_and_on_a_clip()
    {
        var project = WithTracks(Source(1000));
        var track = project.Tracks[0];
        var first = new EffectInstance(Guid.NewGuid(), "amplify", ImmutableDictionary<string, float>.Empty);
        var second = new EffectInstance(Guid.NewGuid(), "echo", ImmutableDictionary<string, float>.Empty);

        project = EffectEditing.Add(project, EditSelection.Empty, track.Id, first).Project;
        project = EffectEditing.Add(project, EditSelection.Empty, track.Id, second).Project;
        // A move of -5 is clamped to the front of the chain, so echo ends up before amplify.
        project = EffectEditing.Move(project, EditSelection.Empty, track.Id, second.Id, -5).Project;
        Assert.Equal([second.Id, first.Id], project.Tracks[0].Effects.Select(e => e.Id));
        project = EffectEditing.Update(project, EditSelection.Empty, track.Id, first with { Enabled = false }).Project;
        project = EffectEditing.Remove(project, EditSelection.Empty, track.Id, second.Id).Project;
        Assert.False(project.Tracks[0].Effects.Single().Enabled);
        Assert.Same(project, EffectEditing.Remove(project, EditSelection.Empty, track.Id, Guid.NewGuid()).Project);

        var clipId = track.Clips[0].Id;
        // The same Add works with a clip id and fills the clip's chain, leaving the track's chain
        // holding only amplify.
        var onClip = EffectEditing.Add(project, EditSelection.Empty, clipId, second).Project;
        Assert.Equal(second, onClip.Tracks[0].Clips[0].Effects.Single());
        Assert.Equal(second, EffectEditing.Find(onClip, clipId)!.Value.Single());
        Assert.Single(onClip.Tracks[0].Effects);
        Assert.Empty(EffectEditing.Remove(onClip, EditSelection.Empty, clipId, second.Id).Project.Tracks[0].Clips[0].Effects);
    }

    [Fact]
    public void Labels_are_normalised_sorted_and_unchanged_edits_keep_the_project()
    {
        var project = Project.CreateEmpty();
        // On Add, the start and end are swapped and the text is trimmed; the label at 50 sorts
        // ahead, so this one ends up at index 1.
        var label = new Label(Guid.NewGuid(), 500, 100, "  capítulo ");
        project = LabelEditing.Add(project, EditSelection.Empty, label).Project;
        project = LabelEditing.Add(project, EditSelection.Empty, new Label(Guid.NewGuid(), 50, 60, "a")).Project;
        Assert.Equal(new Label(label.Id, 100, 500, "capítulo"), project.Labels[1]);

        // The original, unnormalised label still counts as unchanged, because it equals the stored
        // label once normalised.
        Assert.Same(project, LabelEditing.Update(project, EditSelection.Empty, label).Project);
        var moved = LabelEditing.Update(project, EditSelection.Empty, label with { Start = 0, End = 10 }).Project;
        Assert.Equal(label.Id, moved.Labels[0].Id);
        Assert.Same(project, LabelEditing.Remove(project, EditSelection.Empty, Guid.NewGuid()).Project);
        Assert.Single(LabelEditing.Remove(project, EditSelection.Empty, label.Id).Project.Labels);
    }

    [Fact]
    public void JunctionFades_ramp_touching_clips_inside_the_range()
    {
        var project = WithTracks(Source(1000));
        var track = project.Tracks[0];
        // The split leaves two clips touching at 500.
        project = project.ReplaceTrack(TrackEditing.SplitAt(track, 500));

        // The range 400–600 contains the junction at 500, so the clips on both sides get a
        // 50-sample S-curve fade and the count is 1.
        var faded = JunctionFades.Apply(project, [track.Id], 400, 600, 50, out int junctions);
        Assert.Equal(1, junctions);
        var clips = faded.Tracks[0].Clips;
        Assert.Equal(new Fade(50, FadeCurve.SCurve), clips[0].FadeOut);
        Assert.Equal(new Fade(50, FadeCurve.SCurve), clips[1].FadeIn);

        Assert.Same(project, JunctionFades.Apply(project, [track.Id], 600, 700, 50, out junctions));
        Assert.Equal(0, junctions);
    }

    [Fact]
    public void Snapping_picks_the_nearest_marker_within_tolerance()
    {
        // One 300-sample clip and a zero-length label at 1000.
        var project = WithTracks(Source(300)) with { Labels = [new Label(Guid.NewGuid(), 1000, 1000, "x")] };
        var targets = Snapping.Targets(project);
        // Targets are sorted and duplicates are kept, so 0 and 1000 each appear twice.
        Assert.Equal([0L, 0L, 300L, 1000L, 1000L], targets);
        // Excluding the clip drops its own edges, but one 0 and both label ends remain.
        Assert.Equal([0L, 1000L, 1000L], Snapping.Targets(project, project.Tracks[0].Clips[0].Id));

        // 305 is 5 away from 300, within the tolerance of 10, so it snaps; 150 has no target
        // within 10 and stays put.
        Assert.Equal(300, Snapping.Snap(305, targets, 10));
        Assert.Equal(150, Snapping.Snap(150, targets, 10));
        // Either edge of a 100-sample span can snap. Start 290 moves to 300. For start 205 the end
        // at 305 is near 300, so the start becomes 200. At 500 neither edge is near a target.
        Assert.Equal(300, Snapping.SnapSpan(290, 100, targets, 10));
        Assert.Equal(200, Snapping.SnapSpan(205, 100, targets, 10));
        Assert.Equal(500, Snapping.SnapSpan(500, 100, targets, 10));
    }

    [Fact]
    public void Session_undoes_and_redoes_with_selections_merges_and_discards()
    {
        var start = WithTracks(Source(1000));
        var session = new ProjectSession(start);
        var before = EditSelection.Create(0, 100, [start.Tracks[0].Id]);
        var trackId = start.Tracks[0].Id;
        EditResult Gain(Project p, float g) => new(p.ReplaceTrack(p.Tracks[0] with { Gain = g }), before);

        // Undo returns the selection held before the edit; Redo returns the selection the edit
        // produced, here the collapsed one.
        session.Execute("Excluir", before, p => EditOperations.Delete(p, before));
        Assert.True(session.IsDirty);
        Assert.Equal("Excluir", session.UndoLabel);
        Assert.Equal(before, session.Undo());
        Assert.Same(start, session.Current);
        Assert.False(session.IsDirty);
        Assert.Equal(before.Collapse(), session.Redo());
        Assert.Equal(900, session.Current.Length);

        // Both edits with the gain key form one undo step, so a single Undo goes from 0.25 back to
        // 1. The edit that returns the same project adds no step, because otherwise the Undo would
        // have reverted it instead.
        session.Execute("Volume", before, p => Gain(p, 0.5f), mergeKey: "gain");
        session.Execute("Volume", before, p => Gain(p, 0.25f), mergeKey: "gain");
        session.Execute("Nada", before, p => new EditResult(p, before));
        Assert.Equal(0.25f, session.Current.FindTrack(trackId)!.Gain);
        session.Undo();
        Assert.Equal(1f, session.Current.FindTrack(trackId)!.Gain);
        session.Redo();

        // The last step is dropped only when its merge key matches, and dropping it leaves nothing
        // to redo.
        Assert.False(session.DiscardIfLast("outra"));
        Assert.True(session.DiscardIfLast("gain"));
        Assert.False(session.CanRedo);
        session.MarkSaved(session.Current);
        Assert.False(session.IsDirty);
    }

    [Fact]
    public void TimelineEditing_deletes_ranges_trims_silences_and_replaces_words()
    {
        var project = WithTracks(Source(1000)) with
        {
            Labels = [new Label(Guid.NewGuid(), 400, 500, "a"), new Label(Guid.NewGuid(), 850, 860, "b")],
            Transcript = [new TranscriptWord(0, 10, "um"), new TranscriptWord(10, 20, "dois"), new TranscriptWord(30, 40, "três")],
        };
        // The overlapping, unsorted ranges union to 100–300 and 800–900, which removes 300
        // samples. Label a shifts back 200 to 200–300, label b lies inside 800–900 and is removed,
        // and the selection starts at 100.
        var deleted = TimelineEditing.DeleteTimeRanges(project, EditSelection.Empty, [(150, 300), (100, 200), (800, 900)]);
        Assert.Equal(700, deleted.Project.Length);
        Assert.Equal((200L, 300L), (deleted.Project.Labels.Single().Start, deleted.Project.Labels.Single().End));
        Assert.Equal(100, deleted.Selection.Start);

        // The silences are sorted, and a margin of 100 keeps 50 samples on each side. That turns
        // 0–1000 into 50–950, and the 50-sample silence is too short to leave any range.
        Assert.Equal([(50L, 950L)], TimelineEditing.SilenceTrimRanges([(2000, 2050), (0, 1000)], 100));

        // The words that overlap 5–25 are replaced by the one new word; três at 30 stays.
        var replaced = TimelineEditing.ReplaceTranscript(project, EditSelection.Empty, 5, 25, [new TranscriptWord(5, 25, "novo")]);
        Assert.Equal(["novo", "três"], replaced.Project.Transcript.Select(w => w.Text));
    }

    [Fact]
    public void TimeFormat_writes_timestamps_and_ruler_labels()
    {
        // 3723 seconds plus half a second is 1 h 2 m 3.5 s, written with a comma as the decimal
        // mark.
        Assert.Equal("01 h 02 m 03,500 s", TimeFormat.ToHms(44_100L * 3723 + 22_050, 44_100));
        // 65.27 s at a 0.1 s step rounds to 1:05,3; hours appear from 3600 s on, and a negative
        // time keeps its sign.
        Assert.Equal("1:05,3", TimeFormat.ToRulerLabel(65.27, 0.1));
        Assert.Equal("1:02:05", TimeFormat.ToRulerLabel(3725, 1));
        Assert.Equal("-0:05", TimeFormat.ToRulerLabel(-5, 1));
    }
}
