namespace EditorAudio.Core.Model;

/// <summary>A gain breakpoint at a clip-relative frame offset.</summary>
public readonly record struct EnvelopePoint(long Offset, float Gain);
