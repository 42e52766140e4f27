using System.Linq;
using EditorAudio.Core.Audio;

namespace EditorAudio.Dsp.Effects;

/// <summary>Parâmetro numérico de um efeito (usado para gerar a interface).</summary>
public sealed record EffectParameter(
    string Key,
    string Name,
    float Min,
    float Max,
    float Default,
    string Unit = "",
    bool Logarithmic = false,
    bool Hidden = false,
    IReadOnlyList<string>? Choices = null)
{
    /// <summary>Parâmetro numérico cujos valores nomeiam as escolhas (0..n-1).</summary>
    public static EffectParameter Choice(string key, string name, params string[] choices)
        => new(key, name, 0, choices.Length - 1, 0, Choices: choices);
}

/// <summary>Implementação base apenas com a lógica comum de parâmetros.</summary>
public abstract class EffectDefinition : IEffectDefinition
{
    public abstract string Type { get; }
    public abstract string Name { get; }
    public abstract string Description { get; }
    /// <summary>
    /// Keys must be unique within the list, because Defaults builds a dictionary from them and
    /// throws on a repeated key.
    /// </summary>
    public abstract IReadOnlyList<EffectParameter> Parameters { get; }

    /// <summary>
    /// The map may lack keys or hold out-of-range values; implementations read it through Get so
    /// that defaults and limits apply.
    /// </summary>
    public abstract IAudioEffect Create(
        int sampleRate, int channels, IReadOnlyDictionary<string, float> parameters);

    /// <summary>Marca efeitos que precisam do áudio inteiro (ex.: inverter no tempo).</summary>
    public virtual bool RequiresWholeInput => false;

    /// <summary>Marca efeitos que medem a entrada antes de processar (normalização e loudness).</summary>
    public virtual bool NeedsAnalysis => false;

    /// <summary>Valores padrão de todos os parâmetros.</summary>
    public Dictionary<string, float> Defaults() =>
        Parameters.ToDictionary(p => p.Key, p => p.Default);

    /// <summary>
    /// Mede a entrada e devolve os parâmetros do efeito <b>já resolvidos</b>.
    /// Em efeitos em lote (normalizar, loudness) a medição calcula o ganho, e é esse que
    /// efetivamente passa para a <see cref="IAudioEffect"/> criada.
    /// </summary>
    public virtual IReadOnlyDictionary<string, float> Analyze(
        IAudioReader input, IReadOnlyDictionary<string, float> parameters) => parameters;

    /// <summary>Lê um parâmetro de um mapa, com o padrão e os limites como reserva.</summary>
    public float Get(IReadOnlyDictionary<string, float> parameters, string key)
    {
        ArgumentNullException.ThrowIfNull(parameters);
        // A key that is not declared in Parameters makes First throw InvalidOperationException.
        EffectParameter definition = Parameters.First(p => p.Key == key);
        // A supplied value is clamped to the declared range, so a gain_db of 50 for amplify
        // becomes 36. A missing key yields the default unchanged.
        return parameters.TryGetValue(key, out float value)
            ? Math.Clamp(value, definition.Min, definition.Max)
            : definition.Default;
    }
}
