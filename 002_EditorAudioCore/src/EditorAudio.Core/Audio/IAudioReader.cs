namespace EditorAudio.Core.Audio;

/// <summary>
/// Streaming access to a source's audio.
/// </summary>
public interface IAudioReader
{
    int SampleRate { get; }

    /// <summary>
    /// Samples per frame in the interleaved buffer. Length and Position count frames, not samples.
    /// </summary>
    int Channels { get; }

    /// <summary>Total length in frames.</summary>
    long Length { get; }

    /// <summary>Next frame to be read.</summary>
    long Position { get; }

    /// <summary>
    /// Reads interleaved frames starting at the current position and advances by the
    /// number of frames actually read. Returns the number of samples written (whole frames times channels).
    /// </summary>
    int Read(Span<float> interleaved);
}
