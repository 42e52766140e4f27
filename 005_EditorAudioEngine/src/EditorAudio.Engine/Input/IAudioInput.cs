using EditorAudio.Core.Audio;

namespace EditorAudio.Engine.Input;

/// <summary>
/// Captura de áudio de um dispositivo (microfone ou loopback de saída) em formato
/// float32 interleaved, entregue ao <see cref="IAudioCaptureSink"/> informado em <see cref="Start"/>.
/// </summary>
public interface IAudioInput : IDisposable
{
    int SampleRate { get; }
    /// <summary>
    /// Format the sink receives, as floats with Channels values per frame at SampleRate frames per
    /// second.
    /// </summary>
    int Channels { get; }

    /// <summary>Latência do dispositivo (buffer).</summary>
    TimeSpan Latency { get; }

    /// <summary>Dispara quando a captura falha.</summary>
    event EventHandler<Exception>? Faulted;

    /// <summary>
    /// Samples arrive in the sink passed here; a capture failure is reported through Faulted rather
    /// than thrown from here.
    /// </summary>
    void Start(IAudioCaptureSink sink);
    void Stop();
}

/// <summary>Cria dispositivos de entrada a partir do descritor.</summary>
public interface IAudioInputFactory
{
    IReadOnlyList<AudioInputInfo> GetInputDevices();
    IAudioInput Create(AudioInputInfo device, int sampleRate, int channels);
}
