// Stand-in for sherpa-onnx's .NET package, which no registry serves: the settings that
// EditorAudio's SherpaSpeakerDiarizer sets, nothing more.
namespace SherpaOnnx;

public sealed class OfflineSpeakerSegmentationPyannoteModelConfig
{
    public string Model { get; set; } = string.Empty;
}

public sealed class OfflineSpeakerSegmentationModelConfig
{
    public OfflineSpeakerSegmentationPyannoteModelConfig Pyannote { get; } = new();
    public int NumThreads { get; set; } = 1;
}

public sealed class SpeakerEmbeddingExtractorConfig
{
    public string Model { get; set; } = string.Empty;
    public int NumThreads { get; set; } = 1;
}

public sealed class FastClusteringConfig
{
    /// <summary>Number of speakers; zero or less finds them by <see cref="Threshold"/>.</summary>
    public int NumClusters { get; set; } = -1;
    public float Threshold { get; set; } = 0.5f;
}

public sealed class OfflineSpeakerDiarizationConfig
{
    public OfflineSpeakerSegmentationModelConfig Segmentation { get; } = new();
    public SpeakerEmbeddingExtractorConfig Embedding { get; } = new();
    public FastClusteringConfig Clustering { get; } = new();

    /// <summary>Shortest speech run kept, in seconds.</summary>
    public float MinDurationOn { get; set; } = 0.3f;

    /// <summary>Shortest pause that splits two runs, in seconds.</summary>
    public float MinDurationOff { get; set; } = 0.5f;
}
