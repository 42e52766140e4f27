/*
 * Keeps the catalog of effect definitions in two collections: a list that preserves registration
 * order for All, and an ordinal dictionary that looks definitions up by their Type string.
 * Register fills both, CreateDefault builds the standard set, and Find turns a Type back into its
 * definition.
 */
namespace EditorAudio.Dsp.Effects;

/// <summary>
/// Catálogo dos efeitos disponíveis. Novos efeitos são aceitos mediante registro por meio
/// do <see cref="Register"/>.
/// </summary>
public sealed class EffectRegistry
{
    private readonly List<IEffectDefinition> _definitions = new();
    private readonly Dictionary<string, IEffectDefinition> _byType = new(StringComparer.Ordinal);

    public IReadOnlyList<IEffectDefinition> All => _definitions;

    /// <summary>Registro com todos os efeitos padrão.</summary>
    public static EffectRegistry CreateDefault()
    {
        var registry = new EffectRegistry();
        registry.Register(new AmplifyEffect());
        registry.Register(new NormalizeEffect());
        registry.Register(new LoudnessEffect());
        registry.Register(new EqualizerEffect());
        // The two PassFilterEffect instances report different Type values, highpass and lowpass,
        // so both pass the duplicate check in Register.
        registry.Register(new PassFilterEffect(highPass: true));
        registry.Register(new PassFilterEffect(highPass: false));
        registry.Register(new CompressorEffect());
        registry.Register(new LimiterEffect());
        registry.Register(new EchoEffect());
        registry.Register(new ReverbEffect());
        registry.Register(new NoiseReductionEffect());
        registry.Register(new VocalEffect(isolate: true));
        registry.Register(new VocalEffect(isolate: false));
        registry.Register(new InvertEffect());
        registry.Register(new ReverseEffect());
        return registry;
    }

    public void Register(IEffectDefinition definition)
    {
        ArgumentNullException.ThrowIfNull(definition);
        // The dictionary insert runs first, so a duplicate Type throws before the list is touched
        // and All and Find stay in step.
        if (!_byType.TryAdd(definition.Type, definition))
            throw new ArgumentException($"Efeito \"{definition.Type}\" já registrado.", nameof(definition));
        _definitions.Add(definition);
    }

    /// <summary>
    /// Lookup is case-sensitive and returns null for an unknown type instead of throwing.
    /// </summary>
    public IEffectDefinition? Find(string type) => _byType.GetValueOrDefault(type);
}
