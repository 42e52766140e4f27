namespace EditorAudio.Core.Model;

/// <summary>A timestamped text annotation from <see cref="Start"/> to <see cref="End"/>.</summary>
public sealed record Label(Guid Id, long Start, long End, string Text);
