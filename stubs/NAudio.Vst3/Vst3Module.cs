// Stand-in for NAudio.Vst3's VST3 host, which no registry serves: no native code is loaded. Every
// module that exists on disk "loads" as the same plain stereo effect (Vst3Plugin.cs): an output gain
// set by one automatable parameter, plus a bypass parameter.
namespace NAudio.Vst3;

/// <summary>One class a module exports.</summary>
public sealed record Vst3ClassInfo(string Name, bool IsAudioModule, bool IsEffect);

/// <summary>A loaded VST3 module.</summary>
public sealed class Vst3Module : IDisposable
{
    private readonly string _name;
    private bool _disposed;

    private Vst3Module(string name) => _name = name;

    /// <summary>Loads the module at <paramref name="path"/>; a missing path fails.</summary>
    public static Vst3Module Load(string path)
    {
        if (!File.Exists(path) && !Directory.Exists(path))
        {
            throw new FileNotFoundException("Módulo VST3 não encontrado.", path);
        }
        return new Vst3Module(Path.GetFileNameWithoutExtension(path));
    }

    public IReadOnlyList<Vst3ClassInfo> GetClasses() => [new Vst3ClassInfo(_name, IsAudioModule: true, IsEffect: true)];

    public Vst3Plugin CreatePlugin(Vst3ClassInfo classInfo, int sampleRate, int maxBlock)
    {
        ArgumentNullException.ThrowIfNull(classInfo);
        ObjectDisposedException.ThrowIf(_disposed, this);
        return new Vst3Plugin(classInfo.Name);
    }

    public void Dispose() => _disposed = true;
}
