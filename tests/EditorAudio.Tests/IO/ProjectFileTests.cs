/*
 * Tests ProjectFileService files, which Microsoft.Data.Sqlite can open and alter directly, along
 * with RecoveryStore. Saved builds and saves a project with two sources, effects, automation,
 * labels, a transcript, metadata and a view entry. The tests reopen it into fresh stores, either
 * by copying or by reading in place, and damage copies through raw SQL. Each store gets its own
 * folder and is disposed with the fixture.
 */
using System.Collections.Immutable;
using EditorAudio.Core.Model;
using EditorAudio.IO.Projects;
using EditorAudio.IO.Storage;
using Microsoft.Data.Sqlite;
using static EditorAudio.Tests.TestAudio;

namespace EditorAudio.Tests.IO;

public class ProjectFileTests : IDisposable
{
    private readonly TempFolder _temp = new();
    private readonly List<FileSampleStore> _stores = [];

    public void Dispose()
    {
        _stores.ForEach(s => s.Dispose());
        _temp.Dispose();
    }

    /// <summary>
    /// Folder names use the current store count, so every store gets a new folder, and Dispose
    /// disposes all of them.
    /// </summary>
    private FileSampleStore NewStore()
    {
        var store = new FileSampleStore(_temp.File("store" + _stores.Count));
        _stores.Add(store);
        return store;
    }

    /// <summary>
    /// Reads the whole source into one buffer and asserts that every frame was returned.
    /// </summary>
    private static float[] ReadSource(FileSampleStore store, AudioSourceInfo source)
    {
        var samples = new float[source.Length * source.Channels];
        Assert.Equal(source.Length, store.ReadFrames(source.Id, 0, samples));
        return samples;
    }

    private (Project Project, AudioSourceInfo Long, AudioSourceInfo Short, FileSampleStore Store) Saved(string path)
    {
        var store = NewStore();
        // 600,000 stereo frames of seeded noise make a source that spans more than one block,
        // which the truncation test needs.
        var longSource = AddSource(store, Noise(600_000, 0.5, seed: 3), 2);
        var shortSource = AddSource(store, Sine(440, 48_000, 1_000), 1);
        var project = Project.CreateEmpty(48_000).AddSource(longSource).AddSource(shortSource)
            .AddTrack(Track.FromSource(longSource) with
            {
                Effects = [new EffectInstance(Guid.NewGuid(), "echo", ImmutableDictionary<string, float>.Empty.Add("mix", 0.2f))],
                VolumeAutomation = [new EnvelopePoint(0, 0.5f)],
            })
            .AddTrack(Track.FromSource(shortSource)) with
            {
                Labels = [new Label(Guid.NewGuid(), 10, 20, "capítulo")],
                Transcript = [new TranscriptWord(0, 100, "olá", 0.9f)],
                Metadata = new ProjectMetadata { Title = "Episódio", CoverMimeType = "image/png", CoverBase64 = "AQID" },
            };
        // Saving is awaited synchronously. The extra dictionary is read back as document metadata.
        new ProjectFileService(store).SaveAsync(project, path, new Dictionary<string, string> { ["view"] = "zoom=2" }).Wait();
        return (project, longSource, shortSource, store);
    }

    [Fact]
    public async Task Save_then_open_gives_back_the_project_the_fields_and_the_audio()
    {
        string path = _temp.File("episode.aep");
        var (project, longSource, _, store) = Saved(path);

        var copyStore = NewStore();
        var document = await new ProjectFileService(copyStore).OpenAsync(path, readInPlace: false);

        // Comparing serialised forms checks every field at once. With readInPlace false the audio
        // is copied into the new store, so the source has no external path.
        Assert.Equal(ProjectFileService.SerializeProject(project), ProjectFileService.SerializeProject(document.Project));
        Assert.Equal("echo", document.Project.Tracks[0].Effects[0].Type);
        Assert.Equal("zoom=2", document.Metadata["view"]);
        Assert.Equal(ReadSource(store, longSource), ReadSource(copyStore, longSource));
        Assert.Null(copyStore.ExternalPath(longSource.Id));
        Assert.Equal("zoom=2", ProjectFileService.ReadMetadata(path)["view"]);
    }

    [Fact]
    public async Task Reopening_reads_in_place_and_a_resave_materializes_a_dropped_source()
    {
        string path = _temp.File("episode.aep");
        var (_, longSource, shortSource, store) = Saved(path);

        var inPlace = NewStore();
        var service = new ProjectFileService(inPlace);
        var document = await service.OpenAsync(path);
        // Reading in place leaves the source backed by the project file itself, with its peaks
        // available.
        Assert.Equal(path, inPlace.ExternalPath(longSource.Id));
        Assert.Equal(ReadSource(store, longSource), ReadSource(inPlace, longSource));
        Assert.NotNull(inPlace.GetPeaks(longSource.Id));

        var withoutLong = document.Project.RemoveTrack(document.Project.Tracks[0].Id);
        await service.SaveAsync(withoutLong, path);
        // After the long track is removed and the file is overwritten, the long source no longer
        // points at that file yet reads the same audio. Reopening then lists only the short
        // source.
        Assert.Null(inPlace.ExternalPath(longSource.Id));
        Assert.Equal(ReadSource(store, longSource), ReadSource(inPlace, longSource));

        var reopened = await new ProjectFileService(NewStore()).OpenAsync(path);
        Assert.Equal([shortSource.Id], reopened.Project.Sources.Keys);
    }

    private static void Alter(string path, string sql)
    {
        // Pooling is off so that no pooled connection keeps the file open once this one is
        // disposed.
        using var connection = new SqliteConnection($"Data Source={path};Pooling=False");
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }

    [Fact]
    public async Task Open_refuses_foreign_newer_and_truncated_files()
    {
        string foreign = _temp.File("other.db");
        Alter(foreign, "CREATE TABLE t (x)");
        await Assert.ThrowsAsync<InvalidDataException>(() => new ProjectFileService(NewStore()).OpenAsync(foreign));

        string newer = _temp.File("newer.aep");
        Saved(newer);
        // Raising format_version to 99 must give NotSupportedException, unlike the
        // InvalidDataException raised for foreign or damaged files.
        Alter(newer, "UPDATE meta SET value = '99' WHERE key = 'format_version'");
        await Assert.ThrowsAsync<NotSupportedException>(() => new ProjectFileService(NewStore()).OpenAsync(newer));

        string torn = _temp.File("torn.aep");
        var (_, longSource, _, _) = Saved(torn);
        // Deleting block 1 of the long source leaves a gap, and both open modes must reject the
        // file.
        Alter(torn, $"DELETE FROM blocks WHERE source_id = '{longSource.Id}' AND block_index = 1");
        foreach (bool inPlace in new[] { true, false })
            await Assert.ThrowsAsync<InvalidDataException>(() => new ProjectFileService(NewStore()).OpenAsync(torn, readInPlace: inPlace));
    }

    [Fact]
    public void Recovery_finds_autosaves_left_without_a_live_lock_newest_first()
    {
        string folder = _temp.File("recovery");
        using var live = new RecoveryStore(folder);
        File.WriteAllText(live.AutosavePath, "autosave");
        using var current = new RecoveryStore(folder);
        // The live store's lock keeps its own autosave from counting, so a second store in the
        // same folder finds no orphans.
        Assert.Empty(current.FindOrphans());

        string older = Path.Combine(folder, "older.aep"), newer = Path.Combine(folder, "newer.aep");
        File.WriteAllText(older, "x");
        File.WriteAllText(newer, "y");
        File.SetLastWriteTime(older, DateTime.Now.AddHours(-1));
        var orphans = current.FindOrphans();
        // Files without a lock count as orphans, ordered by last write time with the newest first.
        Assert.Equal([newer, older], orphans.Select(o => o.ProjectPath));

        RecoveryStore.Discard(orphans[0]);
        Assert.False(File.Exists(newer));
        live.Dispose();
        // Discard deletes the orphan's file, and disposing the live store removes its autosave.
        Assert.False(File.Exists(live.AutosavePath));
    }
}
