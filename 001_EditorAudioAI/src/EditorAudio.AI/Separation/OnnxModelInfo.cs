namespace EditorAudio.AI.Separation;

/// <summary>Um modelo ONNX: o nome mostrado ao usuário, o arquivo local e de onde baixá-lo.</summary>
public sealed record OnnxModelInfo(string Name, string FileName, Uri DownloadUrl);

/// <summary>Os modelos fixos que as ações de IA usam.</summary>
public static class OnnxModels
{
    /// <summary>Segmentação de falantes pyannote 3.0, exportada para ONNX.</summary>
    public static OnnxModelInfo SpeakerSegmentation { get; } = new(
        "Segmentação de falantes (pyannote 3.0)",
        "pyannote-segmentation-3-0.onnx",
        new Uri("https://huggingface.co/csukuangfj/sherpa-onnx-pyannote-segmentation-3-0/resolve/main/model.onnx"));

    /// <summary>Embedding de falante (3D-Speaker ERes2Net, 16 kHz), no formato do sherpa-onnx.</summary>
    public static OnnxModelInfo SpeakerEmbedding { get; } = new(
        "Embedding de falante (3D-Speaker ERes2Net)",
        "3dspeaker_speech_eres2net_base_sv_zh-cn_3dspeaker_16k.onnx",
        new Uri("https://github.com/k2-fsa/sherpa-onnx/releases/download/speaker-recongition-models/3dspeaker_speech_eres2net_base_sv_zh-cn_3dspeaker_16k.onnx"));
}
