namespace EditorAudio.Dsp.Conversion;

/// <summary>De onde o <see cref="StreamingTimeStretch"/> puxa a entrada: sempre enche o bloco inteiro.</summary>
public interface IStretchSource
{
    void Read(Span<float> interleaved);
}
