// Stand-in for sherpa-onnx's .NET package, which no registry serves. The real one runs a pyannote
// segmentation network and a speaker-embedding network, then clusters the embeddings; this one
// only checks that both model files exist, finds speech runs in the 16 kHz input by energy and
// groups them by one voice feature: the pitch estimated from the zero-crossing rate, in octaves.
namespace SherpaOnnx;

public sealed record OfflineSpeakerDiarizationSegment(float Start, float End, int Speaker);

public sealed class OfflineSpeakerDiarization : IDisposable
{
    private const int SampleRate = 16_000;
    private const int FrameSamples = SampleRate / 50; // 20 ms

    private readonly OfflineSpeakerDiarizationConfig _config;

    public OfflineSpeakerDiarization(OfflineSpeakerDiarizationConfig config)
    {
        ArgumentNullException.ThrowIfNull(config);
        foreach (string model in new[] { config.Segmentation.Pyannote.Model, config.Embedding.Model })
        {
            if (!File.Exists(model))
            {
                throw new FileNotFoundException($"Modelo não encontrado: {model}", model);
            }
        }
        _config = config;
    }

    public OfflineSpeakerDiarizationSegment[] Process(float[] samples)
    {
        ArgumentNullException.ThrowIfNull(samples);
        var runs = SpeechRuns(samples);
        var features = runs.Select(r => Pitch(samples.AsSpan(r.Start, r.End - r.Start))).ToArray();
        int[] speakers = _config.Clustering.NumClusters > 0
            ? Group(features, _config.Clustering.NumClusters)
            : Follow(features, _config.Clustering.Threshold);
        return [.. runs.Select((r, i) => new OfflineSpeakerDiarizationSegment(
            r.Start / (float)SampleRate, r.End / (float)SampleRate, speakers[i]))];
    }

    /// <summary>Runs of 20 ms frames louder than a tenth of the loudest, pauses shorter than
    /// MinDurationOff bridged, runs shorter than MinDurationOn dropped.</summary>
    private List<(int Start, int End)> SpeechRuns(float[] samples)
    {
        int frames = samples.Length / FrameSamples;
        var rms = new double[frames];
        for (int f = 0; f < frames; f++)
        {
            double sum = 0;
            for (int i = f * FrameSamples; i < (f + 1) * FrameSamples; i++) sum += samples[i] * (double)samples[i];
            rms[f] = Math.Sqrt(sum / FrameSamples);
        }
        double threshold = Math.Max(1e-4, 0.1 * rms.DefaultIfEmpty(0).Max());

        var runs = new List<(int Start, int End)>();
        int minOff = (int)(_config.MinDurationOff * SampleRate), minOn = (int)(_config.MinDurationOn * SampleRate);
        for (int f = 0; f < frames; f++)
        {
            if (rms[f] <= threshold) continue;
            int start = f * FrameSamples, end = (f + 1) * FrameSamples;
            if (runs.Count > 0 && start - runs[^1].End < minOff) runs[^1] = (runs[^1].Start, end);
            else runs.Add((start, end));
        }
        return runs.Where(r => r.End - r.Start >= minOn).ToList();
    }

    private static double Pitch(ReadOnlySpan<float> run)
    {
        int crossings = 0;
        for (int i = 1; i < run.Length; i++) if (run[i - 1] < 0 != run[i] < 0) crossings++;
        return Math.Log2(Math.Max(1, crossings) * (double)SampleRate / (2 * run.Length));
    }

    /// <summary>A new speaker wherever the feature is farther than the threshold from every one so far.</summary>
    private static int[] Follow(double[] features, float threshold)
    {
        var centres = new List<(double Sum, int Count)>();
        var speakers = new int[features.Length];
        for (int i = 0; i < features.Length; i++)
        {
            int best = -1;
            for (int s = 0; s < centres.Count; s++)
            {
                double distance = Math.Abs(features[i] - centres[s].Sum / centres[s].Count);
                if (distance <= threshold && (best < 0 || distance < Math.Abs(features[i] - centres[best].Sum / centres[best].Count)))
                    best = s;
            }
            if (best < 0)
            {
                best = centres.Count;
                centres.Add((0, 0));
            }
            centres[best] = (centres[best].Sum + features[i], centres[best].Count + 1);
            speakers[i] = best;
        }
        return speakers;
    }

    /// <summary>Exactly <paramref name="count"/> groups: the closest groups are merged until that many remain.</summary>
    private static int[] Group(double[] features, int count)
    {
        var groups = features.Select((f, i) => new List<int> { i }).ToList();
        double Centre(List<int> g) => g.Average(i => features[i]);
        while (groups.Count > count)
        {
            (int A, int B) closest = (0, 1);
            for (int a = 0; a < groups.Count; a++)
                for (int b = a + 1; b < groups.Count; b++)
                    if (Math.Abs(Centre(groups[a]) - Centre(groups[b])) < Math.Abs(Centre(groups[closest.A]) - Centre(groups[closest.B])))
                        closest = (a, b);
            groups[closest.A].AddRange(groups[closest.B]);
            groups.RemoveAt(closest.B);
        }
        // Speakers numbered by first appearance.
        var speakers = new int[features.Length];
        foreach (var (group, number) in groups.OrderBy(g => g.Min()).Select((g, n) => (g, n)))
            foreach (int i in group) speakers[i] = number;
        return speakers;
    }

    public void Dispose()
    {
    }
}
