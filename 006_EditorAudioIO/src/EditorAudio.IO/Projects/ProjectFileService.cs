/*
 * Stores a project as one SQLite database with meta, sources, blocks and peaks tables, and reads
 * it back into the shared FileSampleStore. Save first drops sources that no clip references,
 * deletes their rows, writes peaks and fixed-size float blocks only for sources the file does not
 * yet hold, then rewrites the JSON project structure and caller metadata, all inside one
 * transaction. Open checks the application id and format version, deserializes the project, then
 * either registers sources that have stored peaks as frame sources reading this file in place or
 * copies their blocks into the store. Caller metadata is stored with an "x:" prefix, and that
 * prefix is stripped again when it is read back.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using EditorAudio.Core.Model;
using EditorAudio.Dsp.Peaks;
using EditorAudio.IO.Storage;
using Microsoft.Data.Sqlite;

namespace EditorAudio.IO.Projects;

/// <summary>
/// The <c>.aep</c> project file: one SQLite database holding the structure, the media blocks and the
/// project metadata.
/// </summary>
public sealed class ProjectFileService(FileSampleStore store)
{
    public const string Extension = ".aep";

    /// <summary>
    /// Written to meta on every save. Open rejects any file whose version is higher, and a file
    /// with no version reads as 0 and is accepted.
    /// </summary>
    private const int FormatVersion = 1;
    /// <summary>
    /// Stamped into the database header when the schema is created; both EnsureSchema and Open
    /// reject a database carrying a different id.
    /// </summary>
    private const long ApplicationId = 0x41455031; // "AEP1"
    /// <summary>
    /// Frames per blob row. A stereo block holds 262,144 × 2 = 524,288 floats, which is 2,097,152
    /// bytes.
    /// </summary>
    private const int BlockFrames = 262_144;

    /// <summary>
    /// Enums are written as their names. SerializeProject and DeserializeProject share these
    /// options, so what one writes the other can read.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        Converters = { new JsonStringEnumConverter() },
        TypeInfoResolver = new DefaultJsonTypeInfoResolver
        {
            // Computed members of the model have no setters; they are left out of the document.
            Modifiers = { IgnoreComputedProperties },
        },
    };

    /// <summary>
    /// Runs the synchronous Save on the thread pool. The token can stop the task before it starts,
    /// and Save also checks it once per written block.
    /// </summary>
    public Task SaveAsync(
        Project project,
        string path,
        IReadOnlyDictionary<string, string>? metadata = null,
        IProgress<double>? progress = null,
        bool adoptAsProjectFile = false,
        CancellationToken cancellationToken = default)
        => Task.Run(() => Save(project, path, metadata, progress, adoptAsProjectFile, cancellationToken), cancellationToken);

    public Task<ProjectDocument> OpenAsync(
        string path,
        IProgress<double>? progress = null,
        bool readInPlace = true,
        CancellationToken cancellationToken = default)
        => Task.Run(() => Open(path, progress, readInPlace, cancellationToken), cancellationToken);

    public static string SerializeProject(Project project) => JsonSerializer.Serialize(project, JsonOptions);

    /// <summary>
    /// A JSON null literal deserializes to null, which is turned into InvalidDataException so
    /// callers never receive a null project.
    /// </summary>
    public static Project DeserializeProject(string json)
        => JsonSerializer.Deserialize<Project>(json, JsonOptions)
            ?? throw new InvalidDataException("Projeto vazio.");

    private void Save(
        Project project,
        string path,
        IReadOnlyDictionary<string, string>? metadata,
        IProgress<double>? progress,
        bool adopt,
        CancellationToken ct)
    {
        // A source that's no longer referenced - its last clip was sliced or undone away - is dropped
        // now. The database has no foreign keys, and every row is per source, so the cascade is one
        // statement each.
        var referenced = project.Tracks.SelectMany(t => t.Clips).Select(clip => clip.SourceId).ToHashSet();
        // The pruned copy, not the caller's instance, is what gets serialized and adopted. For
        // example, with sources A and B where only clips of A remain, B leaves the structure and
        // its rows are deleted below.
        project = project with
        {
            Sources = project.Sources.Where(kv => referenced.Contains(kv.Key)).ToImmutableDictionary(),
        };

        // ReadWriteCreate makes an empty file when none exists, and EnsureSchema then lays down
        // the tables.
        using (var connection = Connect(path, SqliteOpenMode.ReadWriteCreate))
        {
            EnsureSchema(connection);
            // These ids drive three cases: unreferenced ids are deleted, referenced ones only get
            // missing peaks, and sources absent from this set get their blocks written.
            var existing = ReadSourceIds(connection);

            // A dropped source that the store still reads from this file is taken into memory
            // before its rows are deleted.
            foreach (var id in existing.Where(id => !referenced.Contains(id))
                .Where(id => SamePath(store.ExternalPath(id), path)))
            {
                store.Materialize(id);
            }

            // Everything up to Commit is one unit. A throw here, including a cancellation raised
            // from the progress callback, disposes the transaction uncommitted, and the file keeps
            // its previous contents.
            using var transaction = connection.BeginTransaction();

            foreach (var id in existing.Where(id => !referenced.Contains(id)))
            {
                Execute(connection, "DELETE FROM blocks WHERE source_id = $id", ("$id", id.ToString()));
                Execute(connection, "DELETE FROM sources WHERE id = $id", ("$id", id.ToString()));
                Execute(connection, "DELETE FROM peaks WHERE source_id = $id", ("$id", id.ToString()));
            }

            // Peaks travel with their source, so reopening the file does not rebuild them. A source
            // already in the file without peaks gets them here.
            var withPeaks = ReadPeakIds(connection);
            // New sources get their peaks in WriteSource, so only sources already in the file are
            // checked here.
            foreach (var source in project.Sources.Values.Where(s => existing.Contains(s.Id) && !withPeaks.Contains(s.Id)))
            {
                WritePeaks(connection, source.Id);
            }

            // A source whose id is already in the file is not rewritten, so a repeated save writes
            // only newly added sources.
            var toWrite = project.Sources.Values.Where(s => !existing.Contains(s.Id)).ToList();
            // Max(1, …) avoids dividing by zero when nothing is new. Progress then stays at 0
            // until the final report of 1.
            var totalFrames = Math.Max(1, toWrite.Sum(s => s.Length));
            long doneFrames = 0;

            foreach (var source in toWrite)
            {
                WriteSource(connection, source, written =>
                {
                    ct.ThrowIfCancellationRequested();
                    doneFrames += written;
                    progress?.Report(doneFrames / (double)totalFrames);
                });
            }

            SetMeta(connection, "format_version", FormatVersion.ToString(CultureInfo.InvariantCulture));
            SetMeta(connection, "saved_at", DateTimeOffset.Now.ToString("O", CultureInfo.InvariantCulture));

            // The project structure is rewritten on every save.
            SetMeta(connection, "project", SerializeProject(project));

            foreach (var (key, value) in metadata ?? ImmutableDictionary<string, string>.Empty)
            {
                // 'x:' keeps caller metadata out of the format's own keys.
                SetMeta(connection, "x:" + key, value);
            }

            transaction.Commit();

            // The deletions above leave free pages; an autosaved session file would otherwise keep
            // every take it ever contained on disk forever.
            Execute(connection, "PRAGMA incremental_vacuum");
            // The connection is closed before the adopted sources open the file through
            // AepFrameSource.
            connection.Close();

            // Adopted only after the commit: a failed save must not repoint the store at a file that
            // is missing frames.
            if (adopt)
            {
                // Sources the store already reads from this path are skipped. A source with no
                // peaks in the store is not repointed and keeps its current backing.
                foreach (var source in project.Sources.Values.Where(s => !SamePath(store.ExternalPath(s.Id), path)))
                {
                    var peaks = store.GetPeaks(source.Id);

                    if (peaks is not null)
                    {
                        store.RegisterExternal(source.Id, source.Channels, source.Length, peaks, AepFrameSource.Open(path, source.Id, source.Channels));
                    }
                }
            }
        }

        progress?.Report(1);
    }

    /// <summary>
    /// Writes nothing when the store holds no peaks, so a source row can exist without a peaks row.
    /// Such a source is copied block by block on Open instead of being read in place. INSERT OR
    /// REPLACE overwrites any earlier peaks row.
    /// </summary>
    private void WritePeaks(SqliteConnection connection, Guid sourceId)
    {
        var peaks = store.GetPeaks(sourceId);

        if (peaks is not null)
        {
            Execute(
                connection,
                "INSERT OR REPLACE INTO peaks (source_id, data) VALUES ($id, $data)",
                ("$id", sourceId.ToString()),
                ("$data", peaks.Serialize()));
        }
    }

    /// <summary>
    /// Returns null when there is no row or the column is not a blob.
    /// </summary>
    private static PeakPyramid? ReadPeaks(SqliteConnection connection, Guid sourceId)
    {
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT data FROM peaks WHERE source_id = $id";
        command.Parameters.AddWithValue("$id", sourceId.ToString());

        return command.ExecuteScalar() is byte[] data ? PeakPyramid.Deserialize(data) : null;
    }

    private static HashSet<Guid> ReadPeakIds(SqliteConnection connection)
    {
        var ids = new HashSet<Guid>();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT source_id FROM peaks";

        using var reader = command.ExecuteReader();

        while (reader.Read())
        {
            ids.Add(Guid.Parse(reader.GetString(0)));
        }

        return ids;
    }

    /// <summary>
    /// Returns false when the store has no external path. Both paths are made absolute before
    /// comparing and case is ignored, so relative and absolute spellings of one file match.
    /// </summary>
    private static bool SamePath(string? a, string b)
        => a is not null && string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Writes the peaks row, then the source row, then the block rows. One prepared command is
    /// reused and only its index and data values are rebound for each block.
    /// </summary>
    private void WriteSource(SqliteConnection connection, AudioSourceInfo source, Action<long> onBlockWritten)
    {
        WritePeaks(connection, source.Id);
        Execute(
            connection,
            "INSERT INTO sources (id, channels, frames) VALUES ($id, $channels, $frames)",
            ("$id", source.Id.ToString()),
            ("$channels", source.Channels),
            ("$frames", source.Length));

        using var command = connection.CreateCommand();
        command.CommandText = "INSERT INTO blocks (source_id, block_index, data) VALUES ($id, $index, $data)";
        command.Parameters.AddWithValue("$id", source.Id.ToString());
        var index = command.Parameters.Add("$index", SqliteType.Integer);
        var data = command.Parameters.Add("$data", SqliteType.Blob);

        // The multiplication is done in long; the array is reused for every block of this source.
        var buffer = new float[(long)BlockFrames * source.Channels];
        int blockIndex = 0;

        for (long start = 0; start < source.Length;)
        {
            // Fills the buffer from frame start and returns the frame count read, which can be
            // less than BlockFrames, so blocks are not all the same size.
            var read = store.ReadFrames(source.Id, start, buffer);

            // Without this check, a store that returns nothing before Length is reached would loop
            // forever.
            if (read == 0)
            {
                throw new InvalidDataException($"Fonte {source.Name} terminou antes do esperado.");
            }

            index.Value = blockIndex;
            // Interleaved floats are stored as raw bytes in machine byte order. ToArray copies
            // them because the buffer is overwritten by the next read. For example, 1,000 stereo
            // frames give 2,000 floats, which is 8,000 bytes.
            data.Value = MemoryMarshal.AsBytes(buffer.AsSpan(0, read * source.Channels)).ToArray();
            command.ExecuteNonQuery();

            start += read;
            onBlockWritten(read);
            blockIndex++;
        }
    }

    private ProjectDocument Open(string path, IProgress<double>? progress, bool readInPlace, CancellationToken ct)
    {
        if (!File.Exists(path))
        {
            throw new FileNotFoundException("Projeto não encontrado.", path);
        }

        using var connection = ConnectForReading(path);

        if (Scalar<long>(connection, "PRAGMA application_id") != ApplicationId)
        {
            throw new InvalidDataException("O arquivo não é um projeto do Editor de Áudio.");
        }

        var meta = ReadMeta(connection);
        // A missing format_version parses as 0, so such a file passes the version check.
        var version = int.Parse(meta.GetValueOrDefault("format_version", "0"), CultureInfo.InvariantCulture);

        if (version > FormatVersion)
        {
            throw new NotSupportedException($"Projeto criado por uma versão mais nova do editor (formato {version}).");
        }

        // A file without a project key throws KeyNotFoundException here.
        var project = DeserializeProject(meta["project"]);

        // Sources the store already holds are neither registered nor copied.
        var toLoad = project.Sources.Values.Where(s => !store.Contains(s.Id)).ToList();

        // A source with stored peaks is read from the file in place instead of being copied into
        // the store; the rest are loaded block by block below.
        if (readInPlace && Scalar<long>(connection, "SELECT count(*) FROM sqlite_master WHERE name = 'peaks'") > 0)
        {
            // Iterates over a copy because sources are removed from toLoad inside the loop.
            foreach (var source in toLoad.ToList())
            {
                ct.ThrowIfCancellationRequested();
                var peaks = ReadPeaks(connection, source.Id);

                if (peaks is not null)
                {
                    var frames = AepFrameSource.Open(path, source.Id, source.Channels);

                    // The mismatched frame source is disposed before throwing, so it is never
                    // registered.
                    if (frames.Frames != source.Length)
                    {
                        frames.Dispose();
                        throw new InvalidDataException(
                            $"Projeto corrompido: a fonte \"{source.Name}\" tem {frames.Frames} de {source.Length} frames.");
                    }

                    store.RegisterExternal(source.Id, source.Channels, source.Length, peaks, frames);
                    toLoad.Remove(source);
                }
            }
        }

        var totalFrames = Math.Max(1, toLoad.Sum(s => s.Length));
        long loaded = 0;

        foreach (var source in toLoad)
        {
            using var writer = store.CreateWriter(source.Id, source.Channels);
            using var command = connection.CreateCommand();
            // Ordering by block_index puts the blocks back in the sequence WriteSource gave them.
            command.CommandText = "SELECT data FROM blocks WHERE source_id = $id ORDER BY block_index";
            command.Parameters.AddWithValue("$id", source.Id.ToString());

            using var reader = command.ExecuteReader();

            while (reader.Read())
            {
                ct.ThrowIfCancellationRequested();

                // Reinterprets the blob as floats in the same byte order it was written in.
                var samples = MemoryMarshal.Cast<byte, float>((ReadOnlySpan<byte>)(byte[])reader[0]);
                writer.Append(samples);

                // Dividing the float count by the channel count gives frames. For example, 8,000
                // bytes give 2,000 floats, which is 1,000 stereo frames.
                loaded += samples.Length / source.Channels;
                progress?.Report(loaded / (double)totalFrames);
            }

            // A torn file must not open as a shorter recording that then overwrites the good one.
            if (writer.Frames != source.Length)
            {
                throw new InvalidDataException(
                    $"Projeto corrompido: a fonte \"{source.Name}\" tem {writer.Frames} de {source.Length} frames.");
            }

            // Complete is reached only after the length check, so a failed check disposes the
            // writer without completing it.
            writer.Complete();
        }

        // The prefix is stripped here, so "x:title" comes back as "title".
        var fields = meta
            .Where(kv => kv.Key.StartsWith("x:", StringComparison.Ordinal))
            .ToDictionary(kv => kv.Key[2..], kv => kv.Value);

        progress?.Report(1);
        return new ProjectDocument(project, fields);
    }

    /// <summary>Picks up the optional metadata without deserializing the (potentially large) project.</summary>
    public static IReadOnlyDictionary<string, string> ReadMetadata(string path)
    {
        // Opens the file and reads only the meta table, so the project JSON and audio blocks are
        // never parsed.
        using var connection = ConnectForReading(path);

        return ReadMeta(connection)
            .Where(kv => kv.Key.StartsWith("x:", StringComparison.Ordinal))
            .ToDictionary(kv => kv.Key[2..], kv => kv.Value);
    }

    /// <summary>
    /// The connection is already open when returned, and the caller owns and disposes it.
    /// </summary>
    private static SqliteConnection Connect(string path, SqliteOpenMode mode)
    {
        var connection = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Mode = mode,
            // No connection pool: the file must be fully released once a project is closed or saved.
            Pooling = false,
        }.ToString());

        connection.Open();
        return connection;
    }

    private static SqliteConnection ConnectForReading(string path)
    {
        // When a read-only open fails, the file is opened read-write instead.
        try
        {
            return Connect(path, SqliteOpenMode.ReadOnly);
        }
        catch (SqliteException)
        {
            // ReadWrite does not create a missing file, so this fallback still needs the file to
            // exist.
            return Connect(path, SqliteOpenMode.ReadWrite);
        }
    }

    /// <summary>
    /// IF NOT EXISTS lets the same statement serve both new files and files created before the
    /// peaks table existed.
    /// </summary>
    private const string PeaksTable
        = "CREATE TABLE IF NOT EXISTS peaks (source_id TEXT PRIMARY KEY, data BLOB NOT NULL)";

    private static void EnsureSchema(SqliteConnection connection)
    {
        // A meta table marks a file as already initialized; otherwise the full schema is created
        // below.
        if (Scalar<long>(connection, "SELECT count(*) FROM sqlite_master WHERE name = 'meta'") > 0)
        {
            if (Scalar<long>(connection, "PRAGMA application_id") != ApplicationId)
            {
                throw new InvalidDataException("O arquivo existe e não é um projeto do Editor de Áudio.");
            }

            // Files written before peaks were persisted get the table.
            Execute(connection, PeaksTable);
            return;
        }

        // auto_vacuum takes effect here because no table exists yet, which is what makes the
        // incremental_vacuum in Save reclaim pages.
        Execute(connection, "PRAGMA auto_vacuum = INCREMENTAL");
        Execute(connection, $"PRAGMA application_id = {ApplicationId}");
        Execute(connection, """
            CREATE TABLE meta (key TEXT PRIMARY KEY, value TEXT NOT NULL);
            CREATE TABLE sources (id TEXT PRIMARY KEY, channels INTEGER NOT NULL, frames INTEGER NOT NULL);
            CREATE TABLE blocks (source_id TEXT NOT NULL, block_index INTEGER NOT NULL, data BLOB NOT NULL);
            CREATE UNIQUE INDEX blocks_by_source ON blocks (source_id, block_index);
            """);
        Execute(connection, PeaksTable);
    }

    private static HashSet<Guid> ReadSourceIds(SqliteConnection connection)
    {
        var ids = new HashSet<Guid>();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT id FROM sources";

        using var reader = command.ExecuteReader();

        while (reader.Read())
        {
            ids.Add(Guid.Parse(reader.GetString(0)));
        }

        return ids;
    }

    private static Dictionary<string, string> ReadMeta(SqliteConnection connection)
    {
        var meta = new Dictionary<string, string>();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT key, value FROM meta";

        using var reader = command.ExecuteReader();

        while (reader.Read())
        {
            meta[reader.GetString(0)] = reader.GetString(1);
        }

        return meta;
    }

    /// <summary>
    /// Upsert: an existing key has its value replaced, so the structure and timestamp are
    /// overwritten on each save.
    /// </summary>
    private static void SetMeta(SqliteConnection connection, string key, string value)
        => Execute(
            connection,
            """
            INSERT INTO meta (key, value) VALUES ($k, $v)
            ON CONFLICT(key) DO UPDATE SET value = excluded.value
            """,
            ("$k", key),
            ("$v", value));

    private static void Execute(SqliteConnection connection, string sql, params (string Name, object? Value)[] parameters)
    {
        using var command = connection.CreateCommand();
        command.CommandText = sql;

        foreach (var (name, value) in parameters)
        {
            command.Parameters.AddWithValue(name, value);
        }

        command.ExecuteNonQuery();
    }

    private static T Scalar<T>(SqliteConnection connection, string sql)
    {
        using var command = connection.CreateCommand();
        command.CommandText = sql;

        // SQLite returns integers as long, which ChangeType converts to T. A null result would
        // throw.
        return (T)Convert.ChangeType(command.ExecuteScalar()!, typeof(T), CultureInfo.InvariantCulture);
    }

    private static void IgnoreComputedProperties(JsonTypeInfo info)
    {
        if (info.Kind != JsonTypeInfoKind.Object)
        {
            return;
        }

        // Iterates backwards so RemoveAt never shifts an index that has not been visited yet.
        // Init-only properties have a setter and are kept; only get-only properties are removed.
        for (int i = info.Properties.Count - 1; i >= 0; i--)
        {
            if (info.Properties[i].Set is null)
            {
                info.Properties.RemoveAt(i);
            }
        }
    }
}
