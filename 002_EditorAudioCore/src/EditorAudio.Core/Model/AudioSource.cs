namespace EditorAudio.Core.Model;

/// <summary>Metadata for one decoded source file.</summary>
public sealed record AudioSourceInfo(
    Guid Id,
    string Name,
    int SampleRate,
    int Channels,
    long Length,
    string? OriginalPath = null);
