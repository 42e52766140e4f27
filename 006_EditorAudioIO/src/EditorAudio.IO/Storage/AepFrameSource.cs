/*
 * Reads one source's interleaved float frames out of the blocks table of a SQLite project file
 * opened read-only. Open creates the connection, and the constructor indexes the source's blocks
 * with each one's starting frame. Read binary-searches that index and loads block data through
 * Load, which keeps only the last block in memory, then copies whole frames out.
 */
using System.Runtime.InteropServices;
using Microsoft.Data.Sqlite;

namespace EditorAudio.IO.Storage;

/// <summary>
/// One source's frames read in place from the <c>blocks</c> rows of a <c>.aep</c> project file.
/// Not thread-safe: the <see cref="FileSampleStore"/> serialises its reads.
/// </summary>
public sealed class AepFrameSource : IDisposable
{
    private readonly SqliteConnection _connection;
    private readonly Guid _sourceId;
    private readonly int _channels;
    /// <summary>
    /// These are prefix sums of block frame counts: blocks of 4096, 4096 and 1000 frames give 0,
    /// 4096, 8192 and Frames = 9192.
    /// </summary>
    private readonly long[] _blockStarts; // first frame of each block, in block order
    /// <summary>
    /// The stored block_index values, parallel to _blockStarts, used to query a block by its
    /// position.
    /// </summary>
    private readonly long[] _blockIndexes;
    private int _cachedBlock = -1;
    private float[] _cached = [];

    private AepFrameSource(string path, SqliteConnection connection, Guid sourceId, int channels)
    {
        Path = path;
        _connection = connection;
        _sourceId = sourceId;
        _channels = channels;

        var starts = new List<long>();
        var indexes = new List<long>();
        using var command = Command("SELECT block_index, length(data) FROM blocks WHERE source_id = $id ORDER BY block_index");
        using var reader = command.ExecuteReader();
        long frames = 0;
        while (reader.Read())
        {
            indexes.Add(reader.GetInt64(0));
            starts.Add(frames);
            // Integer division drops trailing bytes that do not make a whole frame.
            frames += reader.GetInt64(1) / (sizeof(float) * channels);
        }
        _blockStarts = [.. starts];
        _blockIndexes = [.. indexes];
        Frames = frames;
    }

    public string Path { get; }

    /// <summary>The sum of the source's blocks.</summary>
    public long Frames { get; }

    public static AepFrameSource Open(string path, Guid sourceId, int channels)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(channels);
        var connection = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Mode = SqliteOpenMode.ReadOnly,
            Pooling = false,
        }.ToString());
        // If opening or indexing throws, the connection is disposed before rethrowing; on success
        // the instance owns it until Dispose.
        try
        {
            connection.Open();
            return new AepFrameSource(path, connection, sourceId, channels);
        }
        catch
        {
            connection.Dispose();
            throw;
        }
    }

    /// <summary>Fills whole frames from <paramref name="startFrame"/>; returns how many.</summary>
    internal int Read(long startFrame, Span<float> destination)
    {
        int done = 0, wanted = destination.Length / _channels;
        while (done < wanted && startFrame + done < Frames)
        {
            long frame = startFrame + done;
            int block = Array.BinarySearch(_blockStarts, frame);
            // A miss returns the complement of the insertion point, and one less than that is the
            // block containing the frame. For frame 5000 with starts 0, 4096 and 8192, the result
            // ~2 becomes block 1 at offset 904.
            block = block >= 0 ? block : ~block - 1;
            float[] samples = Load(block);
            int offset = (int)(frame - _blockStarts[block]);
            int count = Math.Min(wanted - done, samples.Length / _channels - offset);
            // A block with no frames left past the offset ends the read early instead of looping.
            if (count <= 0)
            {
                break;
            }
            samples.AsSpan(offset * _channels, count * _channels).CopyTo(destination[(done * _channels)..]);
            done += count;
        }
        return done;
    }

    private float[] Load(int block)
    {
        if (block != _cachedBlock)
        {
            using var command = Command("SELECT data FROM blocks WHERE source_id = $id AND block_index = $index");
            command.Parameters.AddWithValue("$index", _blockIndexes[block]);
            // The blob's bytes are reinterpreted as floats in the machine's byte order and copied
            // into a new array, which stays cached until another block is loaded.
            _cached = MemoryMarshal.Cast<byte, float>((byte[])command.ExecuteScalar()!).ToArray();
            _cachedBlock = block;
        }
        return _cached;
    }

    private SqliteCommand Command(string sql)
    {
        var command = _connection.CreateCommand();
        command.CommandText = sql;
        command.Parameters.AddWithValue("$id", _sourceId.ToString());
        return command;
    }

    public void Dispose() => _connection.Dispose();
}
