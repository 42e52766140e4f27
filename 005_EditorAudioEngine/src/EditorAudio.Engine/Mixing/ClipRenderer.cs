using EditorAudio.Core.Audio;
using EditorAudio.Core.Model;
using EditorAudio.Dsp.Effects;

namespace EditorAudio.Engine.Mixing;

/// <summary>
/// Renders one track's clips for a window of a project's timeline — the
/// clip arithmetic shared by <see cref="ProjectMixer"/> (playback and
/// mix export) and <see cref="Rendering.TrackRenderer"/> (stem export),
/// so every output path applies a clip's region, effect chain, and
/// gain identically. Owns its own effect-chain cache and scratch
/// buffers; not thread-safe — one instance per render owner.
/// </summary>
internal sealed class ClipRenderer
{
    /// <summary>Sources wider than this are skipped.</summary>
    private const int MaxSourceChannels = 2;

    private readonly ISampleStore _store;
    private readonly float[] _scratch;
    private readonly float[] _gains;

    public ClipRenderer(ISampleStore store, int maxFrames, EffectRegistry? effects = null)
    {
        _store = store;
        MaxFrames = maxFrames;
        // The scratch holds two channels per frame because Render skips any source wider than
        // stereo.
        _scratch = new float[maxFrames * 2]; // stereo bound ⇒ covers mono too
        _gains = new float[maxFrames];
        Chains = new EffectChainCache(effects);
    }

    public int MaxFrames { get; }

    /// <summary>Per-clip chain cache — exposed so a mixer can prune by clip id.</summary>
    public EffectChainCache Chains { get; }

    /// <summary>
    /// Adds every clip of <paramref name="track"/> overlapping the
    /// window starting at <paramref name="t0"/> into
    /// <paramref name="destination"/> (interleaved, <paramref name="channels"/>-wide).
    /// A clip's own effect chain runs on its audio first, then its gain
    /// applies — the clip's curve when <see cref="ClipGain.HasCurve"/>,
    /// its constant gain otherwise. Equal channel counts add
    /// sample-for-sample, mono adds to both channels with unity gain,
    /// stereo into mono adds the average; sources wider than stereo are
    /// skipped.
    /// </summary>
    public void Render(Project project, Track track, long t0, Span<float> destination, int channels)
    {
        // One past the window's last frame: 4096 floats at 2 channels give t1 = t0 + 2048.
        long t1 = t0 + (destination.Length / channels);

        foreach (Clip clip in track.Clips)
        {
            long from = Math.Max(t0, clip.TimelineStart);
            long to = Math.Min(t1, clip.TimelineEnd);
            if (to <= from || !project.Sources.TryGetValue(clip.SourceId, out AudioSourceInfo? source))
            {
                continue;
            }

            // Fits in an int because it never exceeds the window's frame count, which comes from
            // the destination length.
            int count = (int)(to - from);
            long srcWithinClip = from - clip.TimelineStart;

            // This skip keeps count * source.Channels within the two-channel scratch buffer.
            if (source.Channels > MaxSourceChannels)
            {
                continue;
            }

            Span<float> raw = _scratch.AsSpan(0, count * source.Channels);
            // The store may return fewer frames than asked, so everything below uses read, not
            // count.
            int read = _store.ReadFrames(clip.SourceId, clip.SourceStart + srcWithinClip, raw);

            // Starts (from - t0) frames into the window, so a clip beginning mid-window adds at
            // its own offset.
            Span<float> target = destination.Slice((int)(from - t0) * channels, read * channels);

            // Effects run on the clip's own audio, before the gain stage
            // and before accumulation. The chain is reset whenever
            // rendering reaches the clip's start.
            if (Chains.IsEnabled && !clip.Effects.IsDefaultOrEmpty)
            {
                // State is cleared only when the window starts exactly on the clip's first frame.
                if (srcWithinClip == 0)
                {
                    Chains.Reset(clip.Id);
                }

                Chains.Process(clip.Id, clip.Effects, project.SampleRate, source.Channels, raw[..(read * source.Channels)]);
            }

            bool hasCurve = ClipGain.HasCurve(clip);
            Span<float> curve = default;
            if (hasCurve)
            {
                // One gain per read frame, taken from the clip's curve at srcWithinClip onward.
                curve = _gains.AsSpan(0, read);
                ClipGain.Fill(clip, srcWithinClip, curve);
            }

            // An empty curve span makes Accumulate use clip.Gain.
            Accumulate(raw, source.Channels, target, channels, read, curve, clip.Gain);
        }
    }

    /// <summary>
    /// Adds into target without clearing it. Each channel count is assumed to be 1 or 2, and a mono
    /// source assumes a stereo target.
    /// </summary>
    private static void Accumulate(
        ReadOnlySpan<float> source, int sourceChannels,
        Span<float> target, int targetChannels, int frames,
        ReadOnlySpan<float> gains, float constantGain)
    {
        bool ramp = !gains.IsEmpty;
        for (int i = 0; i < frames; i++)
        {
            float gain = ramp ? gains[i] : constantGain;
            if (sourceChannels == targetChannels)
            {
                for (int c = 0; c < targetChannels; c++)
                {
                    target[(i * targetChannels) + c] += source[(i * sourceChannels) + c] * gain;
                }
            }
            else if (sourceChannels == 1)
            {
                float scaled = source[i] * gain;
                target[2 * i] += scaled;
                target[(2 * i) + 1] += scaled;
            }
            else
            {
                // Example: L = 0.4, R = 0.2, gain 1 adds 0.3.
                target[i] += (source[2 * i] + source[(2 * i) + 1]) * 0.5f * gain;
            }
        }
    }
}
