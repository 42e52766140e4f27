using EditorAudio.Core.Model;

namespace EditorAudio.Core.Editing;

/// <summary>Um projeto novo e a nova seleção: o que a edição devolve.</summary>
public readonly record struct EditResult(Project Project, EditSelection Selection);
