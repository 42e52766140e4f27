namespace EditorAudio.Engine.Input;

/// <summary>Um dispositivo de entrada de áudio.</summary>
/// <param name="Id">Identificador do dispositivo.</param>
/// <param name="IsLoopback">Captura do áudio de saída do sistema (loopback).</param>
/// <param name="IsDefault">Dispositivo de gravação padrão.</param>
public sealed record AudioInputInfo(string Id, string Name, bool IsLoopback, bool IsDefault)
{
    /// <summary>
    /// Display text is Name alone, so Id and the loopback and default flags never show through
    /// ToString.
    /// </summary>
    public override string ToString() => Name;
}
