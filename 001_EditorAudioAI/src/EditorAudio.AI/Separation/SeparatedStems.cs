namespace EditorAudio.AI.Separation;

/// <summary>O resultado de <see cref="ISourceSeparator"/>: voz e acompanhamento, um vetor por canal, na taxa indicada.</summary>
public sealed record SeparatedStems(float[][] Vocals, float[][] Accompaniment, int SampleRate);
