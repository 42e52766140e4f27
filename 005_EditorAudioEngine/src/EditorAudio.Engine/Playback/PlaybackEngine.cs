using System.Diagnostics;
using EditorAudio.Core.Audio;
using EditorAudio.Dsp.Analysis;
using EditorAudio.Dsp.Conversion;
using EditorAudio.Dsp.Effects;
using EditorAudio.Engine.Mixing;
using EditorAudio.Engine.Output;
using Project = EditorAudio.Core.Model.Project;

namespace EditorAudio.Engine.Playback;

/// <summary>
/// Plays a project range through an IAudioOutput. Render runs on the output's thread, while the
/// other members run on the main thread.
/// </summary>
public sealed class PlaybackEngine : IAudioRenderer, IDisposable
{
    private readonly IAudioOutputFactory _outputs;
    private readonly ProjectMixer _mixer;
    private readonly Stopwatch _clock = new();

    // Written from the main thread and read on the render thread.
    private Project _project = Project.CreateEmpty(44_100);

    private IAudioOutput? _output;
    /// <summary>
    /// The next frame to mix. Written on the render thread and read on the main thread, hence
    /// Interlocked.
    /// </summary>
    private long _renderFrame;
    private long _startFrame;
    private long _loopStart;
    private long _endFrame;
    private int _sampleRate;
    private TimeSpan _latency;
    private bool _finishSignaled;
    /// <summary>
    /// Bumped on every Play so that a finish signal queued by an earlier play is dropped.
    /// </summary>
    private int _playId;

    // ---- Time-stretch (speed other than 1.0) ----
    //
    // The stretcher is advanced on the render thread; _stretch itself is
    // replaced only in Play, after the previous output has been stopped.
    private StreamingTimeStretch? _stretch;
    private StretchSource? _stretchSource;
    private double _playingSpeed = 1.0;

    /// <summary>
    /// Level of the signal as handed to the output device.
    /// </summary>
    public LevelMeter OutputMeter { get; } = new();

    /// <summary>
    /// Playback speed, clamped to 0.5–2.0 (1.0 = normal). Changing it while
    /// playing takes effect at the next <see cref="Play"/>.
    /// </summary>
    public double Speed { get; set; } = 1.0;

    public PlaybackEngine(
        ISampleStore store,
        IAudioOutputFactory outputs,
        EffectRegistry? effects = null)
    {
        _outputs = outputs;
        // The mixer is sized for 4096 frames per mix call.
        _mixer = new ProjectMixer(store, 4096, effects);
    }

    /// <summary>Raised on a thread-pool thread when the range has played through.</summary>
    public event EventHandler? PlaybackFinished;

    public bool IsPlaying => _output is not null;

    /// <summary>True once rendering has reached the end of the play range.</summary>
    public bool HasReachedEnd
    {
        get
        {
            if (!IsPlaying)
            {
                return false;
            }

            return Interlocked.Read(ref _renderFrame) >= _endFrame;
        }
    }

    /// <summary>
    /// The output device to play through, by <see cref="AudioDeviceInfo.Id"/> —
    /// <c>null</c> is the system default. Takes effect at the next
    /// <see cref="Play"/>.
    /// </summary>
    public string? OutputDeviceId { get; set; }

    /// <summary>
    /// Current playback position in frames, derived from the output
    /// clock minus the device latency. Wraps within the loop range
    /// when looping.
    /// </summary>
    public long Position
    {
        get
        {
            if (!IsPlaying)
            {
                return _startFrame;
            }

            TimeSpan elapsed = _clock.Elapsed - _latency;
            // Example: 0.5 s past latency at 48000 Hz and speed 2.0 puts playback 48000 frames
            // after _startFrame.
            long played = _startFrame + (long)(Math.Max(0.0, elapsed.TotalSeconds) * _sampleRate * _playingSpeed);
            if (IsLooping)
            {
                // The minimum of 1 keeps the modulo from dividing by zero when the loop range is
                // empty.
                long span = Math.Max(1L, _endFrame - _loopStart);
                return _loopStart + ((played - _loopStart) % span);
            }

            // Without looping, the position never passes what has been rendered or the range end.
            return Math.Min(played, Math.Min(Interlocked.Read(ref _renderFrame), _endFrame));
        }
    }

    /// <summary>
    /// Points the engine at an edited project. Takes effect at the next
    /// rendered block.
    /// </summary>
    public void SetProject(Project project) => Volatile.Write(ref _project, project);

    public bool IsLooping { get; private set; }

    public void Play(long startFrame, long endFrame, bool loop = false, long? loopFrom = null)
    {
        // Stopping first stores the current position in _startFrame and makes sure no render
        // thread is still using the stretcher.
        Stop();

        if (endFrame <= startFrame)
        {
            return;
        }

        Project project = Volatile.Read(ref _project);
        _sampleRate = project.SampleRate;
        _startFrame = Math.Max(0L, startFrame);
        // Example: loopFrom 10_000 with a start of 5_000 becomes 5_000. A loop never starts after
        // the play start.
        _loopStart = Math.Clamp(loopFrom ?? _startFrame, 0L, _startFrame);
        _endFrame = endFrame;
        IsLooping = loop;
        _finishSignaled = false;
        _playId++;

        // The cursor has to be set before the output starts calling Render.
        Interlocked.Exchange(ref _renderFrame, _startFrame);
        _mixer.Reset();
        _mixer.WarmUp(project, _startFrame);

        // Speed — the stretcher is set up before the output starts
        // pulling audio from the render thread.
        _playingSpeed = Math.Clamp(Speed, StreamingTimeStretch.MinSpeed, StreamingTimeStretch.MaxSpeed);
        // Speeds within 0.001 of 1.0 bypass the stretcher entirely.
        if (Math.Abs(_playingSpeed - 1.0) < 0.001)
        {
            _playingSpeed = 1.0;
            _stretch = null;
        }
        else
        {
            // The stretcher and its source are reused unless the sample rate changed.
            if (_stretch is null || _stretchSource is null || _stretchSource.SampleRate != _sampleRate)
            {
                _stretch = new StreamingTimeStretch(channels: 2, _sampleRate);
                _stretchSource = new StretchSource(this, _sampleRate);
            }

            _stretch.Reset();
            _stretch.Speed = _playingSpeed;
            _stretchSource.Position = _startFrame;
        }

        IAudioOutput output = _outputs.Create(OutputDeviceId);
        try
        {
            // Output is always stereo, matching the / 2 and * 2 arithmetic in Render.
            output.Start(this, _sampleRate, 2);
        }
        catch
        {
            // _output stays null, so IsPlaying remains false after a failed start.
            output.Dispose();
            throw;
        }

        _output = output;
        _latency = output.Latency;
        // The clock starts only once the output is running, so Position counts from actual output.
        _clock.Restart();
    }

    public void Stop()
    {
        if (_output is null)
        {
            return;
        }

        // Capture exactly where we are before the clock dies — the next
        // Play starts from here. Read the clock, not _renderFrame: the
        // render thread always runs ahead of what has actually played.
        _startFrame = Position;

        _output.Stop();
        _output.Dispose();
        _output = null;
        _clock.Reset();
    }

    public void Render(Span<float> interleaved)
    {
        Project project = Volatile.Read(ref _project);

        long position = Interlocked.Read(ref _renderFrame);
        int frames = interleaved.Length / 2;

        StreamingTimeStretch? stretch = _stretch;
        StretchSource? source = _stretchSource;
        if (stretch is not null && source is not null)
        {
            RenderStretched(stretch, source, project, interleaved);
            return;
        }

        if (IsLooping)
        {
            int done = 0;
            while (done < frames)
            {
                // Mixes no further than the loop end in one go; the wrap happens below.
                int count = (int)Math.Min(_endFrame - position, frames - done);
                _mixer.Mix(project, position, interleaved.Slice(done * 2, count * 2));
                done += count;
                position += count;

                if (position >= _endFrame)
                {
                    position = _loopStart;
                }
            }

            OutputMeter.Process(interleaved, 2);
            Interlocked.Exchange(ref _renderFrame, position);
            return;
        }

        // Clamped to 0 once the cursor is at or past the end, so the block becomes pure silence.
        int remaining = (int)Math.Clamp(_endFrame - position, 0L, frames);

        if (remaining > 0)
        {
            _mixer.Mix(project, position, interleaved[..(remaining * 2)]);
        }

        interleaved[(remaining * 2)..].Clear();

        OutputMeter.Process(interleaved, 2);
        Interlocked.Exchange(ref _renderFrame, position + remaining);

        // _finishSignaled makes this fire at most once per Play.
        if (remaining < frames && !_finishSignaled)
        {
            QueueFinished();
        }
    }

    /// <summary>
    /// Reports the end of this playback off the render thread, once the
    /// device has played out what it was handed.
    /// </summary>
    private void QueueFinished()
    {
        _finishSignaled = true;
        // The static lambda with a tuple state captures this play's id at queue time and allocates
        // no closure.
        ThreadPool.UnsafeQueueUserWorkItem(static state => state.Engine.SignalFinishedAfterDrain(state.PlayId), (Engine: this, PlayId: _playId), preferLocal: false);
    }

    /// <summary>
    /// The play range has been rendered: wait out the output latency (the
    /// last rendered audio is still playing out) and report the end.
    /// </summary>
    private void SignalFinishedAfterDrain(int playId)
    {
        // The extra 20 ms is a margin on top of the reported device latency.
        Thread.Sleep(_latency + TimeSpan.FromMilliseconds(20));

        // A Play since then started another range: this end is stale.
        if (playId == Volatile.Read(ref _playId))
        {
            PlaybackFinished?.Invoke(this, EventArgs.Empty);
        }
    }

    public void Dispose() => Stop();

    /// <summary>
    /// One stretched block: the stretcher pulls project audio from
    /// <paramref name="source"/> and produces <paramref name="interleaved"/>;
    /// the render frame follows the stretcher's input position.
    /// </summary>
    private void RenderStretched(
        StreamingTimeStretch stretch, StretchSource source, Project project, Span<float> interleaved)
    {
        source.Project = project;
        stretch.Render(interleaved, source);
        OutputMeter.Process(interleaved, 2);

        // InputPosition counts the input frames the stretcher consumed since the play start.
        long position = _startFrame + (long)stretch.InputPosition;
        if (IsLooping)
        {
            long span = Math.Max(1L, _endFrame - _loopStart);
            Interlocked.Exchange(ref _renderFrame, position < _endFrame
                ? position
                : _loopStart + ((position - _endFrame) % span));
            return;
        }

        Interlocked.Exchange(ref _renderFrame, Math.Min(position, _endFrame));
        if (position >= _endFrame && !_finishSignaled)
        {
            QueueFinished();
        }
    }

    /// <summary>
    /// Feeds the stretcher with mixed project audio — silence past the
    /// range end, or a wrap to <c>_loopStart</c> when looping.
    /// </summary>
    private sealed class StretchSource : IStretchSource
    {
        private readonly PlaybackEngine _engine;

        public StretchSource(PlaybackEngine engine, int sampleRate)
        {
            _engine = engine;
            SampleRate = sampleRate;

            // A valid project until the engine assigns the real one.
            Project = Project.CreateEmpty(44_100);
        }

        public int SampleRate { get; }

        /// <summary>The render's project — set by the engine before every stretcher render.</summary>
        public Project Project { get; set; }

        public long Position { get; set; }

        public void Read(Span<float> interleaved)
        {
            int frames = interleaved.Length / 2;
            int done = 0;
            while (done < frames)
            {
                // Checked before every mix, so a wrap can happen several times within one read.
                if (Position >= _engine._endFrame)
                {
                    if (!_engine.IsLooping)
                    {
                        interleaved[(done * 2)..].Clear();
                        return;
                    }

                    Position = _engine._loopStart;
                }

                int count = (int)Math.Min(_engine._endFrame - Position, frames - done);
                _engine._mixer.Mix(Project, Position, interleaved.Slice(done * 2, count * 2));
                done += count;
                Position += count;
            }
        }
    }
}
