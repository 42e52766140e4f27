using System.Runtime.InteropServices;
using EditorAudio.Core.Audio;
using EditorAudio.Dsp.Peaks;
using Microsoft.Win32.SafeHandles;

namespace EditorAudio.IO.Storage;

/// <summary>
/// Decoded sources as raw float32 interleaved files in one folder, or read in place from a
/// project file (<see cref="RegisterExternal"/>). The render thread reads while the editor
/// imports, so every access to the shared state goes through one lock.
/// </summary>
public sealed class FileSampleStore : ISampleStore, IDisposable
{
    private readonly string _directory;
    private readonly object _gate = new();
    private readonly Dictionary<Guid, Entry> _sources = [];

    public FileSampleStore(string directory)
    {
        ArgumentNullException.ThrowIfNull(directory);
        _directory = directory;
        Directory.CreateDirectory(directory);
    }

    /// <summary>A writer for a new source; it becomes readable on <see cref="SourceWriter.Complete"/>.</summary>
    public SourceWriter CreateWriter(Guid id, int channels)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(channels);
        return new SourceWriter(this, id, channels, Path.Combine(_directory, id.ToString("N") + ".f32"));
    }

    public bool Contains(Guid id)
    {
        lock (_gate) return _sources.ContainsKey(id);
    }

    public PeakPyramid? GetPeaks(Guid id)
    {
        lock (_gate) return _sources.GetValueOrDefault(id)?.Peaks;
    }

    /// <summary>The project file a source is read from in place; null for the store's own sources.</summary>
    public string? ExternalPath(Guid id)
    {
        lock (_gate) return _sources.GetValueOrDefault(id)?.External?.Path;
    }

    /// <summary>Reads the source from a project file in place from now on; the store takes <paramref name="frames"/>.</summary>
    public void RegisterExternal(Guid id, int channels, long frames, PeakPyramid peaks, AepFrameSource source)
    {
        ArgumentNullException.ThrowIfNull(source);
        Replace(id, new Entry(channels, frames, peaks, null, source));
    }

    /// <summary>Copies a source read in place into the store's own file, so the project file's rows can go.</summary>
    public void Materialize(Guid id)
    {
        Entry? entry;
        lock (_gate) entry = _sources.GetValueOrDefault(id);
        if (entry?.External is null)
        {
            return;
        }

        // Block by block, each read taking the lock on its own, so playback is never held up for the whole copy.
        using var writer = CreateWriter(id, entry.Channels);
        var buffer = new float[65_536 * entry.Channels];
        for (long start = 0; start < entry.Frames;)
        {
            int read = ReadFrames(id, start, buffer);
            if (read == 0)
            {
                throw new InvalidDataException("A fonte terminou antes do esperado.");
            }
            writer.Append(buffer.AsSpan(0, read * entry.Channels));
            start += read;
        }
        writer.Complete();
    }

    public int ReadFrames(Guid sourceId, long startFrame, Span<float> destination)
    {
        lock (_gate)
        {
            if (!_sources.TryGetValue(sourceId, out Entry? entry) || startFrame < 0)
            {
                return 0;
            }

            int frames = (int)Math.Min(destination.Length / entry.Channels, entry.Frames - startFrame);
            if (frames <= 0)
            {
                return 0;
            }

            Span<float> target = destination[..(frames * entry.Channels)];
            if (entry.External is not null)
            {
                return entry.External.Read(startFrame, target);
            }

            Span<byte> bytes = MemoryMarshal.AsBytes(target);
            long offset = startFrame * entry.Channels * sizeof(float);
            int filled = 0, read;
            while (filled < bytes.Length && (read = RandomAccess.Read(entry.File!, bytes[filled..], offset + filled)) > 0)
            {
                filled += read;
            }
            return filled / (entry.Channels * sizeof(float));
        }
    }

    /// <summary>Called by a completed <see cref="SourceWriter"/>: the file becomes the source.</summary>
    internal void Add(Guid id, int channels, long frames, PeakPyramid peaks, string path)
    {
        // The file is the store's scratch copy: it goes away with its handle.
        SafeFileHandle file = File.OpenHandle(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete,
            FileOptions.DeleteOnClose);
        Replace(id, new Entry(channels, frames, peaks, file, null));
    }

    private void Replace(Guid id, Entry entry)
    {
        lock (_gate)
        {
            _sources.GetValueOrDefault(id)?.Dispose();
            _sources[id] = entry;
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            foreach (Entry entry in _sources.Values)
            {
                entry.Dispose();
            }
            _sources.Clear();
        }
    }

    private sealed record Entry(int Channels, long Frames, PeakPyramid Peaks, SafeFileHandle? File, AepFrameSource? External)
        : IDisposable
    {
        public void Dispose()
        {
            File?.Dispose();
            External?.Dispose();
        }
    }
}
