using EditorAudio.Core.Audio;
using EditorAudio.Core.Model;
using EditorAudio.Dsp.Effects;
using EditorAudio.Engine.Mixing;

namespace EditorAudio.Engine.Rendering;

/// <summary>
/// Renders a time range of a project, on demand and in order, as an
/// <see cref="IAudioReader"/> — the source of an offline export.
/// </summary>
/// <remarks>
/// <para>
/// One instance is one render pass and it is read strictly sequentially,
/// so the playback <see cref="ProjectMixer"/> serves here too: the
/// render cursor never rewinds, exactly as in real-time playback.
/// </para>
/// <para>
/// The content comes from the same mixer as playback, and the renderer
/// quantises nothing itself: it hands out 32-bit float samples.
/// </para>
/// </remarks>
public sealed class ProjectRenderer : IAudioReader
{
    /// <summary>Frames mixed per render call.</summary>
    private const int BlockFrames = 8192;

    private readonly Project _project;
    private readonly ProjectMixer _mixer;
    private readonly long _start;
    private readonly float[] _stereo = new float[BlockFrames * 2];

    /// <param name="project">The project to render.</param>
    /// <param name="store">Decoded sample lookup for the clips.</param>
    /// <param name="startFrame">The first rendered frame (inclusive).</param>
    /// <param name="endFrame">One past the last rendered frame; the task's length is their difference.</param>
    /// <param name="channels">1 or 2 — the render task's fixed channel count.</param>
    /// <param name="effects">Effect lookup; <c>null</c> bypasses the effect chains throughout.</param>
    public ProjectRenderer(
        Project project,
        ISampleStore store,
        long startFrame,
        long endFrame,
        int channels,
        EffectRegistry? effects = null)
    {
        ArgumentNullException.ThrowIfNull(project);
        ArgumentOutOfRangeException.ThrowIfLessThan(channels, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(channels, 2);
        ArgumentOutOfRangeException.ThrowIfLessThan(endFrame, startFrame);

        _project = project;
        _mixer = new ProjectMixer(store, BlockFrames, effects);
        // Warmed up at the start frame before the first Read, as in Play.
        _mixer.WarmUp(project, startFrame);
        _start = startFrame;
        Length = endFrame - startFrame;
        Channels = channels;
    }

    public int SampleRate => _project.SampleRate;
    public int Channels { get; }
    public long Length { get; }
    public long Position { get; private set; }

    /// <summary>
    /// The channel count a whole-project render should default to: stereo
    /// when any audible track is stereo or panned off centre, otherwise mono.
    /// </summary>
    public static int SuggestChannels(Project project)
    {
        ArgumentNullException.ThrowIfNull(project);

        bool anySolo = project.HasSoloTrack;
        bool stereo = project.Tracks.Any(t =>
            t.IsAudible(anySolo) && (t.Channels > 1 || t.Pan != 0f));
        return stereo ? 2 : 1;
    }

    public int Read(Span<float> interleaved)
    {
        // Example: a 10000-float mono buffer asks for 10000 frames and is capped to 8192, or to
        // whatever remains of Length.
        int n = (int)Math.Min(Math.Min(interleaved.Length / Channels, BlockFrames), Length - Position);
        if (n <= 0)
        {
            return 0;
        }

        // The mixer always renders stereo; mono output is folded from it below.
        Span<float> stereo = _stereo.AsSpan(0, n * 2);
        _mixer.Mix(_project, _start + Position, stereo);

        if (Channels == 2)
        {
            stereo.CopyTo(interleaved);
        }
        else
        {
            // Mono fold: the average of both channels.
            for (int i = 0; i < n; i++)
            {
                // Example: L = 0.6, R = 0.2 gives 0.4.
                interleaved[i] = (stereo[2 * i] + stereo[(2 * i) + 1]) * 0.5f;
            }
        }

        Position += n;
        // Returns a sample count, not a frame count: 100 stereo frames return 200.
        return n * Channels;
    }
}
