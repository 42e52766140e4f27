using EditorAudio.Core.Model;

namespace EditorAudio.Core.Editing;

/// <summary>
/// Encaixe de posições em marcadores do projeto, como as opções <see href="https://manual.audacityteam.org/">Snap To (Off/Nearest/Nearest
/// Second/Nearest 5 Seconds/Nearest 15 Seconds/Nearest Minute/Nearest Beat/Nearest Bar)</see>
/// de <c>SelectionBar.cs</c>. O modo do editor é Beat/Bar, que depende do
/// grid de marcadores ainda fora de escopo: <c>ProjectSettings.SnapMode</c> guarda o modo e a
/// grade, os candidatos de encaixe aqui saem de clips e rótulos.
/// Também é produtiva: arrastar um clip encaixa em bordas de outros clips ou do
/// cursor, sem ler nenhum sample.
/// </summary>
public static class Snapping
{
    /// <summary>Todos os marcadores que outra ponta pode encaixar.</summary>
    /// <param name="ignoreClipId">Clip sendo movido: não encaixa nas próprias bordas.</param>
    public static List<long> Targets(Project project, Guid? ignoreClipId = null)
    {
        ArgumentNullException.ThrowIfNull(project);

        // Position 0 is always a target. Duplicates are harmless because Snap keeps the first
        // nearest one.
        var targets = new List<long> { 0L };
        foreach (Track track in project.Tracks)
        {
            foreach (Clip clip in track.Clips)
            {
                if (clip.Id == ignoreClipId)
                {
                    continue;
                }
                targets.Add(clip.TimelineStart);
                targets.Add(clip.TimelineEnd);
            }
        }
        foreach (Label label in project.Labels)
        {
            targets.Add(label.Start);
            targets.Add(label.End);
        }
        return targets;
    }

    public static long Snap(long position, IReadOnlyList<long> targets, long tolerance)
    {
        ArgumentNullException.ThrowIfNull(targets);

        long best = position;
        // Starting one past the tolerance lets only targets within tolerance win. On a tie in
        // distance, the earlier target in the list wins. A negative tolerance never snaps.
        long bestDistance = tolerance + 1;
        foreach (long target in targets)
        {
            long distance = Math.Abs(target - position);
            if (distance <= tolerance && distance < bestDistance)
            {
                best = target;
                bestDistance = distance;
            }
        }
        return best;
    }

    /// <summary>
    /// Encaixa um trecho pela ponta mais próxima de algum marcador,
    /// preservando a duração, como o clipe arrastado encaixa numa das bordas.
    /// </summary>
    public static long SnapSpan(long start, long length, IReadOnlyList<long> targets, long tolerance)
    {
        long byStart = Snap(start, targets, tolerance);
        // Snaps the end and converts it back to a start. Example: start 100, length 50, target
        // 152, tolerance 5 gives 152 - 50 = 102.
        long byEnd = Snap(start + length, targets, tolerance) - length;
        long startDelta = Math.Abs(byStart - start);
        long endDelta = Math.Abs(byEnd - start);
        if (byStart == start && byEnd == start)
        {
            return start;
        }
        // byStart == start means either no snap or a start already on a target. Contains tells the
        // two apart, and with no target at start the end snap wins.
        if (byStart == start && !targets.Contains(start))
        {
            return byEnd;
        }
        if (byEnd == start && !targets.Contains(start + length))
        {
            return byStart;
        }
        // When both ends snap equally far, the start is preferred.
        return startDelta <= endDelta ? byStart : byEnd;
    }
}
