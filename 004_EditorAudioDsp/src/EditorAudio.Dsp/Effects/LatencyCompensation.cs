namespace EditorAudio.Dsp.Effects;

/// <summary>
/// Faz o tempo casar com a entrada mesmo quando o efeito tem atraso embutido. Sem isso, um
/// reverb de 40 ms começaria 40 ms depois do trecho e o resultado ficaria desalinhado.
/// </summary>
public sealed class LatencyCompensation
{
    private readonly IAudioEffect _effect;
    private readonly int _channels;
    private readonly int _latency;
    private long _toSkip;

    public LatencyCompensation(IAudioEffect effect, int channels)
    {
        ArgumentNullException.ThrowIfNull(effect);
        _effect = effect;
        _channels = channels;
        // An effect that does not implement IHasLatency is treated as having no delay, so nothing
        // is skipped.
        _latency = (effect as IHasLatency)?.LatencyFrames ?? 0;
        _toSkip = _latency;                         // pula exatamente a latência, nem mais nem menos
    }

    /// <summary>Processa um trecho e já descarta o que corresponde ao atraso do efeito.</summary>
    public void Process(Span<float> chunk, SampleWriter write)
    {
        ArgumentNullException.ThrowIfNull(write);
        // The effect processes the chunk in place before the skip, so its internal state still
        // receives the discarded frames.
        _effect.Process(chunk);
        // With a latency of 100 frames, a 64-frame chunk writes nothing and 36 frames remain to
        // skip. The next 64-frame chunk skips 36 and writes 28.
        int skip = (int)Math.Min(_toSkip, chunk.Length / _channels);    // pode vir inteiro no começo
        _toSkip -= skip;
        if (chunk.Length > skip * _channels) write(chunk[(skip * _channels)..]);
    }

    /// <summary>Drena a cauda do efeito para o tempo de entrada continuar alinhado.</summary>
    public void Flush(SampleWriter write)
    {
        // The silence fed here pushes out exactly the frames that were skipped at the start, so
        // the output frame count matches the input.
        if (_latency > 0) Process(new float[_latency * _channels], write);
    }
}
