using EditorAudio.Core.Audio;

namespace EditorAudio.Dsp.Analysis;

/// <summary>Medidas simples de um áudio inteiro.</summary>
public static class AudioMeasurements
{
    /// <summary>Maior amostra em valor absoluto (linear), lida da posição atual até o fim.</summary>
    public static float Peak(IAudioReader input)
    {
        ArgumentNullException.ThrowIfNull(input);
        var buffer = new float[8192 * input.Channels];
        float peak = 0;
        int read;
        while ((read = input.Read(buffer)) > 0)
            for (int i = 0; i < read; i++) peak = Math.Max(peak, Math.Abs(buffer[i]));
        return peak;
    }
}
