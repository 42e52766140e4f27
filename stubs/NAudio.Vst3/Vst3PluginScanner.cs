// Stand-in for NAudio.Vst3's VST3 host, which no registry serves: hosting native plug-ins is a host
// program's work. It finds .vst3 entries on disk like the real scanner; see Vst3Module.cs for what loads.
namespace NAudio.Vst3;

/// <summary>A VST3 module found on disk: the <c>.vst3</c> file or bundle folder and its name.</summary>
public sealed record Vst3ModuleInfo(string Path, string Name);

/// <summary>Finds VST3 modules in the platform's usual folders or in a given one.</summary>
public static class Vst3PluginScanner
{
    public static IEnumerable<Vst3ModuleInfo> EnumerateInstalled()
    {
        string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        string[] folders = OperatingSystem.IsWindows()
            ? [Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles), "VST3"),
               Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Common", "VST3")]
            : OperatingSystem.IsMacOS()
                ? ["/Library/Audio/Plug-Ins/VST3", Path.Combine(home, "Library/Audio/Plug-Ins/VST3")]
                : [Path.Combine(home, ".vst3"), "/usr/lib/vst3", "/usr/local/lib/vst3"];
        return folders.Where(Directory.Exists).SelectMany(EnumerateIn).ToList();
    }

    /// <summary>The <c>.vst3</c> files and bundle folders under <paramref name="folder"/> (a bundle is not searched inside).</summary>
    public static IEnumerable<Vst3ModuleInfo> EnumerateIn(string folder)
    {
        var found = new List<Vst3ModuleInfo>();
        foreach (string entry in Directory.EnumerateFileSystemEntries(folder))
        {
            if (entry.EndsWith(".vst3", StringComparison.OrdinalIgnoreCase))
            {
                found.Add(new Vst3ModuleInfo(entry, Path.GetFileNameWithoutExtension(entry)));
            }
            else if (Directory.Exists(entry))
            {
                found.AddRange(EnumerateIn(entry));
            }
        }
        return found;
    }
}
