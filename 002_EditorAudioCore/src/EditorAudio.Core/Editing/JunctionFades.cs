using EditorAudio.Core.Model;

namespace EditorAudio.Core.Editing;

/// <summary>
/// Crossfade de junções: onde dois clips da mesma trilha se encostam dentro do trecho
/// editado, o fim do que vem antes e o começo do que vem depois ganham uma rampa de
/// <c>length</c> amostras. É o equivalente de "crossfade" do editor (Preferências ⊳
/// Edição). Aplicado como parte de Excluir / Recortar / Colar, que recompõem a trilha;
/// deslocar um clip inteiro preserva as bordas e por isso não precisa disto.
/// </summary>
public static class JunctionFades
{
    /// <param name="trackIds">Trilhas a percorrer.</param>
    /// <param name="start">Começo do trecho.</param>
    /// <param name="end">Fim do trecho.</param>
    /// <param name="length">Tamanho do fade em amostras; zero ou menos não faz nada.</param>
    /// <param name="junctions">Quantas junções receberam fade.</param>
    public static Project Apply(
        Project project,
        IReadOnlyCollection<Guid> trackIds,
        long start,
        long end,
        long length,
        out int junctions)
    {
        ArgumentNullException.ThrowIfNull(project);
        ArgumentNullException.ThrowIfNull(trackIds);

        junctions = 0;
        // A zero or negative length returns the same project with junctions = 0.
        if (length <= 0)
        {
            return project;
        }

        foreach (Guid trackId in trackIds)
        {
            if (project.FindTrack(trackId) is not { } track || track.Clips.Length < 2)
            {
                continue;
            }

            // Sorting makes array neighbours timeline neighbours. The track is written back in
            // this order when anything changes.
            Clip[] clips = track.Clips.OrderBy(c => c.TimelineStart).ToArray();
            bool changed = false;
            for (int i = 0; i + 1 < clips.Length; i++)
            {
                Clip left = clips[i];
                Clip right = clips[i + 1];
                long join = left.TimelineEnd;
                // Only clips that touch exactly qualify. The join may sit on either edge of
                // [start, end].
                if (right.TimelineStart != join || join < start || join > end)
                {
                    continue;
                }

                // A rampa não invade o que o clip já gastava em fade interno: ela
                // se apoia na parte do clip ainda não coberta por entrada nem saída.
                long onLeft = Math.Min(length, Math.Max(0, left.Length - left.FadeIn.Length));
                // Example: length 100, right.Length 150, right.FadeOut 80 gives onRight = min(100,
                // 70) = 70.
                long onRight = Math.Min(length, Math.Max(0, right.Length - right.FadeOut.Length));

                // Fades only grow, never shrink. When one grows, its curve becomes SCurve.
                if (left.FadeOut.Length < onLeft)
                {
                    clips[i] = left with { FadeOut = new Fade(onLeft, FadeCurve.SCurve) };
                    changed = true;
                }
                if (right.FadeIn.Length < onRight)
                {
                    // On the next pass, clips[i+1] becomes 'left', so this new FadeIn limits
                    // onLeft there.
                    clips[i + 1] = right with { FadeIn = new Fade(onRight, FadeCurve.SCurve) };
                    changed = true;
                }

                // Contada mesmo quando o clip já tinha um fade maior: a junção foi
                // tratada, só não precisava de mudança.
                junctions++;
            }

            if (changed)
            {
                project = project.ReplaceTrack(track with { Clips = [.. clips] });
            }
        }

        return project;
    }
}
