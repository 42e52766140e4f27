namespace EditorAudio.AI.Separation;

/// <summary>
/// Porta do separador de fontes.
/// </summary>
public interface ISourceSeparator
{
    /// <summary>
    /// Separa o áudio em stems. <paramref name="channels"/>: um vetor por canal,
    /// na taxa <paramref name="sampleRate"/>.
    /// </summary>
    Task<SeparatedStems> SeparateAsync(float[][] channels, int sampleRate, CancellationToken cancellationToken);
}
