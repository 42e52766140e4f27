namespace EditorAudio.Core.Audio;

/// <summary>
/// Provides decoded audio for sources.
/// </summary>
public interface ISampleStore
{
    /// <summary>
    /// Fills <paramref name="destination" /> with interleaved audio for a source,
    /// starting at <paramref name="startFrame" />.
    /// </summary>
    /// <returns>Number of whole frames filled.</returns>
    int ReadFrames(Guid sourceId, long startFrame, Span<float> destination);
}
