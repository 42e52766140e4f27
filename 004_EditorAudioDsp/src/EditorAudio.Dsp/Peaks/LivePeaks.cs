namespace EditorAudio.Dsp.Peaks;

/// <summary>
/// Índice de picos para visualização ao vivo: acumula faixas min/max a cada <see cref="FineBin"/>
/// quadros, de modo que o desenho da onda pode ser refeito a qualquer momento (por exemplo, a
/// cada seleção, durante uma gravação que cresce). Registrar canais e níveis grossos e finos
/// permite desenhar janelas curtas e longas no mesmo objeto.
/// </summary>
public sealed class LivePeaks
{
    public const int FineBin = 256;
    public const int CoarseBin = 65536;
    private const int ChunkBins = 4096;
    /// <summary>
    /// 65536 chunks of 4096 bins make 2^28 bins per level. At 256 frames per bin, the fine level
    /// covers 2^36 frames.
    /// </summary>
    private const int MaxChunks = 65536; // até 2^16 × 4096 bins por nível

    private readonly Level _fine;
    private readonly Level _coarse;

    /// <summary>Prepara a coleta para um áudio de <paramref name="channels"/> canais.</summary>
    public LivePeaks(int channels)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(channels, 1);
        Channels = channels;
        _fine = new Level(channels, FineBin);
        _coarse = new Level(channels, CoarseBin);
    }

    /// <summary>Número de canais do áudio acompanhado.</summary>
    public int Channels { get; }

    /// <summary>Quadros já representados (o último bin pode estar incompleto).</summary>
    public long Frames => Volatile.Read(in _fine.Frames);

    /// <summary>Incorpora os quadros recém-gravados (<paramref name="interleaved"/>).</summary>
    public void Append(ReadOnlySpan<float> interleaved)
    {
        _fine.Append(interleaved);
        _coarse.Append(interleaved);
    }

    /// <summary>Faixa min/max do canal <paramref name="channel"/> entre os quadros
    /// [<paramref name="start"/>, <paramref name="end"/>), ou <see langword="null"/> ainda sem
    /// dados na janela.</summary>
    public (float Min, float Max)? Range(int channel, long start, long end) =>
        end - start >= CoarseBin * 4 /* janelas longas: nível grosso nos bins completos, fino no resto */
            ? Merge(_fine.Range(channel, Math.Max(start, _coarse.CommittedFrames), end), _coarse.Range(channel, start, end))
            : _fine.Range(channel, start, end);

    private static (float Min, float Max)? Merge((float Min, float Max)? a, (float Min, float Max)? b) =>
        a is not { } x ? b : b is not { } y ? a : (Math.Min(x.Min, y.Min), Math.Max(x.Max, y.Max));

    private sealed class Level
    {
        private readonly int _channels;
        private readonly int _binFrames;
        private readonly float[][] _chunks;
        private readonly float[] _partialMin;
        private readonly float[] _partialMax;
        private int _partialFrames;
        private long _bins;
        public long Frames;

        /// <summary>Quadros cobertos pelos bins completos.</summary>
        public long CommittedFrames => Volatile.Read(in _bins) * _binFrames;

        public Level(int channels, int binFrames)
        {
            _channels = channels;
            _binFrames = binFrames;
            _chunks = new float[MaxChunks][];
            // Sentinels, so the first sample of each bin replaces them.
            _partialMin = Enumerable.Repeat(float.MaxValue, _channels).ToArray();
            _partialMax = Enumerable.Repeat(float.MinValue, _channels).ToArray();
        }

        public void Append(ReadOnlySpan<float> interleaved)
        {
            var frames = interleaved.Length / _channels;
            for (var f = 0; f < frames; f++)
            {
                for (var c = 0; c < _channels; c++)
                {
                    var v = interleaved[(f * _channels) + c];
                    _partialMin[c] = Math.Min(_partialMin[c], v);
                    _partialMax[c] = Math.Max(_partialMax[c], v);
                }

                // A bin is committed only when exactly full. The partial bin stays in
                // _partialMin/_partialMax and is not visible to Range.
                if (++_partialFrames == _binFrames)
                {
                    Commit();
                }
            }

            // Frames includes the frames of the partial bin, which is why the last bin may be
            // incomplete.
            Volatile.Write(ref Frames, Frames + frames);
        }

        private void Commit()
        {
            var b = _bins;
            // Chunks are allocated on first use. Each holds 4096 bins × channels × (min, max).
            var chunk = _chunks[b / ChunkBins] ??= new float[ChunkBins * _channels * 2];
            var slot = (int)(b % ChunkBins) * _channels * 2;
            for (var c = 0; c < _channels; c++)
            {
                chunk[slot + (2 * c)] = _partialMin[c];
                chunk[slot + (2 * c) + 1] = _partialMax[c];
                _partialMin[c] = float.MaxValue;
                _partialMax[c] = float.MinValue;
            }

            _partialFrames = 0;
            // _bins is published last, after the slot is written, so a reader that sees the new
            // count finds its data.
            Volatile.Write(ref _bins, b + 1);
        }

        public (float Min, float Max)? Range(int channel, long start, long end)
        {
            var available = Volatile.Read(in _bins);
            var first = Math.Max(0, start / _binFrames);
            // end is rounded up so a partly covered bin counts, and the result is limited to
            // committed bins. For start 300 and end 600 with 256-frame bins, bins 1 and 2 are
            // read.
            var last = Math.Min(available, (end + _binFrames - 1) / _binFrames);
            // An empty window, no committed bins yet, or a channel past the last one all yield
            // null.
            if (last <= first || channel >= _channels)
            {
                return null;
            }

            var min = float.MaxValue;
            var max = float.MinValue;
            for (var b = first; b < last; b++)
            {
                var chunk = _chunks[b / ChunkBins]!;
                var slot = (int)(b % ChunkBins) * _channels * 2 + (2 * channel);
                min = Math.Min(min, chunk[slot]);
                max = Math.Max(max, chunk[slot + 1]);
            }

            return (min, max);
        }
    }
}
