using System;
using System.Collections.Generic;
using System.Globalization;
using EditorAudio.Dsp.Effects;
using NAudio.Vst3;

namespace EditorAudio.Devices.NAudio;

/// <summary>
/// Uma instância viva do plug-in como efeito no caminho de áudio. Os canais da cadeia são
/// remapeados para os do plug-in na entrada e de volta na saída.
/// </summary>
public sealed class Vst3AudioEffect : IAudioEffect, IStatefulEffect, IHasLatency, IDisposable
{
    private readonly Vst3Plugin _plugin;
    private readonly int _channels;
    private readonly float[] _input;
    private readonly float[] _output;
    /// <summary>
    /// Holds the last value sent for each parameter id, so values that did not change are not sent
    /// again. SetState clears it because loading a state overrides them.
    /// </summary>
    private readonly Dictionary<uint, float> _applied = new();

    /// <summary>A latência declarada pelo plug-in, em quadros.</summary>
    public int LatencyFrames => (int)Math.Min(int.MaxValue, _plugin.LatencySamples);

    public Vst3AudioEffect(Vst3Plugin plugin, int channels)
    {
        ArgumentNullException.ThrowIfNull(plugin);

        _plugin = plugin;
        _channels = channels;
        // Each buffer holds one MaxBlock in the plug-in's own channel layout, and Process never
        // passes more frames than that. Max(1, ...) keeps a plug-in that reports zero channels
        // from getting an empty buffer.
        _input = new float[Vst3EffectDefinition.MaxBlock * Math.Max(1, plugin.InputChannelCount)];
        _output = new float[Vst3EffectDefinition.MaxBlock * Math.Max(1, plugin.OutputChannelCount)];
    }

    public void SetParameters(IReadOnlyDictionary<string, float> parameters) => ApplyParameters(_plugin, parameters, _applied);

    /// <summary>O estado inteiro do plug-in, no formato do <c>IComponent::setState</c>.</summary>
    public void SetState(string? state)
    {
        if (state is null)
        {
            return;
        }

        _plugin.LoadState(Convert.FromBase64String(state));
        _applied.Clear(); // o estado sobrescreve os valores por baixo
    }

    /// <summary>
    /// Aplica os valores de chave <c>p{id}</c>; com <paramref name="applied"/>, só o que
    /// mudou desde a última vez.
    /// </summary>
    internal static void ApplyParameters(Vst3Plugin plugin, IReadOnlyDictionary<string, float> parameters, Dictionary<uint, float>? applied)
    {
        ArgumentNullException.ThrowIfNull(parameters);

        foreach (var (key, value) in parameters)
        {
            if (!key.StartsWith('p'))
            {
                continue;
            }

            // NumberStyles.None rejects signs, spaces and hex. Only keys like "p12" reach id 12,
            // and any other key is skipped silently.
            if (!uint.TryParse(key.AsSpan(1), NumberStyles.None, CultureInfo.InvariantCulture, out var id))
            {
                continue;
            }

            // The raw value is stored before clamping. So 1.5 after 1.0 is sent again even though
            // both clamp to 1.
            if (applied is not null && applied.TryGetValue(id, out var previous) && previous == value)
            {
                continue;
            }

            // Ids the plug-in does not know are not recorded, so they are looked up again on every
            // call.
            if (plugin.Parameters.TryGetById(id, out var parameter))
            {
                parameter.NormalizedValue = Math.Clamp(value, 0f, 1f);
                if (applied is not null)
                {
                    applied[id] = value;
                }
            }
        }
    }

    public void Process(Span<float> interleaved)
    {
        var inCh = _plugin.InputChannelCount;
        var outCh = _plugin.OutputChannelCount;

        // A trailing partial frame is left untouched. Example: 10000 frames are processed in
        // blocks of 4096, 4096 and 1808.
        var total = interleaved.Length / _channels;
        for (var offset = 0; offset < total; offset += Vst3EffectDefinition.MaxBlock)
        {
            var frames = Math.Min(Vst3EffectDefinition.MaxBlock, total - offset);
            var chunk = interleaved.Slice(offset * _channels, frames * _channels);

            Remap(chunk, _channels, _input.AsSpan(0, frames * inCh), inCh);
            _plugin.Process(_input.AsSpan(0, frames * inCh), _output.AsSpan(0, frames * outCh), frames);
            // The result overwrites the same chunk in place, back in the chain's channel count.
            Remap(_output.AsSpan(0, frames * outCh), outCh, chunk, _channels);
        }
    }

    public void Reset()
    {
    }

    public void Dispose() => _plugin.Dispose();

    /// <summary>Copia quando os canais batem; senão, de mono replica o quadro em todos os
    /// canais e de vários canais distribui a média.</summary>
    internal static void Remap(ReadOnlySpan<float> source, int sourceChannels, Span<float> target, int targetChannels)
    {
        // Only the whole frames present in both spans are written.
        var frames = Math.Min(source.Length / sourceChannels, target.Length / targetChannels);
        if (sourceChannels == targetChannels)
        {
            source[..(frames * sourceChannels)].CopyTo(target);
            return;
        }

        for (var i = 0; i < frames; i++)
        {
            if (sourceChannels == 1)
            {
                for (var c = 0; c < targetChannels; c++)
                {
                    target[(i * targetChannels) + c] = source[i];
                }
            }
            else
            {
                var sum = 0f;
                for (var c = 0; c < sourceChannels; c++)
                {
                    sum += source[(i * sourceChannels) + c];
                }

                // Channel separation is lost here. For example, stereo (0.2, 0.6) becomes 0.4 on
                // every target channel.
                var mono = sum / sourceChannels;
                for (var c = 0; c < targetChannels; c++)
                {
                    target[(i * targetChannels) + c] = mono;
                }
            }
        }
    }
}
