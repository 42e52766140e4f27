using EditorAudio.AI.Separation;
using SherpaOnnx;

namespace EditorAudio.AI.Diarization;

/// <summary>
/// A segmentação de falantes por pyannote + embedding por clusterização
/// aglomerativa (sherpa-onnx, modelo FIXO — toda ação por IA mostra o
/// modelo e o pede ao usuário). Devolve turnos anônimos (falante 0, 1...);
/// nomear fica a cargo do usuário (transcrição ou manual).
/// </summary>
public sealed class SherpaSpeakerDiarizer : ISpeakerDiarizer
{
    public const int SampleRate = 16000;

    private readonly IOnnxModelStore _segModel, _embModel;

    public SherpaSpeakerDiarizer(IOnnxModelStore segmentation, IOnnxModelStore embedding)
    {
        _segModel = segmentation;
        _embModel = embedding;
        Models = new IOnnxModelStore[] { _segModel, _embModel };
    }

    public SherpaSpeakerDiarizer()
        : this(new OnnxModelStore(model: OnnxModels.SpeakerSegmentation),
               new OnnxModelStore(model: OnnxModels.SpeakerEmbedding)) { }

    public IReadOnlyList<IOnnxModelStore> Models { get; }

    public Task<IReadOnlyList<SpeakerSegment>> DiarizeAsync(
        float[] mono16k, int speakers, float threshold, CancellationToken cancellationToken)
    {
        // Both models are checked before any work starts, and the method is not async, so a
        // missing model throws straight to the caller rather than returning a faulted task.
        var missing = Models.FirstOrDefault(m => !m.IsAvailable);
        if (missing is not null)
            throw new InvalidOperationException(
                $"O modelo \"{missing.Model.Name}\" ainda não foi baixado.");

        return Task.Run(() =>
        {
            // Leaves one core free but never goes below 1. For example, 8 cores gives 7 threads
            // and 1 core gives 1.
            int threads = Math.Max(1, Environment.ProcessorCount - 1);

            var config = new OfflineSpeakerDiarizationConfig();
            config.Segmentation.Pyannote.Model = _segModel.PathOf;
            config.Segmentation.NumThreads = threads;
            config.Embedding.Model = _embModel.PathOf;
            config.Embedding.NumThreads = threads;
            // A zero or negative speaker count becomes -1, so the threshold decides how many
            // clusters form.
            config.Clustering.NumClusters = speakers > 0 ? speakers : -1;
            config.Clustering.Threshold = threshold;
            config.MinDurationOn = 0.3f;
            config.MinDurationOff = 0.5f;

            using var diarizer = new OfflineSpeakerDiarization(config);
            // Cancellation is checked only once, before Process; a running Process call is not
            // interrupted.
            cancellationToken.ThrowIfCancellationRequested();
            var raw = diarizer.Process(mono16k);

            var list = new List<SpeakerSegment>();
            list.AddRange(
                raw.Select(s => new SpeakerSegment(s.Start, s.End, s.Speaker))
                   .OrderBy(s => s.Start));
            return (IReadOnlyList<SpeakerSegment>)list;
        }, cancellationToken);
    }

    /// <summary>
    /// Merge de turnos consecutivos do MESMO falante separados por um gap
    /// curto (<c>maxGap</c> segundos) — vira seções nomeáveis. Os falantes
    /// são renumerados pela ordem de aparição.
    /// </summary>
    public static List<SpeakerSegment> Merge(IEnumerable<SpeakerSegment> segments, double maxGap)
    {
        var remap = new Dictionary<int, int>();
        var result = new List<SpeakerSegment>();
        foreach (var s in segments.OrderBy(x => x.Start))
        {
            // Ids follow the order of first appearance, so raw speakers 3, 1, 3 become 0, 1, 0.
            if (!remap.TryGetValue(s.Speaker, out int id))
                remap[s.Speaker] = id = remap.Count;
            // Only the last result entry can absorb a segment. The check is inclusive, and
            // overlapping segments (negative gap) also merge.
            if (result.Count > 0 && result[^1].Speaker == id
                && s.Start - result[^1].End <= maxGap)
            {
                // Max keeps the end when a segment lies inside the previous one.
                result[^1] = result[^1] with { End = Math.Max(result[^1].End, s.End) };
            }
            else
            {
                result.Add(s with { Speaker = id });
            }
        }
        return result;
    }
}
