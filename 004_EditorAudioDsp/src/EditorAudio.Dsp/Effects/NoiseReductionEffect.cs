/*
 * Two-step spectral-gating noise reduction. CaptureProfile averages the power spectrum of a
 * noise-only reader into one power value per bin. Create then gives that profile to a Processor,
 * which gates each STFT bin of the whole input against it. Profile get and set exchange the data
 * as a NoiseProfile and accept only profiles made with the same 2048-point FFT. Capture and
 * processing both use 2048-point Hann frames at hop 512, so the power values are directly
 * comparable.
 */
using System.Runtime.InteropServices;
using EditorAudio.Core.Audio;
using EditorAudio.Core.Model;
using EditorAudio.Dsp.Spectral;

namespace EditorAudio.Dsp.Effects;

public sealed class NoiseReductionEffect : EffectDefinition, INoiseProfileEffect
{
    private const int FftSize = 2048;
    private const int Hop = 512;
    private double[]? _profile;
    private double _profileSeconds;

    public NoiseProfile? Profile
    {
        // The getter copies the array, so callers cannot change the stored profile.
        get => _profile is null ? null : new NoiseProfile(ImmutableCollectionsMarshal.AsImmutableArray(_profile.ToArray()), FftSize, _profileSeconds);
        set
        {
            // A profile with a different FFT size or bin count clears the stored profile rather
            // than throwing.
            _profile = value is not null && value.FftSize == FftSize && value.Power.Length == FftSize / 2 + 1
                ? value.Power.AsSpan().ToArray()
                : null;
            _profileSeconds = _profile is null ? 0 : value!.Seconds;
        }
    }

    public override string Type => "noisereduction";
    public override string Name => "Redução de ruído";
    public override string Description => "Passo 1: selecione um trecho só com ruído e clique em \"Obter perfil de ruído\". Passo 2: selecione o áudio a limpar e aplique.";
    public override bool RequiresWholeInput => true;

    public bool HasProfile => _profile is not null;

    public string ProfileDescription => _profile is null
        ? "Nenhum perfil capturado."
        : $"Perfil capturado de {_profileSeconds:0.0} s de ruído.";

    public void CaptureProfile(IAudioReader noise)
    {
        ArgumentNullException.ThrowIfNull(noise);
        int channels = noise.Channels;
        float[] all = new float[noise.Length * channels];
        // The read loop below keeps reading until the reader returns 0, filling a buffer sized
        // from Length and the channel count.
        int offset = 0, read;
        while ((read = noise.Read(all.AsSpan(offset))) > 0) offset += read;

        var fft = new Fft(FftSize);
        double[] window = Fft.Hann(FftSize);
        double[] power = new double[FftSize / 2 + 1];
        double[] re = new double[FftSize], im = new double[FftSize];
        int frames = offset / channels;
        int frameCount = 0;
        // With fewer than 2048 frames, a single zero-padded frame is analysed.
        int lastStart = Math.Max(0, frames - FftSize);
        for (int c = 0; c < channels; c++)
        {
            for (int start = 0; start <= lastStart; start += Hop)
            {
                for (int i = 0; i < FftSize; i++)
                {
                    int src = start + i;
                    re[i] = src < frames ? all[src * channels + c] * window[i] : 0;
                    im[i] = 0;
                }
                fft.Transform(re, im, false);
                for (int k = 0; k < power.Length; k++) power[k] += re[k] * re[k] + im[k] * im[k];
                frameCount++;
            }
        }
        // Averages over all frames of all channels; Max avoids a division by zero when nothing was
        // read.
        for (int k = 0; k < power.Length; k++) power[k] /= Math.Max(1, frameCount);
        _profile = power;
        _profileSeconds = frames / (double)noise.SampleRate;
    }

    public override IAudioEffect Create(int sampleRate, int channels, IReadOnlyDictionary<string, float> parameters)
    {
        if (_profile is null) throw new InvalidOperationException("Capture um perfil de ruído antes de aplicar a redução.");
        // The processor keeps the array that is current now. Later captures or Profile assignments
        // create new arrays and leave it unchanged.
        return new Processor(_profile, channels, Get(parameters, "reduction_db"), Get(parameters, "sensitivity_db"), (int)Math.Round(Get(parameters, "smoothing_bands")));
    }

    public override IReadOnlyList<EffectParameter> Parameters { get; } =
    [
        new("reduction_db", "Redução", 0, 48, 12, "dB"),
        new("sensitivity_db", "Sensibilidade", 0, 24, 6, "dB"),
        new("smoothing_bands", "Suavização em frequência", 0, 12, 3, "bandas"),
    ];

    private sealed class Processor : IAudioEffect
    {
        private readonly double[] _noisePower;
        private readonly int _channels;
        private readonly double _reductionDb, _sensitivityDb;
        private readonly int _bands;
        public Processor(double[] noisePower, int channels, double reductionDb, double sensitivityDb, int bands) { _noisePower = noisePower; _channels = channels; _reductionDb = reductionDb; _sensitivityDb = sensitivityDb; _bands = bands; }
        public void SetParameters(IReadOnlyDictionary<string, float> parameters) { }
        public void Reset() { }
        public void Process(Span<float> interleaved)
        {
            int frames = interleaved.Length / _channels;
            var fft = new Fft(FftSize);
            double[] window = Fft.Hann(FftSize);
            int bins = FftSize / 2 + 1;
            // With the defaults, 12 dB gives a floor of about 0.251, and a sensitivity of 6 dB is
            // a power factor of about 3.98.
            double floor = Math.Pow(10, -_reductionDb / 20), factor = Math.Pow(10, _sensitivityDb / 10);
            double[] re = new double[FftSize], im = new double[FftSize];
            double[] power = new double[bins], gains = new double[bins];
            double[] lastGains = new double[bins];
            // Frames start at -2048 and the output is shifted by 2048, so every sample receives
            // all four overlapping frames. The extra 4096 holds the tails of the last frames.
            double[] output = new double[frames + 4096];
            for (int c = 0; c < _channels; c++)
            {
                Array.Clear(output); Array.Fill(lastGains, 1);
                for (int start = -FftSize; start < frames; start += Hop)
                {
                    for (int i = 0; i < FftSize; i++)
                    {
                        int src = start + i;
                        re[i] = src >= 0 && src < frames ? interleaved[src * _channels + c] * window[i] : 0;
                        im[i] = 0;
                    }
                    fft.Transform(re, im, false);
                    for (int k = 0; k < bins; k++) power[k] = re[k] * re[k] + im[k] * im[k];
                    for (int k = 0; k < bins; k++)
                    {
                        double sum = 0, noise = 0; int count = 0;
                        // Sums power over ±bands neighbouring bins for both the signal and the
                        // profile, so each decision looks at a band rather than one noisy bin.
                        for (int j = Math.Max(0, k - _bands); j <= Math.Min(bins - 1, k + _bands); j++)
                        {
                            sum += power[j]; noise += _noisePower[j]; count++;
                        }
                        double target = sum > noise * factor ? 1 : floor;
                        // The gain rises at once but falls only halfway toward the target per hop:
                        // with floor 0.251 it goes 1 → 0.63 → 0.44.
                        gains[k] = target >= lastGains[k] ? target : lastGains[k] * 0.5 + target * 0.5;
                        lastGains[k] = gains[k];
                    }
                    for (int k = 0; k < bins; k++)
                    {
                        re[k] *= gains[k]; im[k] *= gains[k];
                        // Mirror bins get the same gain, so the spectrum stays conjugate-symmetric
                        // and the inverse transform is real.
                        if (k > 0 && k < FftSize / 2) { re[FftSize - k] *= gains[k]; im[FftSize - k] *= gains[k]; }
                    }
                    fft.Transform(re, im, true);
                    // Hann windowing at both analysis and synthesis with 75 % overlap sums to 1.5,
                    // hence the division.
                    for (int i = 0; i < FftSize; i++) output[start + FftSize + i] += re[i] * window[i] / 1.5;
                }
                for (int f = 0; f < frames; f++) interleaved[f * _channels + c] = (float)output[f + FftSize];
            }
        }
    }
}
