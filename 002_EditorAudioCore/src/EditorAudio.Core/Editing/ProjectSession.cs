using EditorAudio.Core.Model;

namespace EditorAudio.Core.Editing;

/// <summary>Projeto de antes e de depois de uma mudança na sessão.</summary>
public sealed class ProjectChangedEventArgs : EventArgs
{
    public ProjectChangedEventArgs(Project oldProject, Project newProject)
    {
        OldProject = oldProject;
        NewProject = newProject;
    }

    public Project OldProject { get; }

    public Project NewProject { get; }
}

/// <summary>
/// Dono do projeto atual e do seu histórico de desfazer/refazer.
///
/// <para>Cada estado guarda a seleção de cada lado da edição que o produziu: desfazer
/// restaura a seleção de antes, refazer a de depois — o que faz Ctrl+Z devolver o
/// editor ao trecho que o usuário cortava, como no editor.</para>
///
/// <para>Edições que se sucedem com a mesma chave de fusão viram um único passo: ajustar
/// um fader por arraste não pode encher o histórico de tentativas intermediárias.</para>
/// </summary>
public sealed class ProjectSession
{
    /// <summary>
    /// Label names the edit that produced this state. UndoLabel reads the current state, RedoLabel
    /// the next one.
    /// </summary>
    private sealed record HistoryState(Project Project, EditSelection Selection, string Label, string? MergeKey);

    private readonly List<HistoryState> _states = [];
    private int _index;

    public ProjectSession(Project initial)
    {
        // A null MergeKey means the first edit never merges into the opening state.
        _states.Add(new HistoryState(initial, EditSelection.Empty, "Novo projeto", null));
        _savedProject = initial;
    }

    /// <summary>
    /// O projeto tal como estava quando foi salvo ou aberto pela última vez.
    /// Comparado por referência, faz <see cref="IsDirty"/> voltar a falso quando o
    /// usuário desfaz ou refaz até reencontrar o que estava gravado.
    /// </summary>
    private Project? _savedProject;

    /// <summary>Projeto atual diferente do último salvo ou aberto.</summary>
    public bool IsDirty => !ReferenceEquals(Current, _savedProject);

    public event EventHandler<ProjectChangedEventArgs>? Changed;

    public Project Current => _states[_index].Project;

    public bool CanUndo => _index > 0;

    public bool CanRedo => _index < _states.Count - 1;

    /// <summary>Descrições de Desfazer/Refazer para os itens do menu.</summary>
    public string? UndoLabel => CanUndo ? _states[_index].Label : null;

    public string? RedoLabel => CanRedo ? _states[_index + 1].Label : null;

    /// <summary>Marca o projeto como salvo: <see cref="IsDirty"/> volta a falso.</summary>
    public void MarkSaved(Project saved)
    {
        _savedProject = saved;
        // Old and new are the same project. The event only lets listeners reread IsDirty.
        Changed?.Invoke(this, new ProjectChangedEventArgs(Current, Current));
    }

    /// <summary>Aplica uma edição e troca a seleção. Sem mudança, nada acontece.</summary>
    /// <param name="label">Nome desta edição no menu de desfazer (ex.: "Excluir").</param>
    /// <param name="selectionBefore">Seleção a restaurar ao desfazer.</param>
    /// <param name="edit">Edição pura; ver o comentário em <c>EditorAudio.Core.Editing</c>.</param>
    /// <param name="mergeKey">Edições seguidas com a mesma chave viram um só passo.</param>
    public void Execute(string label, EditSelection selectionBefore, Func<Project, EditResult> edit, string? mergeKey = null)
    {
        ArgumentNullException.ThrowIfNull(edit);

        HistoryState state = _states[_index];
        EditResult result = edit(state.Project);
        // No-op detection is by reference. An edit that changes nothing must return the same
        // Project instance.
        if (ReferenceEquals(result.Project, state.Project))
        {
            return;
        }

        // A merge happens only at the top of the history with the same key. The step keeps its
        // first Label, and the state below keeps its selectionBefore.
        if (mergeKey is not null && state.MergeKey == mergeKey && !CanRedo)
        {
            _states[_index] = state with { Project = result.Project, Selection = result.Selection };
        }
        else
        {
            // Stored on the previous state, so Undo back to it returns this selection.
            _states[_index] = state with { Selection = selectionBefore };
            // Drops the redo branch. Example: 5 states at index 2 removes indices 3 and 4.
            _states.RemoveRange(_index + 1, _states.Count - _index - 1);
            _states.Add(new HistoryState(result.Project, result.Selection, label, mergeKey));
            _index++;
        }

        // Receives the project from before the edit, so listeners get the old project and the new
        // one.
        RaiseChanged(state.Project);
    }

    /// <summary>
    /// Some o último passo quando ele foi gerado pela chave indicada e ainda é o atual.
    /// O encosto de um clipe traz uma edição inicial com valor sentinela que o usuário
    /// nunca quis; chamado no mouse-up, sem tocar no refazer nem numa edição feita depois.
    /// </summary>
    public bool DiscardIfLast(string mergeKey)
    {
        // The first state is never discarded, nor a step with redo above it or with another key.
        if (!CanUndo || CanRedo || _states[_index].MergeKey != mergeKey)
        {
            return false;
        }
        Project old = Current;
        _states.RemoveAt(_index);
        _index--;
        RaiseChanged(old);
        return true;
    }

    /// <summary>
    /// Troca o projeto atual sem registrar um passo de histórico — a ação de desfazer da
    /// edição em curso. Não pode usar <see cref="Execute"/>: isso criaria o passo a ser
    /// desfeito. A troca quebra qualquer fusão de gestos, e o chamador restaura a seleção
    /// de antes da ação em curso.
    /// </summary>
    public void Update(Func<Project, Project> change)
    {
        ArgumentNullException.ThrowIfNull(change);

        HistoryState state = _states[_index];
        Project project = change(state.Project);
        if (ReferenceEquals(project, state.Project))
        {
            return;
        }
        // Clearing MergeKey makes the next Execute with the old key start a new step.
        _states[_index] = state with { Project = project, MergeKey = null };
        RaiseChanged(state.Project);
    }

    /// <summary>Desfaz: a seleção devolvida é a de antes da edição desfeita.</summary>
    public EditSelection? Undo()
    {
        if (!CanUndo)
        {
            return null;
        }
        Project old = Current;
        _index--;
        RaiseChanged(old);
        // This is the selection Execute stored as selectionBefore on this state.
        return _states[_index].Selection;
    }

    /// <summary>Refaz: a seleção devolvida é a de depois da edição refeita.</summary>
    public EditSelection? Redo()
    {
        if (!CanRedo)
        {
            return null;
        }
        Project old = Current;
        _index++;
        RaiseChanged(old);
        // This is the result selection of the edit being redone.
        return _states[_index].Selection;
    }

    /// <summary>Substitui o projeto e zera o histórico (Novo, Abrir).</summary>
    public void Load(Project project, bool isSaved = true)
    {
        Project old = Current;
        _states.Clear();
        _states.Add(new HistoryState(project, EditSelection.Empty, "Projeto aberto", null));
        _index = 0;
        // With isSaved false, IsDirty stays true until MarkSaved.
        _savedProject = isSaved ? project : null;
        RaiseChanged(old);
    }

    private void RaiseChanged(Project old) => Changed?.Invoke(this, new ProjectChangedEventArgs(old, Current));
}
