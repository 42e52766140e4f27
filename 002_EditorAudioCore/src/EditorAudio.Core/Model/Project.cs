using System.Collections.Immutable;

namespace EditorAudio.Core.Model;

/// <summary>
/// Estrutura principal do editor. Um <see cref="Project"/> reúne as faixas
/// de áudio, as fontes de áudio referenciadas por clipes e as configurações
/// globais da sessão. Instâncias de cada faixa/clipe são read-only.
/// </summary>
public sealed record Project
{
    public required Guid Id { get; init; }
    public string Name { get; init; } = "Sem título";
    public int SampleRate { get; init; } = 44_100;
    public ImmutableArray<Track> Tracks { get; init; } = ImmutableArray<Track>.Empty;
    public ImmutableArray<Label> Labels { get; init; } = ImmutableArray<Label>.Empty;
    public ImmutableArray<TranscriptWord> Transcript { get; init; } = ImmutableArray<TranscriptWord>.Empty;

    public ImmutableDictionary<Guid, AudioSourceInfo> Sources { get; init; } =
        ImmutableDictionary<Guid, AudioSourceInfo>.Empty;

    /// <summary>
    /// Perfil de ruído capturado (referência de Redução de Ruído em A/B).
    /// Null até o usuário amostrar um trecho silencioso.
    /// </summary>
    public NoiseProfile? NoiseProfile { get; init; }

    /// <summary>
    /// Metadados do podcast (título, capa, capítulos). Gravados nos
    /// marcadores do MP4 ao exportar.
    /// </summary>
    public ProjectMetadata Metadata { get; init; } = new();

    /// <summary>
    /// Largest End over all tracks, recomputed on each read. It is 0 with no tracks, and never
    /// negative, because the scan starts at 0.
    /// </summary>
    public long Length
    {
        get
        {
            long end = 0;
            foreach (var track in Tracks)
            {
                end = Math.Max(end, track.End);
            }
            return end;
        }
    }

    /// <summary>
    /// Stops at the first soloed track. An empty project yields false.
    /// </summary>
    public bool HasSoloTrack
    {
        get
        {
            foreach (var track in Tracks)
            {
                if (track.Solo)
                {
                    return true;
                }
            }
            return false;
        }
    }

    public static Project CreateEmpty(int sampleRate = 44_100) =>
        new() { Id = Guid.NewGuid(), SampleRate = sampleRate };

    // Consulta de faixa. Métodos que retornariam a si mesmo inalterado
    // (RemoveTrack com id inexistente) devolvem a instância atual; os que
    // transformam a estrutura sempre produzem um Project novo.
    public Track? FindTrack(Guid trackId)
    {
        var index = IndexOfTrack(trackId);
        return index >= 0 ? Tracks[index] : null;
    }

    /// <summary>
    /// SetItem overwrites a source with the same Id instead of throwing as Add would.
    /// </summary>
    public Project AddSource(AudioSourceInfo source) =>
        this with { Sources = Sources.SetItem(source.Id, source) };

    /// <summary>
    /// Appends without checking for an existing id.
    /// </summary>
    public Project AddTrack(Track track) =>
        this with { Tracks = Tracks.Add(track) };

    /// <summary>
    /// Substitui a faixa de mesmo <see cref="Track.Id"/> por uma nova versão
    /// imutável. Não aceita inserir faixa nova — use <see cref="AddTrack"/>.
    /// </summary>
    public Project ReplaceTrack(Track track)
    {
        // Only an existing id is accepted, so replacing keeps the track's position in the list.
        var index = IndexOfTrack(track.Id);
        if (index < 0)
        {
            throw new ArgumentException($"Faixa {track.Id} não pertence ao projeto.", nameof(track));
        }

        return this with { Tracks = Tracks.SetItem(index, track) };
    }

    public Project RemoveTrack(Guid trackId)
    {
        var index = IndexOfTrack(trackId);
        return index < 0 ? this : this with { Tracks = Tracks.RemoveAt(index) };
    }

    /// <summary>
    /// Linear scan that returns the first match, or -1. Ids are never checked for duplicates, so
    /// with a repeated id, find, replace and remove act only on the first track.
    /// </summary>
    private int IndexOfTrack(Guid trackId)
    {
        for (var i = 0; i < Tracks.Length; i++)
        {
            if (Tracks[i].Id == trackId)
            {
                return i;
            }
        }

        return -1;
    }
}
