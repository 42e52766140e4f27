/*
 * A chapter's start and end times plus its title.
 */
namespace EditorAudio.IO.Export;

public sealed record Chapter(TimeSpan Start, TimeSpan End, string Title);
