using System.Collections.Immutable;

namespace EditorAudio.Core.Model;

/// <summary>A window onto a source file, placed on the timeline. All positions are in frames.</summary>
public sealed record Clip
{
    public required Guid Id { get; init; }
    public required Guid SourceId { get; init; }

    /// <summary>Source frame the clip starts reading at.</summary>
    public required long SourceStart { get; init; }

    /// <summary>Source frame one past the clip's end.</summary>
    public required long SourceEnd { get; init; }

    /// <summary>Timeline frame the clip starts at on its track.</summary>
    public required long TimelineStart { get; init; }

    public float Gain { get; init; } = 1f;

    /// <summary>Area from the start: silence rising to full.</summary>
    public Fade FadeIn { get; init; }

    /// <summary>Area before the end: full falling to silence.</summary>
    public Fade FadeOut { get; init; }

    /// <summary>Breakpoints at clip-relative frame offsets, multiplied with the gain and the fades.</summary>
    public ImmutableArray<EnvelopePoint> Envelope { get; init; } = [];

    public ImmutableArray<EffectInstance> Effects { get; init; } = [];

    /// <summary>
    /// Assumes SourceEnd &gt;= SourceStart; nothing here enforces it.
    /// </summary>
    public long Length => SourceEnd - SourceStart;

    public long TimelineEnd => TimelineStart + Length;

    public Clip MoveTo(long timelineStart) => this with { TimelineStart = timelineStart };

    public Clip WithNewId() => this with { Id = Guid.NewGuid() };

    /// <summary>Intersection with <c>[start, end)</c>, or <c>null</c> if they don't overlap.
    /// Breakpoints are re-based to the intersection's start; a fade is kept only on a side
    /// the intersection leaves in place.</summary>
    public Clip? Slice(long start, long end)
    {
        // Touching edges (cutEnd == cutStart) count as no overlap, so an empty or outside range
        // yields null.
        long cutStart = Math.Max(start, TimelineStart);
        long cutEnd = Math.Min(end, TimelineEnd);
        if (cutEnd <= cutStart) return null;
        // A range covering the whole clip returns this same instance, keeping its Id; any real cut
        // gets a new Id.
        if (cutStart == TimelineStart && cutEnd == TimelineEnd) return this;

        long offsetStart = cutStart - TimelineStart;
        long offsetEnd = cutEnd - TimelineStart;

        // The envelope gets breakpoints at 0 and at the new length holding the gain interpolated
        // at the cut edges, so the slice sounds the same as that stretch of the original. For
        // example, points (0, 1) and (100, 0) sliced to offsets 50..100 become (0, 0.5) and (50,
        // 0).
        return this with
        {
            Id = Guid.NewGuid(),
            SourceStart = SourceStart + offsetStart,
            SourceEnd = SourceStart + offsetEnd,
            TimelineStart = cutStart,
            FadeIn = cutStart == TimelineStart ? FadeIn : Fade.None,
            FadeOut = cutEnd == TimelineEnd ? FadeOut : Fade.None,
            Envelope = Envelope.IsDefaultOrEmpty ? Envelope : [
                new EnvelopePoint(0, ClipGain.Envelope(Envelope, offsetStart)),
                .. Envelope
                .Where(p => p.Offset > offsetStart && p.Offset < offsetEnd)
                .Select(p => p with { Offset = p.Offset - offsetStart }),
                new EnvelopePoint(offsetEnd - offsetStart, ClipGain.Envelope(Envelope, offsetEnd))],
        };
    }

    public static Clip FromSource(AudioSourceInfo source, long timelineStart = 0) => new()
    {
        Id = Guid.NewGuid(),
        SourceId = source.Id,
        SourceStart = 0,
        SourceEnd = source.Length,
        TimelineStart = timelineStart,
    };
}
