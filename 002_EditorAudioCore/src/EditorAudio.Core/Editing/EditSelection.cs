using System.Collections.Immutable;

namespace EditorAudio.Core.Editing;

/// <summary>A region of the timeline selected in one or more tracks.</summary>
public sealed record EditSelection(long Start, long End, ImmutableHashSet<Guid> TrackIds)
{
    /// <summary>An empty selection at time zero.</summary>
    public static EditSelection Empty { get; } = new(0, 0, ImmutableHashSet<Guid>.Empty);

    /// <summary>Length of the selection in samples.</summary>
    public long Length => End - Start;

    /// <summary>Whether the selection covers no time at all.</summary>
    public bool IsEmpty => End <= Start;

    /// <summary>Whether the selection applies to any track.</summary>
    public bool HasTracks => !TrackIds.IsEmpty;

    /// <summary>Whether a track is part of the selection.</summary>
    public bool Includes(Guid trackId) => TrackIds.Contains(trackId);

    /// <summary>The same selection collapsed to its start, used after a delete.</summary>
    public EditSelection Collapse() => this with { End = Start };

    /// <summary>Builds a selection from two timeline times in either order.</summary>
    public static EditSelection Create(long a, long b, IEnumerable<Guid> trackIds)
    {
        // Orders the two times, so the result is never reversed. Duplicate ids collapse in the
        // set. IsEmpty still treats End <= Start as empty for selections built directly.
        return new EditSelection(Math.Min(a, b), Math.Max(a, b), ImmutableHashSet.Create(trackIds.ToArray()));
    }
}
