using System.Collections.Immutable;

namespace EditorAudio.Core.Model;

/// <summary>
/// Perfil de ruído capturado a partir de um trecho silencioso: potência
/// média por bin da FFT (tamanho <see cref="FftSize"/>), usada como
/// referência pela Redução de Ruído e pelo A/B. Imutável e compartilhável.
/// </summary>
public sealed record NoiseProfile(ImmutableArray<double> Power, int FftSize, double Seconds);
