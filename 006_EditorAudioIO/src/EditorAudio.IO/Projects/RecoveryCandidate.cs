namespace EditorAudio.IO.Projects;

/// <summary>A project file offered for recovery, with the time it was last written.</summary>
public sealed record RecoveryCandidate(string ProjectPath, DateTime LastWrite);
