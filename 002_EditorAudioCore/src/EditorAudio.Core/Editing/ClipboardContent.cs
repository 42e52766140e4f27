using System.Collections.Immutable;
using EditorAudio.Core.Model;

namespace EditorAudio.Core.Editing;

/// <summary>Per-track portion of a selection.</summary>
public sealed record ClipboardTrack(string Name, int Channels, ImmutableArray<Clip> Clips);

/// <summary>Clipboard payload. Sources are included alongside the copied tracks.</summary>
public sealed record ClipboardContent(
  long Length,
  ImmutableArray<ClipboardTrack> Tracks,
  ImmutableDictionary<Guid, AudioSourceInfo> Sources)
{
  /// <summary>
  /// Defaults to empty rather than a default ImmutableArray, which throws when enumerated, so
  /// payloads built without labels or words stay usable.
  /// </summary>
  public ImmutableArray<Label> Labels { get; init; } = ImmutableArray<Label>.Empty;
  public ImmutableArray<TranscriptWord> Transcript { get; init; } = ImmutableArray<TranscriptWord>.Empty;
}
