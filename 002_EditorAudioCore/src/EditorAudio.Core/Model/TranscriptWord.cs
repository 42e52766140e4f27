namespace EditorAudio.Core.Model;

/// <summary>A recognized word anchored on the timeline in samples.</summary>
public sealed record TranscriptWord(long Start, long End, string Text, float Confidence = 1f);
