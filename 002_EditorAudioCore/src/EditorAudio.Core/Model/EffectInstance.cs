using System.Collections.Immutable;

namespace EditorAudio.Core.Model;

/// <summary>
/// Instância de um efeito aplicado a uma região da faixa.
/// <see cref="Type"/> identifica o efeito registrado no motor de efeitos
/// (ex.: "noisereduction", "reverb"). <see cref="Parameters"/> guarda os
/// valores atuais por nome de parâmetro. Se <see cref="State"/> for
/// preenchido, o efeito é tratado como destrutivo: a região passa a usar a
/// fonte de áudio gerada em vez de processar em tempo real.
/// </summary>
public sealed record EffectInstance(
    Guid Id,
    string Type,
    ImmutableDictionary<string, float> Parameters,
    bool Enabled = true)
{
    /// <summary>
    /// Init-only like the positional members, so setting or clearing it after construction needs a
    /// with copy.
    /// </summary>
    public string? State { get; init; }
}
