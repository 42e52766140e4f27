namespace EditorAudio.AI.Transcription;

/// <summary>Tamanho de um modelo Whisper (troca precisão por velocidade/peso).</summary>
public enum WhisperModelSize { Tiny, Base, Small }

/// <summary>
/// Gerencia os modelos de transcrição: onde estão, se já foram baixados e
/// como baixá-los.
/// </summary>
public interface IWhisperModelStore
{
    /// <summary>Pasta dos modelos.</summary>
    string Directory { get; }

    /// <summary>
    /// Availability is asked per size, so check the size actually in use rather than any size.
    /// </summary>
    bool IsAvailable(WhisperModelSize size);

    /// <summary>Onde o modelo de <paramref name="size"/> está (ou será) guardado.</summary>
    string PathOf(WhisperModelSize size);

    Task DownloadAsync(WhisperModelSize size, IProgress<double>? progress, CancellationToken cancellationToken);
}
