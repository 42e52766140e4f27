/*
 * Lists active WASAPI capture endpoints, then active render endpoints as loopback inputs, and
 * opens the chosen entry as a WasapiAudioInput. A loopback entry's id is the render id with the
 * loopback prefix added, and Create strips it again, so ids must reach Create exactly as
 * GetInputDevices produced them. Each enumerated device is disposed once its id and name are
 * copied.
 */
using System;
using System.Collections.Generic;
using EditorAudio.Core.Audio;
using EditorAudio.Engine.Input;
using NAudio.CoreAudioApi;

namespace EditorAudio.Devices.NAudio;

/// <summary>
/// Entradas por WASAPI: captura do microfone e <i>loopback</i> das saídas (o que
/// o sistema está tocando).
/// </summary>
public sealed class NAudioInputFactory : IAudioInputFactory
{
    private const string LoopbackPrefix = "loopback:";

    public IReadOnlyList<AudioInputInfo> GetInputDevices()
    {
        using var enumerator = new MMDeviceEnumerator();
        // Null when there is no default capture endpoint, and then no entry is flagged as default.
        var defaultCapture = DefaultId(enumerator, DataFlow.Capture);

        var result = new List<AudioInputInfo>();
        foreach (var device in enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active))
        {
            using (device)
            {
                result.Add(new AudioInputInfo(device.ID, device.FriendlyName, false, device.ID == defaultCapture));
            }
        }

        foreach (var device in enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active))
        {
            using (device)
            {
                // A render endpoint with id X is listed as "loopback:X" and is never flagged as
                // default.
                result.Add(new AudioInputInfo(
                    LoopbackPrefix + device.ID,
                    $"Som do sistema: {device.FriendlyName}",
                    true,
                    false));
            }
        }

        return result;
    }

    public IAudioInput Create(AudioInputInfo device, int sampleRate, int channels)
    {
        ArgumentNullException.ThrowIfNull(device);

        using var enumerator = new MMDeviceEnumerator();
        // Cutting the prefix's length assumes a loopback id starts with it: "loopback:X" gives
        // back X.
        var id = device.IsLoopback ? device.Id[LoopbackPrefix.Length..] : device.Id;
        // O input fica dono do dispositivo alocado e o descarta no Dispose.
        return new WasapiAudioInput(enumerator.GetDevice(id), device.IsLoopback, sampleRate, channels);
    }

    private static string? DefaultId(MMDeviceEnumerator enumerator, DataFlow flow)
    {
        if (!enumerator.TryGetDefaultAudioEndpoint(flow, Role.Multimedia, out var device))
        {
            return null;
        }

        using (device)
        {
            return device.ID;
        }
    }
}
