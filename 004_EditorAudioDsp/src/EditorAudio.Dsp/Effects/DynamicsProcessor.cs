/*
 * Works out one gain reduction per frame from the loudest channel and applies it equally to every
 * channel of that frame. Configure must run before Process: until then slope and makeup are zero,
 * and the output is silent. _reductionDb is the only state carried between Process calls, and
 * Reset sets it back to zero.
 */
namespace EditorAudio.Dsp.Effects;

/// <summary>Núcleo compartilhado do compressor e do limitador.</summary>
internal sealed class DynamicsProcessor
{
    private readonly int _sampleRate;
    private readonly int _channels;
    private readonly bool _limiter;
    private double _threshold, _slope, _attack, _release;
    private float _makeup, _ceiling;
    private double _reductionDb;

    public DynamicsProcessor(int sampleRate, int channels, bool limiter)
    {
        _sampleRate = sampleRate; _channels = channels; _limiter = limiter;
    }

    public void Configure(double thresholdDb, double ratio, double attackMs, double releaseMs, double makeupDb)
    {
        _threshold = thresholdDb;
        // Slope is the share of the overshoot that gets removed. Ratio 4 gives 0.75, so a signal 8
        // dB over the threshold gets 6 dB of reduction. An infinite ratio removes all of it.
        _slope = double.IsPositiveInfinity(ratio) ? 1 : 1 - 1 / ratio;
        // One-pole coefficient: at 48000 Hz with 10 ms, exp(-1/480) ≈ 0.998. An attack of 0 or
        // below gives 0, so the reduction jumps straight to its target.
        _attack = attackMs <= 0 ? 0 : Math.Exp(-1.0 / (attackMs * 0.001 * _sampleRate));
        _release = Math.Exp(-1.0 / (releaseMs * 0.001 * _sampleRate));
        _makeup = Decibels.ToGain(makeupDb);
        // The ceiling equals the threshold as a linear gain and is used only when the limiter flag
        // clamps the output.
        _ceiling = Decibels.ToGain(thresholdDb);
    }

    public void Process(Span<float> interleaved)
    {
        for (int i = 0; i < interleaved.Length; i += _channels)
        {
            float peak = 0;
            for (int ch = 0; ch < _channels; ch++)
                peak = Math.Max(peak, Math.Abs(interleaved[i + ch]));
            // Near-silent frames get -180 dB, which keeps Log10 away from zero and stays far below
            // any threshold.
            double levelDb = peak > 1e-9f ? 20 * Math.Log10(peak) : -180;
            double target = Math.Max(0, levelDb - _threshold) * _slope;   // redução de ganho desejada
            double coefficient = target > _reductionDb ? _attack : _release; // ataque ao exceder, liberação ao baixar
            // Each frame closes (1 - coefficient) of the gap between the current reduction and the
            // target.
            _reductionDb = target + coefficient * (_reductionDb - target);
            float gain = (float)Math.Pow(10, -_reductionDb / 20) * _makeup;
            for (int ch = 0; ch < _channels; ch++)
            {
                float v = interleaved[i + ch] * gain;
                interleaved[i + ch] = _limiter ? Math.Clamp(v, -_ceiling, _ceiling) : v;
            }
        }
    }

    public void Reset() => _reductionDb = 0;
}
