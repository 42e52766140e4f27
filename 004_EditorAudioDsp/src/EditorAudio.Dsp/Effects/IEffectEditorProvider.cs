namespace EditorAudio.Dsp.Effects;

/// <summary>Efeito com editor próprio (a janela de um plug-in).</summary>
public interface IEffectEditorProvider
{
    IEffectEditorSession OpenEditorSession(int sampleRate, int channels, IReadOnlyDictionary<string, float> parameters, string? state);
}

/// <summary>Uma instância aberta para edição: a vista e a captura do que o usuário ajustou.</summary>
public interface IEffectEditorSession : IDisposable
{
    object CreateView();

    (IReadOnlyDictionary<string, float> Parameters, string State) Capture();
}
