namespace EditorAudio.Dsp.Analysis;

/// <summary>
/// Medidor de nível: guarda o pico de cada canal desde a última leitura. A thread de render
/// escreve em <see cref="Process"/>; a interface lê com <see cref="TakePeaks"/> de outra thread.
/// </summary>
public sealed class LevelMeter
{
    private readonly object _gate = new();
    private float[] _peaks = [];

    public void Process(ReadOnlySpan<float> interleaved, int channels)
    {
        Span<float> peaks = stackalloc float[channels];
        for (int i = 0; i + channels <= interleaved.Length; i += channels)
            for (int c = 0; c < channels; c++) peaks[c] = Math.Max(peaks[c], Math.Abs(interleaved[i + c]));

        lock (_gate)
        {
            if (_peaks.Length != channels) _peaks = new float[channels];
            for (int c = 0; c < channels; c++) _peaks[c] = Math.Max(_peaks[c], peaks[c]);
        }
    }

    /// <summary>O pico (linear) de cada canal desde a última leitura, que zera o medidor.</summary>
    public float[] TakePeaks()
    {
        lock (_gate)
        {
            float[] peaks = _peaks;
            _peaks = new float[peaks.Length];
            return peaks;
        }
    }
}
