using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using EditorAudio.Core.Audio;
using EditorAudio.Dsp.Effects;
using NAudio.Vst3;

namespace EditorAudio.Devices.NAudio;

/// <summary>Varre instalações de VST 3 na máquina e as registra como efeitos.</summary>
public static class Vst3Effects
{
    /// <summary>
    /// Prefixo do <c>Type</c> de um efeito VST 3.
    /// </summary>
    public const string TypePrefix = "vst3:";

    /// <summary>
    /// <paramref name="extraFolders"/> são pastas de plug-ins configuradas pelo usuário,
    /// além das do sistema.
    /// </summary>
    public static int RegisterInstalled(EffectRegistry registry, IEnumerable<string>? extraFolders = null)
    {
        ArgumentNullException.ThrowIfNull(registry);

        var modules = new List<Vst3ModuleInfo>();
        try // a varredura batida no disco não pode derrubar o app: sem pasta ou sem
            // acesso, fica só a lista que já leu.
        {
            modules.AddRange(Vst3PluginScanner.EnumerateInstalled());
            foreach (var folder in extraFolders ?? [])
            {
                if (Directory.Exists(folder))
                {
                    modules.AddRange(Vst3PluginScanner.EnumerateIn(folder));
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }

        var count = 0;
        // The same path in different case is counted once, and the first entry's name is used.
        foreach (var module in modules.DistinctBy(m => m.Path, StringComparer.OrdinalIgnoreCase))
        {
            var definition = new Vst3EffectDefinition(module.Path, module.Name);
            // Types that are already registered are skipped. Repeated calls add only new plug-ins,
            // and the count includes only those.
            if (registry.Find(definition.Type) is null)
            {
                registry.Register(definition);
                count++;
            }
        }

        return count;
    }
}
