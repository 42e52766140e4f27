using EditorAudio.Core.Audio;
using EditorAudio.Core.Model;
using EditorAudio.Dsp.Effects;
using EditorAudio.Engine.Mixing;

namespace EditorAudio.Engine.Rendering;

/// <summary>
/// Renders one track's clips in isolation across a time range, on demand
/// and in order — the source of a per-track offline bounce.
/// </summary>
/// <remarks>
/// Independent of <see cref="ProjectMixer"/>: a single track needs none of
/// the project-level combining the full mix does, just its own clips'
/// region rendering (<see cref="ClipRenderer"/>, shared with the full mix
/// path). Like <see cref="ProjectRenderer"/> this hands out 32-bit float
/// samples and quantises nothing itself.
/// </remarks>
public sealed class TrackRenderer : IAudioReader
{
    /// <summary>Frames rendered per call.</summary>
    private const int BlockFrames = 8192;

    private readonly Project _project;
    private readonly Track _track;
    private readonly long _start;
    private readonly ClipRenderer _clips;

    /// <param name="project">The project the track belongs to (sample rate, source layouts).</param>
    /// <param name="store">Decoded sample lookup for the track's clips.</param>
    /// <param name="track">The track to render.</param>
    /// <param name="startFrame">The first rendered frame (inclusive).</param>
    /// <param name="endFrame">One past the last rendered frame; the task's length is their difference.</param>
    /// <param name="effects">Effect lookup; <c>null</c> bypasses the clips' effect chains.</param>
    public TrackRenderer(
        Project project,
        ISampleStore store,
        Track track,
        long startFrame,
        long endFrame,
        EffectRegistry? effects = null)
    {
        ArgumentNullException.ThrowIfNull(project);
        ArgumentNullException.ThrowIfNull(track);
        ArgumentOutOfRangeException.ThrowIfLessThan(endFrame, startFrame);

        _project = project;
        _track = track;
        _start = startFrame;
        // Owns its own ClipRenderer, so its effect-chain state is separate from any playback
        // mixer's.
        _clips = new ClipRenderer(store, BlockFrames, effects);
        Length = endFrame - startFrame;
        // Only an actually-stereo track earns a stereo bounce.
        Channels = track.Channels >= 2 ? 2 : 1;
    }

    public int SampleRate => _project.SampleRate;
    public int Channels { get; }
    public long Length { get; }
    public long Position { get; private set; }

    public int Read(Span<float> interleaved)
    {
        // Example: a 20000-float stereo buffer gives 10000 frames, capped to 8192 or to what
        // remains.
        int n = (int)Math.Min(Math.Min(interleaved.Length / Channels, BlockFrames), Length - Position);
        if (n <= 0)
        {
            return 0;
        }

        Span<float> block = interleaved[..(n * Channels)];
        // ClipRenderer adds into the destination, so the block must start at silence.
        block.Clear();
        // _start + Position is the timeline frame at the head of this block.
        _clips.Render(_project, _track, _start + Position, block, Channels);

        Position += n;
        // Returns a sample count (frames times channels), as ProjectRenderer does.
        return n * Channels;
    }
}
