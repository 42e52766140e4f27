/*
 * Adds, updates and removes timeline labels on an immutable project, passing the caller's
 * selection through untouched. Add and Update normalize each label and re-sort the list by start,
 * then end; Remove keeps the existing order. Update and Remove return the same project instance
 * when nothing changes, so ProjectSession.Execute records no undo step. Add never checks for an
 * existing Id.
 */
using System.Collections.Immutable;
using EditorAudio.Core.Model;

namespace EditorAudio.Core.Editing;

/// <summary>
/// Edição de rótulos do projeto. Um rótulo é um marcador de tempo (região nomeada),
/// então posicionar um não desfaz nada que já foi feito — a seleção é preservada,
/// como no clip cue do editor.
/// </summary>
public static class LabelEditing
{
    public static EditResult Add(Project project, EditSelection selection, Label label)
    {
        ArgumentNullException.ThrowIfNull(project);
        ArgumentNullException.ThrowIfNull(label);

        return new EditResult(project with { Labels = Sorted(project.Labels.Add(Normalize(label))) }, selection);
    }

    public static EditResult Update(Project project, EditSelection selection, Label label)
    {
        ArgumentNullException.ThrowIfNull(project);
        ArgumentNullException.ThrowIfNull(label);

        int index = -1;
        for (int i = 0; i < project.Labels.Length; i++)
        {
            if (project.Labels[i].Id == label.Id)
            {
                index = i;
                break;
            }
        }

        Label normalized = Normalize(label);
        // An unknown Id, or a label equal to the stored one once normalized (for example,
        // differing only by surrounding spaces), is treated as no change.
        if (index < 0 || project.Labels[index] == normalized)
        {
            return new EditResult(project, selection);
        }
        return new EditResult(project with { Labels = Sorted(project.Labels.SetItem(index, normalized)) }, selection);
    }

    public static EditResult Remove(Project project, EditSelection selection, Guid labelId)
    {
        ArgumentNullException.ThrowIfNull(project);

        ImmutableArray<Label> labels = project.Labels.RemoveAll(l => l.Id == labelId);
        return labels.Length == project.Labels.Length
            ? new EditResult(project, selection)
            : new EditResult(project with { Labels = labels }, selection);
    }

    /// <summary>
    /// Orders the two ends and clamps the start at zero: Start 500, End -20 becomes Start 0, End
    /// 500.
    /// </summary>
    private static Label Normalize(Label label)
    {
        long start = Math.Max(0, Math.Min(label.Start, label.End));
        long end = Math.Max(start, Math.Max(label.Start, label.End));
        return label with { Start = start, End = end, Text = label.Text.Trim() };
    }

    private static ImmutableArray<Label> Sorted(ImmutableArray<Label> labels) =>
        labels.OrderBy(l => l.Start).ThenBy(l => l.End).ToImmutableArray();
}
