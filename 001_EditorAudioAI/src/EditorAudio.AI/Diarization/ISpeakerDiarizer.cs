using EditorAudio.AI.Separation;

namespace EditorAudio.AI.Diarization;

/// <summary>
/// Análise de "quem fala quando": segmentação + identificação de falantes.
/// </summary>
public interface ISpeakerDiarizer
{
    /// <summary>Modelos de IA necessários (segmentação + embedding de falante).</summary>
    IReadOnlyList<IOnnxModelStore> Models { get; }

    /// <summary>
    /// Detecta os segmentos de fala e os agrupa por falante a partir de áudio
    /// mono 16 kHz FLOAT. <paramref name="speakers"/> = 0/negativo: detecta a
    /// quantidade automaticamente (função do modelo, pode errar).
    /// <paramref name="threshold"/> controla o agrupamento na detecção automática.
    /// </summary>
    Task<IReadOnlyList<SpeakerSegment>> DiarizeAsync(
        float[] mono16k, int speakers, float threshold, CancellationToken cancellationToken);
}
