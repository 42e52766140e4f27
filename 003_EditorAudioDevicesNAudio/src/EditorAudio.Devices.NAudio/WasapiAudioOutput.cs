using System;
using EditorAudio.Core.Audio;
using EditorAudio.Engine.Output;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace EditorAudio.Devices.NAudio;

/// <summary>
/// Saída via WASAPI no modo compartilhado (o que o Windows mistura com os outros
/// aplicativos) com sincronização por evento.
/// </summary>
internal sealed class WasapiAudioOutput(MMDevice device) : IAudioOutput
{
    private sealed class RendererSampleProvider(IAudioRenderer renderer, WaveFormat format) : ISampleProvider
    {
        public WaveFormat WaveFormat { get; } = format;

        public int Read(Span<float> buffer)
        {
            // O renderer preenche o buffer inteiro, que volta todo como lido.
            renderer.Render(buffer);
            // Always reporting the full length means the player never sees an end of stream.
            return buffer.Length;
        }
    }

    private const int LatencyMilliseconds = 50;

    private WasapiPlayer? _player;

    /// <summary>A latência reportada pelo WASAPI após o Start; antes disso, o valor pedido.</summary>
    public TimeSpan Latency => TimeSpan.FromMilliseconds(_player?.LatencyMilliseconds ?? LatencyMilliseconds);

    public void Start(IAudioRenderer renderer, int sampleRate, int channels)
    {
        if (_player is not null)
        {
            throw new InvalidOperationException("Saída já iniciada.");
        }

        var player = new WasapiPlayerBuilder()
            .WithDevice(device)
            .WithSharedMode()
            .WithEventSync()
            .WithLatency(LatencyMilliseconds)
            .Build();
        try
        {
            ISampleProvider provider = new RendererSampleProvider(renderer, WaveFormat.CreateIeeeFloatWaveFormat(sampleRate, channels));

            // No modo compartilhado o mixer do Windows exige a taxa dele: em vez de "não
            // abre", o renderer é reamostrado — a cadeia segue na taxa do projeto.
            var mixRate = player.DeviceMixFormat.SampleRate;
            if (mixRate != sampleRate)
            {
                // Example: with a 44100 project and a 48000 mixer, the renderer is pulled at 44100
                // and converted to 48000. The channel count is not converted.
                provider = new WdlResamplingSampleProvider(provider, mixRate);
            }

            player.Init(provider.ToWaveProvider());
            player.Play();
        }
        catch
        {
            // On failure _player stays null, so Start can be retried.
            player.Dispose();
            throw;
        }

        _player = player;
    }

    /// <summary>
    /// Stop keeps the player, so a later Start throws. Dispose is what releases it.
    /// </summary>
    public void Stop() => _player?.Stop();

    public void Dispose()
    {
        _player?.Dispose();
        _player = null;
        device.Dispose();
    }
}
