/*
 * Keeps one ONNX model file in a local folder and fetches it over HTTP on request. The target path
 * is the folder plus the model's file name, and the model counts as available only when that file
 * exists. DownloadAsync streams the response into a sibling ".download" file and reports progress
 * as it goes. Only a finished copy is moved onto the target path, and any failure deletes the
 * partial file and rethrows.
 */
namespace EditorAudio.AI.Separation;

/// <summary>
/// Guarda um modelo ONNX numa pasta local (por padrão em LocalApplicationData\EditorAudio\Models)
/// e o baixa quando o usuário pede. O download vai para um arquivo temporário e só é movido para
/// o lugar quando termina: um download falho ou cancelado não deixa arquivo.
/// </summary>
public sealed class OnnxModelStore : IOnnxModelStore
{
    /// <summary>
    /// One client is shared by every store instance and every download rather than created per
    /// call.
    /// </summary>
    private static readonly HttpClient Http = new();

    private readonly string _directory;

    public OnnxModelStore(OnnxModelInfo model, string? directory = null)
    {
        ArgumentNullException.ThrowIfNull(model);
        Model = model;
        _directory = directory ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EditorAudio", "Models");
    }

    public OnnxModelInfo Model { get; }

    public string PathOf => Path.Combine(_directory, Model.FileName);

    public bool IsAvailable => File.Exists(PathOf);

    public async Task DownloadAsync(IProgress<double>? progress, CancellationToken cancellationToken)
    {
        // The folder may not exist before the first download; CreateDirectory does nothing when it
        // already does.
        Directory.CreateDirectory(_directory);
        string partial = PathOf + ".download";
        try
        {
            using HttpResponseMessage response = await Http.GetAsync(
                Model.DownloadUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            long? total = response.Content.Headers.ContentLength;

            await using (Stream source = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false))
            await using (FileStream target = File.Create(partial))
            {
                var buffer = new byte[81_920];
                long done = 0;
                int read;
                while ((read = await source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                    done += read;
                    // Progress is reported only when the server sent a positive Content-Length,
                    // and a null total makes this lifted comparison false. For example, 40 MB done
                    // of 160 MB reports 0.25.
                    if (total > 0)
                    {
                        progress?.Report((double)done / total.Value);
                    }
                }
            }

            File.Move(partial, PathOf, overwrite: true);
            progress?.Report(1);
        }
        catch
        {
            // Runs on any failure or cancellation, including one before the partial file was
            // created, where File.Delete does not throw; the original exception is then rethrown.
            File.Delete(partial);
            throw;
        }
    }
}
