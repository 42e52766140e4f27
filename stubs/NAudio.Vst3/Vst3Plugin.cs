// Stand-in for NAudio.Vst3's VST3 host, which no registry serves: the plug-in instance is a plain
// stereo gain (0..2, 0.5 normalised = unity) with a bypass; its state is the parameter values.
using System.Buffers.Binary;
using System.Collections;

namespace NAudio.Vst3;

/// <summary>One parameter of a plug-in instance, normalised 0..1.</summary>
public sealed class Vst3Parameter
{
    public required uint Id { get; init; }
    public required string Title { get; init; }
    public string? Units { get; init; }
    public double DefaultNormalizedValue { get; init; }
    public double NormalizedValue { get; set; }
    public bool CanAutomate { get; init; }
    public bool IsReadOnly { get; init; }
    public bool IsHidden { get; init; }
    public bool IsProgramChange { get; init; }
    public bool IsBypass { get; init; }
}

/// <summary>The parameters of an instance, found by id.</summary>
public sealed class Vst3ParameterList(IReadOnlyList<Vst3Parameter> parameters) : IEnumerable<Vst3Parameter>
{
    public bool TryGetById(uint id, out Vst3Parameter parameter)
    {
        parameter = parameters.FirstOrDefault(p => p.Id == id)!;
        return parameter is not null;
    }

    public IEnumerator<Vst3Parameter> GetEnumerator() => parameters.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

/// <summary>A live plug-in instance processing interleaved stereo.</summary>
public sealed class Vst3Plugin : IDisposable
{
    private readonly Vst3Parameter _gain = new() { Id = 0, Title = "Ganho", Units = "x2", DefaultNormalizedValue = 0.5, NormalizedValue = 0.5, CanAutomate = true };
    private readonly Vst3Parameter _bypass = new() { Id = 1, Title = "Bypass", CanAutomate = true, IsBypass = true };
    private bool _disposed;

    internal Vst3Plugin(string name)
    {
        Name = name;
        Parameters = new Vst3ParameterList([_gain, _bypass]);
    }

    public string Name { get; }
    public int InputChannelCount => 2;
    public int OutputChannelCount => 2;
    public long LatencySamples => 0;
    public Vst3ParameterList Parameters { get; }

    public void Process(ReadOnlySpan<float> input, Span<float> output, int frames)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        float gain = _bypass.NormalizedValue >= 0.5 ? 1f : (float)(2 * _gain.NormalizedValue);
        for (int i = 0; i < frames * OutputChannelCount; i++)
        {
            output[i] = input[i] * gain;
        }
    }

    /// <summary>The parameter values as (id, value) pairs: 4 + 8 bytes each.</summary>
    public byte[] SaveState()
    {
        var state = new byte[Parameters.Count() * 12];
        int offset = 0;
        foreach (var parameter in Parameters)
        {
            BinaryPrimitives.WriteUInt32LittleEndian(state.AsSpan(offset), parameter.Id);
            BinaryPrimitives.WriteDoubleLittleEndian(state.AsSpan(offset + 4), parameter.NormalizedValue);
            offset += 12;
        }
        return state;
    }

    public void LoadState(byte[] state)
    {
        ArgumentNullException.ThrowIfNull(state);
        for (int offset = 0; offset + 12 <= state.Length; offset += 12)
        {
            if (Parameters.TryGetById(BinaryPrimitives.ReadUInt32LittleEndian(state.AsSpan(offset)), out var parameter))
            {
                parameter.NormalizedValue = BinaryPrimitives.ReadDoubleLittleEndian(state.AsSpan(offset + 4));
            }
        }
    }

    /// <summary>The editor view a host would embed; here only its title.</summary>
    public object CreateView() => $"Editor de {Name}";

    public void Dispose() => _disposed = true;
}
