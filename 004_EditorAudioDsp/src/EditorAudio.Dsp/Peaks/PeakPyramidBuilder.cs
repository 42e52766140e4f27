/*
 * Builds a peak pyramid in one pass. Append folds interleaved frames into a running per-channel
 * min, max and sum of squares, and flushes a base bin every BaseBinSize frames. Build flushes the
 * partial tail bin, then downsamples by LevelFactor until a level holds one bin per channel. Bins
 * stay interleaved by channel, matching PeakPyramid.GetBin.
 */
namespace EditorAudio.Dsp.Peaks;

/// <summary>Constrói um <see cref="PeakPyramid"/> enquanto o áudio é gerado ou decodificado,
/// sem segundo passe pelo arquivo.</summary>
public sealed class PeakPyramidBuilder
{
    private readonly int _channels;
    private readonly List<PeakBin> _baseLevel = new();
    private readonly float[] _min;
    private readonly float[] _max;
    private readonly float[] _sum;
    private int _framesInBin;
    private long _frames;

    /// <summary>Inicia a construção de um índice para <paramref name="channels"/> canais.</summary>
    public PeakPyramidBuilder(int channels)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(channels);
        _channels = channels;
        _min = new float[channels];
        _max = new float[channels];
        _sum = new float[channels];
        // Seeds min with float.MaxValue and max with float.MinValue so the first sample replaces
        // both.
        ResetBin();
    }

    /// <summary>Incorpora um bloco de quadros intercalados (<paramref name="interleaved"/>).</summary>
    public void Append(ReadOnlySpan<float> interleaved)
    {
        // Rejects partial frames so sample i + c always belongs to channel c, both within this
        // call and across calls.
        if (interleaved.Length % _channels != 0)
        {
            throw new ArgumentException("O buffer precisa conter frames inteiros.", nameof(interleaved));
        }

        for (var i = 0; i < interleaved.Length; i += _channels)
        {
            for (var c = 0; c < _channels; c++)
            {
                var v = interleaved[i + c];
                if (v < _min[c]) _min[c] = v;
                if (v > _max[c]) _max[c] = v;
                _sum[c] += v * v;
            }

            // Counts frames, not samples, so every bin covers BaseBinSize frames whatever the
            // channel count.
            if (++_framesInBin == PeakPyramid.BaseBinSize) FlushBin();
        }

        _frames += interleaved.Length / _channels;
    }

    /// <summary>Finaliza e devolve a pirâmide com todos os níveis.</summary>
    public PeakPyramid Build()
    {
        if (_framesInBin > 0) FlushBin();
        var levels = new List<PeakBin[]> { _baseLevel.ToArray() };
        // Example: 1000 base bins give levels of 1000, 250, 63, 16, 4 and 1 bins. With no frames
        // appended, the base level is empty and it is the only level.
        while (levels[^1].Length / _channels > 1)
        {
            levels.Add(Downsample(levels[^1]));
        }

        return new PeakPyramid(_channels, _frames, levels.ToArray());
    }

    private PeakBin[] Downsample(PeakBin[] source)
    {
        var srcBins = source.Length / _channels;
        // Ceiling division keeps a trailing group smaller than LevelFactor. For example, 10 source
        // bins give 3, and the last one aggregates source bins 8 and 9.
        var dstBins = (srcBins + PeakPyramid.LevelFactor - 1) / PeakPyramid.LevelFactor;
        var result = new PeakBin[dstBins * _channels];
        for (var b = 0; b < dstBins; b++)
        {
            var first = b * PeakPyramid.LevelFactor;
            var last = Math.Min(first + PeakPyramid.LevelFactor, srcBins);
            for (var c = 0; c < _channels; c++)
            {
                var min = float.MaxValue;
                var max = float.MinValue;
                var sum = 0f;
                for (var i = first; i < last; i++)
                {
                    var src = source[(i * _channels) + c];
                    min = Math.Min(min, src.Min);
                    max = Math.Max(max, src.Max);
                    sum += src.SumSquares;
                }

                result[(b * _channels) + c] = new PeakBin(min, max, sum);
            }
        }

        return result;
    }

    private void FlushBin()
    {
        for (var c = 0; c < _channels; c++)
        {
            // Added in channel order, so each bin's channels sit next to each other in the base
            // level.
            _baseLevel.Add(new PeakBin(_min[c], _max[c], _sum[c]));
        }

        ResetBin();
    }

    private void ResetBin()
    {
        Array.Fill(_min, float.MaxValue);
        Array.Fill(_max, float.MinValue);
        Array.Clear(_sum);
        _framesInBin = 0;
    }
}
