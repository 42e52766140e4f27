namespace EditorAudio.Engine.Output;

/// <summary>
/// Implementado por quem produz áudio. O backend de saída chama <see cref="Render"/> a cada
/// buffer, preenchendo um span estéreo interleaved <c>[L0, R0, L1, R1, ...]</c>.
/// </summary>
public interface IAudioRenderer
{
    /// <summary>
    /// The span length is twice the frame count, with one left value and one right value per frame.
    /// </summary>
    void Render(Span<float> interleaved);
}
