using System;
using System.Runtime.InteropServices;
using System.Threading;
using EditorAudio.Core.Audio;
using EditorAudio.Engine.Input;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace EditorAudio.Devices.NAudio;

/// <summary>
/// Captura via WASAPI no modo compartilhado (o que o Windows mistura com os outros
/// aplicativos), convertendo o fluxo para <c>float32</c>. Com <paramref name="loopback"/>,
/// captura o que o dispositivo de saída está tocando.
/// </summary>
internal sealed class WasapiAudioInput(MMDevice device, bool loopback, int sampleRate, int channels) : IAudioInput
{
    private const int BufferMilliseconds = 50;

    /// <summary>
    /// Set means "not running". Start resets it just before StartRecording so that Stop has a
    /// RecordingStopped to wait for.
    /// </summary>
    private readonly ManualResetEventSlim _stopped = new(true);
    private WasapiRecorder? _recorder;
    private IAudioCaptureSink? _sink; // definido no Start: a captura nativa entrega os dados no sink

    /// <summary>Fim do fluxo por erro do WASAPI (o dispositivo sumiu, por exemplo).</summary>
    public event EventHandler<Exception>? Faulted;

    public int SampleRate => sampleRate;
    public int Channels => channels;

    /// <summary>
    /// A latência reportada pelo WASAPI a partir do início da captura; antes de começar, o
    /// tamanho do buffer pedido.
    /// </summary>
    public TimeSpan Latency =>
        TimeSpan.FromMilliseconds(_recorder?.LatencyMilliseconds ?? BufferMilliseconds);

    public void Start(IAudioCaptureSink sink)
    {
        if (_recorder is not null)
        {
            throw new InvalidOperationException("Captura já iniciada.");
        }

        var builder = new WasapiRecorderBuilder()
            .WithDevice(device)
            .WithSharedMode()
            .WithBufferLength(BufferMilliseconds)
            .WithFormat(WaveFormat.CreateIeeeFloatWaveFormat(sampleRate, channels));
        if (loopback)
        {
            builder = builder.WithLoopbackCapture();
        }

        var recorder = builder.Build();
        // The sink is assigned before recording starts so the first callback already finds it.
        _sink = sink;
        recorder.DataAvailable += OnDataAvailable;
        recorder.RecordingStopped += OnRecordingStopped;
        _stopped.Reset();
        try
        {
            recorder.StartRecording();
        }
        catch
        {
            _stopped.Set();
            recorder.Dispose();
            throw;
        }

        _recorder = recorder;
    }

    public void Stop()
    {
        if (_recorder is null)
        {
            return;
        }

        _recorder.StopRecording();
        // Stop waits at most 3 s. After a timeout the sink is cleared anyway, and late callbacks
        // are then dropped by the null check.
        _stopped.Wait(TimeSpan.FromSeconds(3));
        _sink = null;
    }

    public void Dispose()
    {
        // Stop leaves _recorder set, so Start after Stop throws. Only Dispose releases the
        // recorder.
        Stop();
        _recorder?.Dispose();
        _recorder = null;
        device.Dispose();
        _stopped.Dispose();
    }

    private void OnDataAvailable(ReadOnlySpan<byte> buffer, AudioClientBufferFlags flags, long devicePosition, long qpcPosition)
    {
        // The field is read once because Stop can clear it on another thread during the callback.
        var sink = _sink;
        if (sink is null)
        {
            return;
        }

        // The requested format is float32, so the bytes can be reinterpreted directly as samples.
        var samples = MemoryMarshal.Cast<byte, float>(buffer);

        if (flags.HasFlag(AudioClientBufferFlags.Silent))
        {
            // With the Silent flag the buffer contents must be ignored. Zeros are delivered in
            // pieces of at most 4096 to keep the stack allocation bounded.
            Span<float> scratch = stackalloc float[Math.Min(samples.Length, 4096)];
            for (var remaining = samples.Length; remaining > 0;)
            {
                var n = Math.Min(scratch.Length, remaining);
                sink.OnCaptured(scratch[..n]); // já vem zerado
                remaining -= n;
            }
            return;
        }

        sink.OnCaptured(samples);
    }

    private void OnRecordingStopped(object? sender, StoppedEventArgs e)
    {
        _stopped.Set();
        if (e.Exception is { } error)
        {
            Faulted?.Invoke(this, error);
        }
    }
}
