using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using EditorAudio.Core.Audio;
using EditorAudio.Dsp.Effects;
using NAudio.Vst3;

namespace EditorAudio.Devices.NAudio;

/// <summary>
/// Um plug-in VST 3: serve para hospedar os seus efeitos nativos.
/// </summary>
public sealed class Vst3EffectDefinition
    : IEffectDefinition, IEffectEditorProvider
{
    /// <param name="path">Caminho do <c>.vst3</c> (a pasta do bundle, ou o binário).</param>
    /// <param name="name">Nome do plug-in.</param>
    public Vst3EffectDefinition(string path, string name)
    {
        Path = path;
        // The identity is the full path. The same plug-in installed at two paths becomes two
        // effects.
        Type = Vst3Effects.TypePrefix + path;
        Name = $"VST3: {name}";
        // The module loads on first use and only once across threads. If Load throws, Lazy keeps
        // that exception and rethrows it on every later access.
        _loaded = new Lazy<Loaded>(Load, isThreadSafe: true);
    }

    /// <summary>O tipo é <c>vst3:</c> seguido do caminho do plug-in.</summary>
    public string Type { get; }
    public string Name { get; }
    public string Path { get; }
    public string Description => $"Plug-in VST 3 ({Path}). Os controles são os parâmetros do plug-in, de 0 a 1.";

    /// <summary>
    /// Só os parâmetros automatizáveis, editáveis e visíveis (nada de programas nem bypass),
    /// lidos de uma instância descartável.
    /// </summary>
    public IReadOnlyList<EffectParameter> Parameters => _loaded.Value.Parameters;
    public bool RequiresWholeInput => false;
    public bool NeedsAnalysis => false;
    public IReadOnlyDictionary<string, float> Analyze(IAudioReader input, IReadOnlyDictionary<string, float> parameters) => parameters;

    private readonly Lazy<Loaded> _loaded;

    public IAudioEffect Create(int sampleRate, int channels, IReadOnlyDictionary<string, float> parameters)
    {
        var (module, info, _) = _loaded.Value;
        // Each effect gets its own plug-in instance at the session rate. The module is shared and
        // stays loaded for the whole life of the definition.
        var plugin = module.CreatePlugin(info, sampleRate, MaxBlock);
        var effect = new Vst3AudioEffect(plugin, channels);
        effect.SetParameters(parameters);
        return effect;
    }

    public IEffectEditorSession OpenEditorSession(int sampleRate, int channels, IReadOnlyDictionary<string, float> parameters, string? state)
    {
        var (module, info, listed) = _loaded.Value;
        var plugin = module.CreatePlugin(info, sampleRate, MaxBlock);
        try
        {
            // A saved state takes precedence and the parameters are ignored, since the state
            // already holds them.
            if (state is not null)
            {
                plugin.LoadState(Convert.FromBase64String(state));
            }
            else
            {
                Vst3AudioEffect.ApplyParameters(plugin, parameters, null);
            }

            // From here on the session owns the plug-in. On any failure before this point it is
            // disposed below.
            return new EditorSession(plugin, listed);
        }
        catch
        {
            plugin.Dispose();
            throw;
        }
    }

    private Loaded Load()
    {
        var module = Vst3Module.Load(Path);
        try
        {
            // A primeira classe que é um efeito de áudio.
            var info = module.GetClasses().FirstOrDefault(c => c.IsAudioModule && c.IsEffect)
                ?? throw new InvalidOperationException(
                    $"\"{Name}\" não tem um efeito de áudio (é um instrumento?).");

            // Instância a 48 kHz só para ler a lista; as de verdade usam a taxa da sessão.
            using var probe = module.CreatePlugin(info, 48000, MaxBlock);
            // The keys "p{id}" are the format that ApplyParameters and Capture parse back. The cap
            // of 32 is applied after filtering, in the plug-in's order.
            var listed = ImmutableCollectionsMarshal.AsImmutableArray(probe.Parameters
                .Where(p => p.CanAutomate && !p.IsReadOnly && !p.IsHidden && !p.IsProgramChange && !p.IsBypass)
                .Take(MaxParameters)
                .Select(p => new EffectParameter(
                    $"p{p.Id.ToString(CultureInfo.InvariantCulture)}",
                    string.IsNullOrWhiteSpace(p.Title) ? $"Parâmetro {p.Id}" : p.Title,
                    0f,
                    1f,
                    (float)p.DefaultNormalizedValue,
                    p.Units ?? string.Empty)).ToArray());
            return new Loaded(module, info, listed);
        }
        catch
        {
            // The module is disposed only on failure. On success it stays loaded and is kept by
            // Loaded.
            module.Dispose();
            throw;
        }
    }

    private sealed record Loaded(Vst3Module Module, Vst3ClassInfo Class, IReadOnlyList<EffectParameter> Parameters);

    /// <summary>Máximo de parâmetros do plug-in expostos como controles.</summary>
    public const int MaxParameters = 32;
    internal const int MaxBlock = 4096;

    private sealed class EditorSession(Vst3Plugin plugin, IReadOnlyList<EffectParameter> listed) : IEffectEditorSession
    {
        public object CreateView() => plugin.CreateView();

        /// <summary>Os valores atuais dos parâmetros listados e o estado do plug-in.</summary>
        public (IReadOnlyDictionary<string, float> Parameters, string State) Capture()
        {
            var parameters = new Dictionary<string, float>();
            foreach (var p in listed)
            {
                // Skipping the first character removes the "p" written by Load.
                if (uint.TryParse(p.Key.AsSpan(1), NumberStyles.None, CultureInfo.InvariantCulture, out var id)
                    && plugin.Parameters.TryGetById(id, out var parameter))
                {
                    // Listed parameters that the plug-in no longer finds are left out of the
                    // result.
                    parameters[p.Key] = (float)parameter.NormalizedValue;
                }
            }

            return (parameters, Convert.ToBase64String(plugin.SaveState()));
        }

        public void Dispose() => plugin.Dispose();
    }
}
