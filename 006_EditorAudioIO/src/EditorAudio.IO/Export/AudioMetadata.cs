namespace EditorAudio.IO.Export;

/// <summary>The tags an export carries, taken from the project's metadata and chapters.</summary>
public sealed record AudioMetadata {
    public string Title { get; init; } = string.Empty;
    public string Artist { get; init; } = string.Empty;
    public string Album { get; init; } = string.Empty;
    public string Year { get; init; } = string.Empty;
    public string Comment { get; init; } = string.Empty;

    /// <summary>Cover image bytes, or null for no cover.</summary>
    public byte[]? Cover { get; init; }

    /// <summary>The cover's MIME type (e.g. "image/png").</summary>
    public string? CoverMimeType { get; init; }

    public IReadOnlyList<Chapter> Chapters { get; init; } = [];
}
