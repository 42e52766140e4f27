/*
 * Makes test signals, measures them and moves them in and out of readers and stores. Sine and
 * Noise build sample arrays, Rms and Peak measure them, AddSource writes an array as a stored
 * source, and ReadAll drains any IAudioReader. ArrayReader serves an interleaved array as a
 * reader.
 */
using EditorAudio.Core.Audio;
using EditorAudio.Core.Model;
using EditorAudio.IO.Storage;

namespace EditorAudio.Tests;

/// <summary>Signals made by the tests, and a reader over an interleaved array.</summary>
internal static class TestAudio
{
    public static float[] Sine(double frequency, int sampleRate, int frames, double amplitude = 0.5, int channels = 1)
    {
        // The array is interleaved by frame, and every channel of a frame gets the same value.
        var samples = new float[frames * channels];
        for (int f = 0; f < frames; f++)
            for (int c = 0; c < channels; c++)
                samples[f * channels + c] = (float)(amplitude * Math.Sin(2 * Math.PI * frequency * f / sampleRate));
        return samples;
    }

    public static float[] Noise(int count, double amplitude, int seed)
    {
        var random = new Random(seed);
        // The same seed repeats the sequence, and values fall in [-amplitude, amplitude).
        return Enumerable.Range(0, count).Select(_ => (float)(amplitude * (random.NextDouble() * 2 - 1))).ToArray();
    }

    public static double Rms(ReadOnlySpan<float> samples)
    {
        double sum = 0;
        foreach (float s in samples) sum += s * (double)s;
        // Max(1, ...) makes an empty span give 0 rather than NaN.
        return Math.Sqrt(sum / Math.Max(1, samples.Length));
    }

    public static float Peak(ReadOnlySpan<float> samples)
    {
        float peak = 0;
        foreach (float s in samples) peak = Math.Max(peak, Math.Abs(s));
        return peak;
    }

    /// <summary>Writes <paramref name="samples"/> into the store as a new 48 kHz source.</summary>
    public static AudioSourceInfo AddSource(FileSampleStore store, float[] samples, int channels)
    {
        var id = Guid.NewGuid();
        using var writer = store.CreateWriter(id, channels);
        writer.Append(samples);
        writer.Complete();
        return new AudioSourceInfo(id, "fonte", 48_000, channels, writer.Frames);
    }

    public static float[] ReadAll(IAudioReader reader)
    {
        var all = new List<float>();
        // The buffer holds 4096 whole frames.
        var buffer = new float[4096 * reader.Channels];
        int read;
        while ((read = reader.Read(buffer)) > 0) all.AddRange(buffer.AsSpan(0, read));
        return [.. all];
    }
}

internal sealed class ArrayReader(float[] samples, int channels, int sampleRate) : IAudioReader
{
    public int SampleRate => sampleRate;
    public int Channels => channels;
    public long Length => samples.Length / channels;
    public long Position { get; private set; }

    public int Read(Span<float> interleaved)
    {
        // This takes whole frames that fit and remain. For example, 10 floats, 2 channels and 3
        // frames left give 3 frames.
        int frames = (int)Math.Min(interleaved.Length / channels, Length - Position);
        samples.AsSpan((int)Position * channels, frames * channels).CopyTo(interleaved);
        Position += frames;
        // This returns a count of samples, not frames, and 0 at the end stops ReadAll's loop.
        return frames * channels;
    }
}
