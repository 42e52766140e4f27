/*
 * Drives a PlaybackEngine against a VirtualSoundCard, whose outputs record what was played, using
 * a two-second 440 Hz mono project. Audio runs on the sound card's thread, so the tests wait on
 * events or poll with WaitFor before reading positions and recorded output.
 */
using EditorAudio.Core.Model;
using EditorAudio.Engine.Mixing;
using EditorAudio.Engine.Playback;
using EditorAudio.IO.Storage;
using EditorAudio.SoundCard;
using static EditorAudio.Tests.Engine.MixingTests;

namespace EditorAudio.Tests.Engine;

/// <summary>Real-time tests: they run alone, so that other tests do not slow the sound card's thread.</summary>
[CollectionDefinition(nameof(PlaybackTests), DisableParallelization = true)]
public class RealTime;

[Collection(nameof(PlaybackTests))]
public class PlaybackTests : IDisposable
{
    private readonly TempFolder _temp = new();
    private readonly FileSampleStore _store;
    private readonly VirtualSoundCard _card = new();
    private readonly PlaybackEngine _engine;
    private readonly Project _project;

    public PlaybackTests()
    {
        _store = new FileSampleStore(_temp.File("store"));
        _engine = new PlaybackEngine(_store, _card);
        _project = Add(_store, Project.CreateEmpty(Rate), TestAudio.Sine(440, Rate, 2 * Rate), 1);
        _engine.SetProject(_project);
    }

    public void Dispose()
    {
        _engine.Dispose();
        _store.Dispose();
        _temp.Dispose();
    }

    /// <summary>Polls until <paramref name="condition"/> holds, for a bounded number of tries.</summary>
    private static bool WaitFor(Func<bool> condition)
    {
        // Sleeps of 10 ms over up to 3000 tries wait about 30 s. The final check decides the
        // result.
        for (int i = 0; i < 3000 && !condition(); i++) Thread.Sleep(10);
        return condition();
    }

    [Fact]
    public void Play_renders_the_range_then_reports_the_end_once()
    {
        int finished = 0;
        using var done = new ManualResetEventSlim();
        _engine.PlaybackFinished += (_, _) => { Interlocked.Increment(ref finished); done.Set(); };

        _engine.Play(Rate / 2, Rate / 2 + 9600);
        Assert.True(done.Wait(TimeSpan.FromSeconds(30)));
        // Sleeping after the first report gives a second PlaybackFinished event time to arrive and
        // be counted.
        Thread.Sleep(100);
        Assert.Equal(1, finished);
        Assert.True(_engine.HasReachedEnd);

        var expected = new float[9600 * 2];
        // An offline mix of the same 9600 frames from frame 24,000 must match the played stereo
        // samples exactly. Everything played after it is silence, and the meter peak is the sine's
        // 0.5.
        new ProjectMixer(_store).Mix(_project, Rate / 2, expected);
        float[] played = _card.Outputs.Single().Played();
        Assert.Equal(expected, played[..expected.Length]);
        Assert.All(played[expected.Length..], s => Assert.Equal(0f, s));
        Assert.Equal(0.5f, _engine.OutputMeter.TakePeaks()[0], 2);
    }

    [Fact]
    public void Stop_keeps_the_position_and_looping_wraps_to_the_loop_start()
    {
        _engine.Play(0, 2 * Rate);
        Assert.True(WaitFor(() => _engine.Position > 0));
        _engine.Stop();
        long stopped = _engine.Position;
        Assert.False(_engine.IsPlaying);
        // Played() holds interleaved stereo, so its length over 2 bounds the frames reached. The
        // position must not move while stopped.
        Assert.InRange(stopped, 1, _card.Outputs.Single().Played().Length / 2);
        Thread.Sleep(50);
        Assert.Equal(stopped, _engine.Position);

        _engine.Play(Rate, Rate + 4800, loop: true);
        var output = _card.Outputs[^1];
        Assert.True(WaitFor(() => output.Played().Length > 3 * 9600));
        Assert.InRange(_engine.Position, Rate, Rate + 4800);
        _engine.Stop();
        float[] played = output.Played();
        // The 4800-frame loop is 9600 stereo floats, so after three passes the first pass must
        // repeat sample for sample.
        Assert.Equal(played[..9600], played[9600..19200]);
    }

    [Fact]
    public void Double_speed_plays_the_range_in_half_the_frames_at_the_same_pitch()
    {
        using var done = new ManualResetEventSlim();
        _engine.PlaybackFinished += (_, _) => done.Set();
        _engine.Speed = 2.0;
        _engine.Play(0, 2 * Rate);
        Assert.True(done.Wait(TimeSpan.FromSeconds(30)));
        _engine.Stop();

        float[] played = _card.Outputs.Single().Played();
        // heard is the frame after the last sample above 0.01, that is the index over 2 plus one.
        // Two seconds of source played in about one second gives a ratio near 2.
        int heard = Array.FindLastIndex(played, s => Math.Abs(s) > 0.01f) / 2 + 1;
        Assert.InRange(2.0 * Rate / heard, 1.8, 2.2);

        // Still 440 Hz: about 220 rising zero crossings in half a second of the left channel.
        int rising = Enumerable.Range(Rate / 4, Rate / 2).Count(f => played[2 * f] <= 0 && played[2 * f + 2] > 0);
        Assert.InRange(rising, 200, 240);
    }
}
