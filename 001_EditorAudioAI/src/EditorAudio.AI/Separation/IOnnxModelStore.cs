namespace EditorAudio.AI.Separation;

/// <summary>
/// Um modelo ONNX direto: onde está guardado, se já foi baixado e como baixá-lo.
/// </summary>
public interface IOnnxModelStore
{
    OnnxModelInfo Model { get; }
    string PathOf { get; }
    /// <summary>
    /// SherpaSpeakerDiarizer refuses to run while this is false.
    /// </summary>
    bool IsAvailable { get; }
    Task DownloadAsync(IProgress<double>? progress, CancellationToken cancellationToken);
}
