/*
 * Changes the tempo and pitch of multichannel float audio independently. Process time-stretches
 * every channel by pitch ratio over tempo with a WSOLA overlap-add guided by a mono mix. It then
 * resamples each channel by the pitch ratio, which restores the duration while shifting the pitch,
 * and finally pads or trims the result to the input length divided by tempo. Stretch relies on
 * BestMatch and Score to choose where each frame is read from, and Resample uses a precomputed
 * windowed-sinc table. All channels are read up to channel 0's length.
 */
namespace EditorAudio.Dsp.Conversion;

/// <summary>WSOLA time-stretch with a deterministic polyphase resampler.</summary>
public static class TimePitch
{
    private const double FrameSeconds = .04, SearchSeconds = .012;
    private const int CoarseStep = 3, HalfTaps = 16, Phases = 256;
    public static float[][] Process(float[][] channels, int sampleRate, double tempo, double semitones, CancellationToken cancellationToken = default)
    {
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(tempo, 0);
        int exactLength = (int)Math.Round((channels.Length == 0 ? 0 : channels[0].Length) / tempo);
        double pitchRatio = Math.Pow(2, semitones / 12);
        // At tempo 1 and +12 semitones, pitchRatio is 2: the stretch doubles the length and
        // resampling at step 2 halves it again, so the duration is unchanged and the pitch is an
        // octave higher.
        var stretched = Stretch(channels, sampleRate, pitchRatio / tempo, cancellationToken);
        var result = new float[channels.Length][];
        for (int c = 0; c < channels.Length; c++)
        {
            var resampled = Math.Abs(pitchRatio - 1) < 1e-6 ? stretched[c] : Resample(stretched[c], pitchRatio);
            result[c] = new float[exactLength];
            Array.Copy(resampled, result[c], Math.Min(exactLength, resampled.Length));
        }
        return result;
    }
    public static float[][] Stretch(float[][] channels, int sampleRate, double factor, CancellationToken cancellationToken = default)
    {
        int length = channels.Length == 0 ? 0 : channels[0].Length, outLength = (int)Math.Round(length * factor);
        // The frame is forced even so the overlap is exactly half of it; at 48000 Hz, frame is
        // 1920, overlap 960 and search ±576.
        int frame = Math.Max(HalfTaps, (int)(sampleRate * FrameSeconds) & ~1);
        // A factor of 1 or an input shorter than two frames is only zero-padded or truncated to
        // length, not stretched.
        if (Math.Abs(factor - 1) < 1e-6 || length < frame * 2) return channels.Select(c => ResizeCopy(c, Math.Abs(factor - 1) < 1e-6 ? length : outLength)).ToArray();
        int overlap = frame / 2, search = (int)(sampleRate * SearchSeconds);
        var window = new float[frame];
        // A periodic Hann window at a half-frame hop sums to a constant, so the overlap-add keeps
        // the amplitude steady.
        for (int i = 0; i < frame; i++) window[i] = (float)(.5 - .5 * Math.Cos(2 * Math.PI * i / frame));
        var mono = new float[length];
        foreach (var ch in channels) for (int i = 0; i < length; i++) mono[i] += ch[i];
        var outChannels = channels.Select(_ => new float[outLength + frame]).ToArray();
        int previousSource = 0;
        for (int outputIndex = 0; (long)outputIndex * overlap < outLength; outputIndex++)
        {
            if ((outputIndex & 63) == 0) cancellationToken.ThrowIfCancellationRequested();
            // The nominal offset maps output time back through factor, and the continuation is
            // where the previous frame's audio would naturally carry on.
            int source = outputIndex == 0 ? 0 : BestMatch(
                mono, previousSource + overlap, (int)Math.Round(outputIndex * overlap / factor), search, overlap);
            int destination = outputIndex * overlap;
            for (int c = 0; c < channels.Length; c++)
            {
                var src = channels[c]; var dst = outChannels[c];
                for (int i = Math.Min(frame, length - source); i-- > 0;)
                    dst[destination + i] += src[source + i] * (outputIndex == 0 && i < overlap ? 1 : window[i]);
            }
            previousSource = source;
        }
        return outChannels.Select(o => ResizeCopy(o, outLength)).ToArray();
    }
    private static int BestMatch(float[] mono, int continuation, int nominal, int search, int overlap)
    {
        // min is the last offset that still has two overlaps, a full frame, of input after it.
        int min = mono.Length - overlap * 2;
        nominal = Math.Clamp(nominal, 0, Math.Max(0, min));
        if (continuation + overlap > mono.Length) return nominal;
        int start = Math.Max(0, nominal - search), end = Math.Min(min, nominal + search), best = nominal;
        double bestScore = double.NegativeInfinity;
        // The coarse pass tests every third candidate using every second sample. The fine pass
        // then checks ±3 around the winner at full resolution, resetting the score because step-2
        // sums aren't comparable.
        for (int candidate = start; candidate <= end; candidate += CoarseStep)
        {
            double score = Score(mono, continuation, candidate, overlap, 2);
            if (score > bestScore) (bestScore, best) = (score, candidate);
        }
        int center = best; bestScore = double.NegativeInfinity;
        for (int candidate = Math.Max(start, center - CoarseStep); candidate <= Math.Min(end, center + CoarseStep); candidate++)
        {
            double score = Score(mono, continuation, candidate, overlap, 1);
            if (score > bestScore) (bestScore, best) = (score, candidate);
        }
        return best;
    }
    private static double Score(float[] mono, int a, int b, int count, int step)
    {
        // The tiny energy floor avoids division by zero on silent candidates; only the candidate's
        // energy normalizes the dot product.
        double dot = 0, energy = 1e-9;
        for (int i = 0; i < count; i += step) { float x = mono[b + i]; dot += mono[a + i] * x; energy += x * x; }
        return dot / Math.Sqrt(energy);
    }
    public static float[] Resample(float[] input, double step)
    {
        int count = (int)Math.Floor(input.Length / step);
        var output = new float[count];
        // For step > 1 the cutoff drops to 1/step to limit aliasing; step 2 gives cutoff .5, half
        // 32, width 64.
        double cutoff = Math.Min(1, 1 / step);
        int half = (int)Math.Ceiling(HalfTaps / cutoff), width = half * 2;
        // There are Phases+1 rows because rounding a fraction near 1 yields phase 256.
        var kernels = new float[(Phases + 1) * width];
        for (int phase = 0; phase <= Phases; phase++)
        {
            double position = phase / (double)Phases;
            for (int tap = 0; tap < width; tap++)
            {
                double x = position - (tap - half + 1), y = x * cutoff;
                double sinc = Math.Abs(y) < 1e-12 ? 1 : Math.Sin(Math.PI * y) / (Math.PI * y);
                double window = Math.Abs(x) >= half ? 0 : .42 + .5 * Math.Cos(Math.PI * x / half) + .08 * Math.Cos(2 * Math.PI * x / half);
                // Scaling by cutoff keeps the filter's DC gain near 1 when the sinc is widened.
                kernels[phase * width + tap] = (float)(sinc * window * cutoff);
            }
        }
        for (int outIndex = 0; outIndex < count; outIndex++)
        {
            double pos = outIndex * step;
            int i = (int)pos, phase = (int)Math.Round((pos - i) * Phases), start = i - half + 1;
            double sum = 0;
            // Taps that fall outside the input are skipped, acting as zeros at both edges.
            for (int tap = Math.Max(0, -start); tap < width && start + tap < input.Length; tap++)
                sum += input[start + tap] * kernels[phase * width + tap];
            output[outIndex] = (float)sum;
        }
        return output;
    }
    private static float[] ResizeCopy(float[] source, int length) { var result = new float[length]; Array.Copy(source, result, Math.Min(length, source.Length)); return result; }
}
