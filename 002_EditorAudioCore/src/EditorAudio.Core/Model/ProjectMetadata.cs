namespace EditorAudio.Core.Model;

/// <summary>
/// Metadados do podcast, gravados como tags/artwork/chapters no MP4 exportado.
/// Imutável. <see cref="CoverBase64"/> armazena a imagem de capa codificada
/// em Base64 (serializável); se for nulo, nenhuma capa.
/// <see cref="ChaptersFromLabels"/> indica se os capítulos do arquivo vêm da
/// trilha de labels (true) ou de uma lista manual.
/// </summary>
public sealed record ProjectMetadata
{
    /// <summary>
    /// Absent text is stored as an empty string, never null, and IsEmpty tests each field's Length
    /// against zero.
    /// </summary>
    public string Title { get; init; } = string.Empty;
    public string Artist { get; init; } = string.Empty;
    public string Album { get; init; } = string.Empty;
    public string Year { get; init; } = string.Empty;
    public string Comment { get; init; } = string.Empty;

    /// <summary>Imagem da capa codificada em Base64, ou nulo se não houver capa.</summary>
    public string? CoverBase64 { get; init; }

    /// <summary>MIME da capa (ex.: "image/png"), ou nulo se não houver capa.</summary>
    public string? CoverMimeType { get; init; }

    /// <summary>
    /// Defaults to true, so fresh metadata takes chapters from the labels. IsEmpty ignores this
    /// flag and the cover MIME type.
    /// </summary>
    public bool ChaptersFromLabels { get; init; } = true;

    /// <summary>Sem título, artista, álbum, ano, comentário e sem capa.</summary>
    public bool IsEmpty =>
        Title.Length == 0 && Artist.Length == 0 && Album.Length == 0 &&
        Year.Length == 0 && Comment.Length == 0 && CoverBase64 is null;
}
