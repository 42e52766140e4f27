using System.Runtime.InteropServices;
using EditorAudio.Dsp.Peaks;

namespace EditorAudio.IO.Storage;

/// <summary>
/// Appends a new source's decoded audio to the store's file, building its peaks on the way.
/// Disposed without <see cref="Complete"/>, the partial source is dropped.
/// </summary>
public sealed class SourceWriter : IDisposable
{
    private readonly FileSampleStore _store;
    private readonly Guid _id;
    private readonly int _channels;
    private readonly string _path;
    private readonly FileStream _file;
    private readonly PeakPyramidBuilder _peaks;
    private bool _completed;

    internal SourceWriter(FileSampleStore store, Guid id, int channels, string path)
    {
        _store = store;
        _id = id;
        _channels = channels;
        _path = path;
        _peaks = new PeakPyramidBuilder(channels);
        _file = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read | FileShare.Delete);
    }

    /// <summary>Frames appended so far.</summary>
    public long Frames { get; private set; }

    public void Append(ReadOnlySpan<float> interleaved)
    {
        ObjectDisposedException.ThrowIf(_completed, this);
        _peaks.Append(interleaved);
        _file.Write(MemoryMarshal.AsBytes(interleaved));
        Frames += interleaved.Length / _channels;
    }

    /// <summary>Makes the source readable from the store.</summary>
    public void Complete()
    {
        ObjectDisposedException.ThrowIf(_completed, this);
        _file.Dispose();
        _completed = true;
        _store.Add(_id, _channels, Frames, _peaks.Build(), _path);
    }

    public void Dispose()
    {
        if (_completed)
        {
            return;
        }
        _completed = true;
        _file.Dispose();
        File.Delete(_path);
    }
}
