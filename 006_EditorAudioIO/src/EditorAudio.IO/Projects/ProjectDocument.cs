using EditorAudio.Core.Model;

namespace EditorAudio.IO.Projects;

/// <summary>An opened project file: the project and the caller's own <c>x:</c> fields.</summary>
public sealed record ProjectDocument(Project Project, IReadOnlyDictionary<string, string> Metadata);
