using System.Collections.Immutable;
using EditorAudio.Core.Model;

namespace EditorAudio.Core.Editing;

/// <summary>
/// Edição da cadeia de efeitos de um slot de mixer ou de um clip. O dono é qualquer
/// trilha ou clip (<see cref="ClipEditing.Find"/> e a busca de trilha cobrem todos),
/// então um efeito pode viver em qualquer objeto de áudio do projeto.
/// </summary>
public static class EffectEditing
{
    /// <summary>Os efeitos de dono ou nulo se o dono não existe.</summary>
    public static ImmutableArray<EffectInstance>? Find(Project project, Guid ownerId)
    {
        // Tracks are searched before clips, so an id held by a track always resolves to that
        // track's chain.
        ArgumentNullException.ThrowIfNull(project);

        // Trilha antes de clip: TrackId e ClipId não se misturam, mas a ordem conta
        // barato e evita varrer os clips à toa.
        if (project.FindTrack(ownerId) is { } track)
        {
            return track.Effects;
        }
        return ClipEditing.Find(project, ownerId) is { } found ? found.Clip.Effects : null;
    }

    public static EditResult Add(
        Project project,
        EditSelection selection,
        Guid ownerId,
        EffectInstance effect) =>
        Map(project, selection, ownerId, effects => effects.Add(effect));

    public static EditResult Update(
        Project project,
        EditSelection selection,
        Guid ownerId,
        EffectInstance effect)
    {
        ArgumentNullException.ThrowIfNull(effect);
        return Map(project, selection, ownerId, effects =>
        {
            int index = IndexOf(effects, effect.Id);
            // Equal records, or an id that is not in the chain, return the same array. Map then
            // sees no change and returns the same project.
            return index >= 0 && effects[index] != effect ? effects.SetItem(index, effect) : effects;
        });
    }

    public static EditResult Remove(
        Project project,
        EditSelection selection,
        Guid ownerId,
        Guid effectId) =>
        Map(project, selection, ownerId, effects =>
        {
            int index = IndexOf(effects, effectId);
            return index >= 0 ? effects.RemoveAt(index) : effects;
        });

    public static EditResult Move(
        Project project,
        EditSelection selection,
        Guid ownerId,
        Guid effectId,
        int delta) =>
        Map(project, selection, ownerId, effects =>
        {
            int from = IndexOf(effects, effectId);
            if (from < 0)
            {
                return effects;
            }
            // A delta past either end stops at the first or last slot. Example: four effects, from
            // 1, delta -5 gives 0.
            int to = Math.Clamp(from + delta, 0, effects.Length - 1);
            if (to == from)
            {
                return effects;
            }
            EffectInstance moved = effects[from];
            // 'to' is the index in the final chain. Example: [A,B,C] with A moved by +1: RemoveAt
            // gives [B,C], Insert at 1 gives [B,A,C].
            return effects.RemoveAt(from).Insert(to, moved);
        });

    private static int IndexOf(ImmutableArray<EffectInstance> effects, Guid effectId)
    {
        for (int i = 0; i < effects.Length; i++)
        {
            if (effects[i].Id == effectId)
            {
                return i;
            }
        }
        return -1;
    }

    /// <summary>
    /// Passa a cadeia do dono por uma transformação, trocando só a cadeia de quem a tem.
    /// Sem mudança devolve o projeto e a seleção como estão, para a sessão nem criar
    /// um passo de desfazer vazio.
    /// </summary>
    private static EditResult Map(
        Project project,
        EditSelection selection,
        Guid ownerId,
        Func<ImmutableArray<EffectInstance>, ImmutableArray<EffectInstance>> change)
    {
        ArgumentNullException.ThrowIfNull(project);

        if (project.FindTrack(ownerId) is { } track)
        {
            ImmutableArray<EffectInstance> effects = change(track.Effects);
            // ImmutableArray equality compares the underlying array. A change counts as "none"
            // only when the lambda returns the same array it was given.
            return effects == track.Effects
                ? new EditResult(project, selection)
                : new EditResult(project.ReplaceTrack(track with { Effects = effects }), selection);
        }

        // An owner that is neither a track nor a clip is ignored rather than rejected.
        if (ClipEditing.Find(project, ownerId) is not { } location)
        {
            return new EditResult(project, selection);
        }

        var (target, clip) = location;
        ImmutableArray<EffectInstance> clipEffects = change(clip.Effects);
        if (clipEffects == clip.Effects)
        {
            return new EditResult(project, selection);
        }

        // Only the clip with the matching id is rebuilt. The other clips keep their instances.
        Track replaced = target with
        {
            Clips = target.Clips.Select(c => c.Id == clip.Id ? clip with { Effects = clipEffects } : c).ToImmutableArray(),
        };
        return new EditResult(project.ReplaceTrack(replaced), selection);
    }
}
