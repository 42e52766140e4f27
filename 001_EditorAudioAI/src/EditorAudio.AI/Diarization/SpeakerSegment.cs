namespace EditorAudio.AI.Diarization;

/// <summary>Um turno de fala: início e fim em segundos, e o falante (0, 1...).</summary>
public sealed record SpeakerSegment(double Start, double End, int Speaker);
