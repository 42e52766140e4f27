namespace EditorAudio.AI.Transcription;

/// <summary>Como transcrever: o tamanho do modelo Whisper e o idioma (nulo detecta).</summary>
public sealed record TranscriptionOptions(WhisperModelSize ModelSize = WhisperModelSize.Base, string? Language = null);
