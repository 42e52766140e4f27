namespace EditorAudio.AI.Transcription;

/// <summary>Uma palavra reconhecida pelo <see cref="ITranscriber"/>: início e fim em segundos e a confiança (0..1).</summary>
public sealed record RecognizedWord(double Start, double End, string Text, float Confidence = 1f);
