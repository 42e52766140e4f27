using EditorAudio.Core.Model;
using EditorAudio.IO.Export;
using EditorAudio.IO.Storage;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace EditorAudio.IO.Import;

/// <summary>
/// Decodes any supported input (WAV, MP3, FLAC, AIFF, AAC/M4A, WMV — MediaFoundation) to the
/// canonical engine layout: interleaved float at a fixed session sample rate,
/// optionally up or downsampled. The target rate is a parameter so the
/// session decides it instead of inheriting the first asset's rate.
/// </summary>
public sealed class AudioImporter {
    /// <summary>Input containers the decoder accepts, e.g. for an import dialog.</summary>
    public static IReadOnlyList<string> SupportedExtensions { get; } =
        [".wav", ".mp3", ".flac", ".aif", ".aiff", ".m4a", ".aac", ".wma", ".mp4", ".m4v", ".mov", ".wmv"];

    /// <summary>SupportedExtensions that are audio-video containers.</summary>
    public static IReadOnlyList<string> VideoExtensions { get; } = [".mp4", ".m4v", ".mov", ".wmv"];

    /// <summary>
    /// Counted in frames. The read buffer holds BlockFrames * channels interleaved floats.
    /// </summary>
    private const int BlockFrames = 65536;

    private readonly FileSampleStore _store;

    public AudioImporter(FileSampleStore store) => _store = store;

    public static bool IsSupported(string path) =>
        SupportedExtensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);

    public Task<AudioSourceInfo> ImportAsync(
        string path, int? targetSampleRate,
        IProgress<double>? progress = null, CancellationToken cancellationToken = default) =>
        Task.Run(() => Import(path, targetSampleRate, progress, cancellationToken), cancellationToken);

    private AudioSourceInfo Import(
        string path, int? targetSampleRate, IProgress<double>? progress, CancellationToken ct) {
        using AudioFileReader reader = new(path);
        int channels = reader.WaveFormat.Channels;
        // An unknown layout would be silently mixed by push-pan's
        // pairwise panning — refuse it at the import gate instead.
        if (channels is < 1 or > 2) {
            throw new NotSupportedException(
                $"Arquivos com {channels} canais ainda não são suportados (apenas mono e estéreo).");
        }
        ISampleProvider source = reader;
        int sampleRate = reader.WaveFormat.SampleRate;
        // The tag is looked up only for .mp3 names. Delay and content count frames, so they are
        // scaled to interleaved samples, e.g. a 576-frame delay in stereo skips 1152 samples.
        // TakeSamples is an int, hence the clamp.
        if (Path.GetExtension(path).Equals(".mp3", StringComparison.OrdinalIgnoreCase)
            && Mp3Gapless.TryReadTag(path) is var (delay, content)) {
            // LAME/iTunSMPB tag: skip the encoder's delay priming and padding
            // so the decoder yields exactly the encoded audio.
            source = new OffsetSampleProvider(source) {
                SkipOverSamples = delay * channels,
                TakeSamples = (int)Math.Min(int.MaxValue, content * channels),
            };
        }
        // Trimming happens before resampling because the tag counts frames at the file's own rate.
        if (targetSampleRate is int target && target != sampleRate) {
            source = new WdlResamplingSampleProvider(source, target);
            sampleRate = target;
        }

        Guid id = Guid.NewGuid();
        using SourceWriter writer = _store.CreateWriter(id, channels);
        float[] block = new float[BlockFrames * channels];
        // The clamp to 1 prevents division by zero on an empty file. Clamping Position below keeps
        // the percentage at or below 100.
        long length = Math.Max(reader.Length, 1);
        int lastPercent = -1;
        int read;
        while ((read = source.Read(block)) > 0) {
            ct.ThrowIfCancellationRequested();
            // Drops a trailing partial frame so the store only receives whole frames. In stereo, 7
            // samples become 6.
            writer.Append(block.AsSpan(0, read - read % channels));
            int percent = (int)(Math.Min(reader.Position, length) * 100 / length);
            if (percent != lastPercent) {
                lastPercent = percent;
                progress?.Report(percent / 100.0);
            }
        }
        // Completed before the info is built, so writer.Frames is final.
        writer.Complete();
        progress?.Report(1.0);
        return new AudioSourceInfo(
            id, Path.GetFileNameWithoutExtension(path), sampleRate, channels,
            writer.Frames, path);
    }
}
