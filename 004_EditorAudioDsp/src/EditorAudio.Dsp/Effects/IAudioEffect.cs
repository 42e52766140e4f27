namespace EditorAudio.Dsp.Effects;

/// <summary>Uma instância viva de efeito: processa blocos intercalados no lugar, mantendo o estado entre eles.</summary>
public interface IAudioEffect
{
    /// <summary>Troca os parâmetros sem perder o estado do processador.</summary>
    void SetParameters(IReadOnlyDictionary<string, float> parameters);

    /// <summary>Processa <paramref name="interleaved"/> no lugar.</summary>
    void Process(Span<float> interleaved);

    /// <summary>Descarta o estado do processador (linhas de atraso, envelopes, filtros).</summary>
    void Reset();
}

/// <summary>Efeito cuja saída vem atrasada em relação à entrada.</summary>
public interface IHasLatency
{
    /// <summary>Atraso em quadros entre a entrada e a saída.</summary>
    int LatencyFrames { get; }
}

/// <summary>Efeito que guarda um estado opaco além dos parâmetros (ex.: um plug-in).</summary>
public interface IStatefulEffect
{
    void SetState(string? state);
}

/// <summary>Recebe as amostras já compensadas de <see cref="LatencyCompensation"/>.</summary>
public delegate void SampleWriter(ReadOnlySpan<float> samples);
