using EditorAudio.Core.Audio;
using EditorAudio.Core.Model;

namespace EditorAudio.Dsp.Effects;

/// <summary>Um efeito do catálogo: descreve os parâmetros e cria as instâncias.</summary>
public interface IEffectDefinition
{
    /// <summary>Identificador gravado em <see cref="EffectInstance.Type"/>.</summary>
    string Type { get; }
    string Name { get; }
    string Description { get; }
    IReadOnlyList<EffectParameter> Parameters { get; }

    /// <summary>Precisa do trecho inteiro de uma vez (não roda bloco a bloco na reprodução).</summary>
    bool RequiresWholeInput { get; }

    /// <summary>Mede a entrada com <see cref="Analyze"/> antes de processar.</summary>
    bool NeedsAnalysis { get; }

    /// <summary>Mede a entrada e devolve os parâmetros já resolvidos.</summary>
    IReadOnlyDictionary<string, float> Analyze(IAudioReader input, IReadOnlyDictionary<string, float> parameters);

    IAudioEffect Create(int sampleRate, int channels, IReadOnlyDictionary<string, float> parameters);
}

/// <summary>Efeito que depende de um perfil de ruído capturado antes de aplicar.</summary>
public interface INoiseProfileEffect
{
    NoiseProfile? Profile { get; set; }
    bool HasProfile { get; }
    string ProfileDescription { get; }
    void CaptureProfile(IAudioReader noise);
}
