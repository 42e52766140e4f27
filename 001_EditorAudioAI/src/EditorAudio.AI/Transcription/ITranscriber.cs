namespace EditorAudio.AI.Transcription;

/// <summary>
/// Porta mínima do transcritor — todo o consumidor depende DESTA interface,
/// nunca de uma implementação concreta.
/// </summary>
public interface ITranscriber
{
    /// <summary>
    /// Transcreve o áudio mono 16 kHz FLOAT;
    /// <paramref name="progress"/> em 0..1 (quando a config suporta).
    /// </summary>
    Task<IReadOnlyList<RecognizedWord>> TranscribeAsync(
        float[] mono16k, TranscriptionOptions options,
        IProgress<double>? progress, CancellationToken cancellationToken);
}
