/*
 * Tests ProjectMixer and the renderers on projects built from constant or stereo sources in a
 * per-instance FileSampleStore. Expected values are read out of interleaved stereo output, where
 * index 2·f is the left sample of frame f. Add is reused by the playback and import/export tests,
 * and Rate by the playback tests.
 */
using System.Collections.Immutable;
using EditorAudio.Core.Model;
using EditorAudio.Dsp.Effects;
using EditorAudio.Engine.Mixing;
using EditorAudio.Engine.Rendering;
using EditorAudio.IO.Storage;

namespace EditorAudio.Tests.Engine;

public class MixingTests : IDisposable
{
    internal const int Rate = 48_000;
    private readonly TempFolder _temp = new();
    internal readonly FileSampleStore Store;

    public MixingTests() => Store = new FileSampleStore(_temp.File("store"));

    public void Dispose()
    {
        Store.Dispose();
        _temp.Dispose();
    }

    /// <summary>
    /// Stores the samples as a new source, makes a track from it, lets change edit that track, then
    /// adds the source and the track. It returns the resulting project.
    /// </summary>
    internal static Project Add(FileSampleStore store, Project project, float[] samples, int channels, Func<Track, Track>? change = null)
    {
        var source = TestAudio.AddSource(store, samples, channels);
        var track = Track.FromSource(source);
        return project.AddSource(source).AddTrack(change?.Invoke(track) ?? track);
    }

    internal static float[] Constant(int frames, float value, int channels = 1) => Enumerable.Repeat(value, frames * channels).ToArray();

    internal static EffectInstance Effect(string type, params (string Key, float Value)[] parameters) =>
        new(Guid.NewGuid(), type, parameters.ToImmutableDictionary(p => p.Key, p => p.Value));

    private float[] Mix(Project project, long from = 0, int frames = 1000, EffectRegistry? effects = null)
    {
        var output = new float[frames * 2];
        new ProjectMixer(Store, 4096, effects).Mix(project, from, output);
        return output;
    }

    [Fact]
    public void Mix_applies_gain_pan_mute_solo_and_channel_layouts()
    {
        // Panning to −0.5 keeps the left gain at 1 and halves the right. By the same rule, source
        // 0.5 × gain 0.5 = 0.25 at pan 0.5 gives left 0.125 and right 0.25.
        Assert.Equal((1f, 0.5f), ProjectMixer.PanGains(-0.5f));
        var empty = Project.CreateEmpty(Rate);
        var mono = Add(Store, empty, Constant(1000, 0.5f), 1, t => t with { Gain = 0.5f, Pan = 0.5f });
        Assert.Equal([0.125f, 0.25f], Mix(mono)[..2]);

        var stereoOnMono = Add(Store, empty, [.. Enumerable.Repeat(new[] { 0.2f, 0.6f }, 1000).SelectMany(f => f)], 2, t => t with { Channels = 1 });
        // A 0.2/0.6 stereo source on a one-channel track mixes to their average, 0.4.
        Assert.Equal(0.4f, Mix(stereoOnMono)[1], 5);

        var both = Add(Store, mono, Constant(1000, 0.1f), 1);
        // The right channel sums 0.25 and 0.1. Soloing the second track leaves only 0.1, and
        // muting it leaves only 0.25.
        Assert.Equal(0.35f, Mix(both)[1], 5);
        var solo = both.ReplaceTrack(both.Tracks[1] with { Solo = true });
        Assert.Equal(0.1f, Mix(solo)[1], 5);
        var muted = both.ReplaceTrack(both.Tracks[1] with { Mute = true });
        Assert.Equal(0.25f, Mix(muted)[1], 5);
    }

    [Fact]
    public void Mix_follows_track_automation_and_clip_curves()
    {
        var project = Add(Store, Project.CreateEmpty(Rate), Constant(1000, 1f), 1,
            t => t with { VolumeAutomation = [new(0, 0f), new(1000, 1f)] });
        // Index 1000 is the left sample of frame 500, halfway up the 0-to-1 ramp, so it holds 0.5.
        // A 1000-frame fade-in with clip gain 0.5 gives 0.5 × 0.5 = 0.25 at the same point.
        Assert.Equal(0.5f, Mix(project)[1000], 3);

        var faded = project.ReplaceTrack(project.Tracks[0] with
        {
            VolumeAutomation = [],
            Clips = [project.Tracks[0].Clips[0] with { FadeIn = new Fade(1000), Gain = 0.5f }],
        });
        Assert.Equal(0.25f, Mix(faded)[1000], 3);
    }

    [Fact]
    public void Mix_runs_track_and_clip_effects_and_compensates_latency()
    {
        var registry = EffectRegistry.CreateDefault();
        var project = Add(Store, Project.CreateEmpty(Rate), Constant(1000, 0.25f), 1, t => t with
        {
            Effects = [Effect("invert")],
            Clips = [t.Clips[0] with { Effects = [Effect("amplify", ("gain_db", 6.0206f))] }],
        });
        // Amplifying by 6.0206 dB doubles 0.25 to 0.5, and invert flips it to −0.5. Without a
        // registry no effect runs, and 0.25 passes through.
        Assert.Equal(-0.5f, Mix(project, effects: registry)[0], 3);
        Assert.Equal(0.25f, Mix(project, effects: null)[0], 3);

        var impulse = new float[Rate];
        impulse[2000] = 0.5f;
        var limited = Add(Store, Project.CreateEmpty(Rate), impulse, 1, t => t with { Effects = [Effect("limiter", ("lookahead_ms", 5))] });
        var mixed = Mix(limited, frames: 4000, effects: registry);
        // The limiter's 5 ms lookahead is 240 frames. Index 4000 is the left sample of frame 2000,
        // so the impulse must come out at its own frame, and the overall peak stays 0.5.
        Assert.Equal(0.5f, mixed[4000], 4);
        Assert.Equal(0.5f, TestAudio.Peak(mixed));

        var mixer = new ProjectMixer(Store, 4096, registry);
        // WarmUp is expected to return 2·Rate with the limiter on and 0 once it is disabled.
        Assert.Equal(2 * Rate, mixer.WarmUp(limited, 1000));
        Assert.Equal(0, mixer.WarmUp(limited.ReplaceTrack(limited.Tracks[0] with { Effects = [Effect("limiter") with { Enabled = false }] }), 1000));
    }

    [Fact]
    public void Renderers_read_a_range_fold_to_mono_and_bounce_one_track()
    {
        float[] stereo = [.. Enumerable.Repeat(new[] { 0.2f, 0.6f }, 2000).SelectMany(f => f)];
        var project = Add(Store, Project.CreateEmpty(Rate), stereo, 2);
        project = Add(Store, project, Constant(2000, 0.1f), 1);
        // Two channels are suggested while the stereo track plays, and one when it is muted.
        Assert.Equal(2, ProjectRenderer.SuggestChannels(project));
        Assert.Equal(1, ProjectRenderer.SuggestChannels(project.ReplaceTrack(project.Tracks[0] with { Mute = true })));

        var mono = new ProjectRenderer(project, Store, 500, 1500, 1);
        float[] folded = TestAudio.ReadAll(mono);
        Assert.Equal((1000L, 1000), (mono.Length, folded.Length));
        // Frames 500 to 1500 give 1000 mono samples. The first folds (0.2 + 0.6) / 2 + 0.1 = 0.5.
        Assert.Equal(0.5f, folded[0], 5);

        var stem = new TrackRenderer(project, Store, project.Tracks[0], 0, 2000);
        float[] alone = TestAudio.ReadAll(stem);
        Assert.Equal(2, stem.Channels);
        // A track render returns its stereo source unchanged and takes its channel count from the
        // track.
        Assert.Equal(stereo, alone);
        Assert.Equal(1, new TrackRenderer(project, Store, project.Tracks[1], 0, 10).Channels);
    }
}
