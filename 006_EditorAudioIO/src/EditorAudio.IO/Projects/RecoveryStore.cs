/*
 * Each instance takes a random id and holds "<id>.lock" open exclusively, with delete-on-close,
 * for its whole lifetime; its autosave goes to "<id>.aep" in the same directory. FindOrphans
 * counts an autosave as recoverable when its lock can be opened, meaning no instance holds it, and
 * lists those newest first. Dispose removes the instance's own autosave before releasing its lock.
 */
namespace EditorAudio.IO.Projects;

/// <summary>
/// Autosave in user-writable storage plus orphan detection, so a crashed
/// session's work can be offered back at startup.
/// A session owns an advisory lock file for its lifetime; an orphan is an
/// autosave whose lock can be acquired, i.e. no live instance owns it.
/// </summary>
public sealed class RecoveryStore : IDisposable {
    private readonly string _directory;
    /// <summary>
    /// The "N" format gives 32 hex digits without hyphens, the file name stem for both the lock and
    /// the autosave.
    /// </summary>
    private readonly string _id = Guid.NewGuid().ToString("N");
    private readonly FileStream _lock;

    public RecoveryStore()
        : this(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "EditorAudio", "Recovery")) { }

    public RecoveryStore(string directory) {
        _directory = directory;
        Directory.CreateDirectory(directory);
        // FileShare.None makes every other open of this lock fail with IOException, which
        // IsLockedByLiveInstance reads as a live owner.
        _lock = new FileStream(LockPath(_id), FileMode.Create, FileAccess.ReadWrite,
            FileShare.None, 1, FileOptions.DeleteOnClose);
    }

    public string AutosavePath => ProjectPath(_id);

    public IReadOnlyList<RecoveryCandidate> FindOrphans() {
        var orphans = new List<RecoveryCandidate>();
        foreach (string path in Directory.EnumerateFiles(_directory, "*.aep")) {
            string id = Path.GetFileNameWithoutExtension(path);
            if (id == _id || IsLockedByLiveInstance(id)) {
                continue;
            }
            orphans.Add(new RecoveryCandidate(path, File.GetLastWriteTime(path)));
        }
        return [.. orphans.OrderByDescending(o => o.LastWrite)];
    }

    public static void Discard(RecoveryCandidate candidate) {
        ArgumentNullException.ThrowIfNull(candidate);
        TryDelete(candidate.ProjectPath);
        // Builds the lock path by swapping the extension, giving the same name LockPath would.
        TryDelete(Path.ChangeExtension(candidate.ProjectPath, ".lock"));
    }

    public void ClearOwn() => TryDelete(AutosavePath);

    public void Dispose() {
        // Deleting the autosave first means it never exists unlocked, so another instance cannot
        // list it as an orphan in between.
        ClearOwn();
        _lock.Dispose();
    }

    private bool IsLockedByLiveInstance(string id) {
        try {
            using FileStream stream = new(LockPath(id), FileMode.OpenOrCreate,
                FileAccess.ReadWrite, FileShare.None, 1, FileOptions.DeleteOnClose);
            return false;
        } catch (IOException) {
            return true;
        }
    }

    private string ProjectPath(string id) => Path.Combine(_directory, id + ".aep");

    private string LockPath(string id) => Path.Combine(_directory, id + ".lock");

    private static void TryDelete(string path) {
        try {
            File.Delete(path);
        } catch (IOException) {
        } catch (UnauthorizedAccessException) {
        }
    }
}
