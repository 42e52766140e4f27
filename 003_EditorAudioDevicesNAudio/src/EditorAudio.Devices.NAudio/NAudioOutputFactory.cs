/*
 * Lists active render endpoints, flagging the multimedia default, and opens one as a
 * WasapiAudioOutput that then owns the device. Each enumerated device is disposed once its id and
 * name are read.
 */
using System.Collections.Generic;
using EditorAudio.Engine.Output;
using NAudio.CoreAudioApi;

namespace EditorAudio.Devices.NAudio;

/// <summary>
/// Saídas via WASAPI no modo compartilhado (<c>AUDCLNT_SHAREMODE_SHARED</c>).
/// </summary>
public sealed class NAudioOutputFactory : IAudioOutputFactory
{
    public IReadOnlyList<AudioDeviceInfo> GetOutputDevices()
    {
        using var enumerator = new MMDeviceEnumerator();
        // Stays null when there is no default render endpoint, so no entry is flagged.
        string? defaultId = null;
        if (enumerator.TryGetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia, out var defaultDevice))
        {
            using (defaultDevice)
            {
                defaultId = defaultDevice.ID;
            }
        }

        var result = new List<AudioDeviceInfo>();
        foreach (var device in enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active))
        {
            using (device)
            {
                result.Add(new AudioDeviceInfo(device.ID, device.FriendlyName, device.ID == defaultId));
            }
        }

        return result;
    }

    public IAudioOutput Create(string? deviceId)
    {
        // A null deviceId opens whichever multimedia render endpoint is default at the moment of
        // this call.
        using var enumerator = new MMDeviceEnumerator();
        // O renderer fica dono do dispositivo e o descarta no Dispose.
        var device = deviceId is null
            ? enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia)
            : enumerator.GetDevice(deviceId);

        return new WasapiAudioOutput(device);
    }
}
