namespace EditorAudio.Engine.Output;

/// <summary>
/// Saída de áudio em formato float32 interleaved.
/// </summary>
public interface IAudioOutput : IDisposable
{
    /// <summary>Latência atual do caminho de saída.</summary>
    TimeSpan Latency { get; }

    /// <summary>
    /// The renderer is called with interleaved float buffers in the given format.
    /// </summary>
    void Start(IAudioRenderer renderer, int sampleRate, int channels);
    void Stop();
}

/// <summary>
/// PlaybackEngine passes null as deviceId for the system default device.
/// </summary>
public interface IAudioOutputFactory
{
    /// <summary>Dispositivos de saída disponíveis.</summary>
    IReadOnlyList<AudioDeviceInfo> GetOutputDevices();

    /// <summary>Cria a saída no dispositivo indicado.</summary>
    IAudioOutput Create(string? deviceId);
}
