namespace EditorAudio.Core.Audio;

/// <summary>Receives captured interleaved audio.</summary>
public interface IAudioCaptureSink
{
    /// <summary>
    /// Each frame contributes one sample per channel, so the span holds frames times channels
    /// samples.
    /// </summary>
    void OnCaptured(ReadOnlySpan<float> interleaved);
}
