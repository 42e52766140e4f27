/*
 * Changes the playback speed of interleaved audio as a stream while keeping pitch: each output hop
 * comes from Hann-windowed input frames overlap-added into an accumulator. Render drains the
 * accumulator one hop at a time and calls ProduceFrame whenever it runs dry. ProduceFrame extends
 * the sliding input buffer through Fill, uses BestMatch to pick a frame start near the nominal
 * position, adds that frame, then advances the nominal position by hop × speed. Buffer indices are
 * absolute input frame numbers minus _bufferStart.
 */
namespace EditorAudio.Dsp.Conversion;

/// <summary>
/// Sobreposição e soma por similaridade (WSOLA): a velocidade muda e o tom fica preservado.
/// Cada quadro é escolhido por correlação com a continuação do anterior perto da posição prevista.
/// </summary>
public sealed class StreamingTimeStretch
{
    public const double MinSpeed = 0.5;
    public const double MaxSpeed = 2;
    private const int CoarseStep = 3;

    private readonly int _channels, _frame, _hop, _search;
    private readonly float[] _window;

    private readonly float[] _input;
    private readonly float[] _mono;
    private readonly float[] _accumulator;
    private readonly int _capacity;
    private long _bufferStart, _filledTo;
    private long _previous;
    private double _nominal;
    private bool _first;
    private int _readyOffset;
    private bool _hasReady;
    private double _speed = 1;

    public StreamingTimeStretch(int channels, int sampleRate)
    {
        _channels = channels;
        // The frame is 40 ms rounded down to an even count, with a minimum of 16, so the hop is
        // exactly half. At 48 kHz that gives frame 1920, hop 960 and search 576.
        _frame = Math.Max(16, (int)(sampleRate * 0.04) & ~1);
        _hop = _frame / 2;
        _search = (int)(sampleRate * 0.012);
        _window = new float[_frame];
        for (int i = 0; i < _frame; i++)
            _window[i] = (float)(0.5 - 0.5 * Math.Cos(2 * Math.PI * i / _frame));
        // Leaves room for several frames plus a search margin on both sides; Fill compacts the
        // buffer only when a request would go past this.
        _capacity = _frame * 6 + _search * 4;
        _input = new float[_capacity * channels];
        _mono = new float[_capacity];
        _accumulator = new float[_frame * channels];
        Reset();
    }

    public double Speed
    {
        get => _speed;
        set => _speed = Math.Clamp(value, MinSpeed, MaxSpeed);
    }

    public double InputPosition { get; private set; }

    public void Reset()
    {
        _bufferStart = _filledTo = 0;
        _previous = 0;
        _nominal = 0;
        _first = true;
        _hasReady = false;
        _readyOffset = 0;
        InputPosition = 0;
        Array.Clear(_accumulator);
    }

    public void Render(Span<float> output, IStretchSource source)
    {
        int frames = output.Length / _channels;
        int written = 0;
        while (written < frames)
        {
            if (!_hasReady) ProduceFrame(source);
            // Only the first hop of the accumulator is finished; its second half still waits for
            // the next frame's overlap.
            int count = Math.Min(_hop - _readyOffset, frames - written);
            for (int f = 0; f < count; f++)
                for (int c = 0; c < _channels; c++)
                    output[(written + f) * _channels + c] = _accumulator[(_readyOffset + f) * _channels + c];
            // Input advances by speed frames per output frame: 480 output frames at speed 2 move
            // the position by 960.
            written += count; _readyOffset += count; InputPosition += count * _speed;
            if (_readyOffset == _hop)
            {
                // Moves the unfinished second half down and clears the upper half so the next
                // frame can add into it.
                Array.Copy(_accumulator, _hop * _channels, _accumulator, 0, _hop * _channels);
                Array.Clear(_accumulator, _hop * _channels, _hop * _channels);
                _readyOffset = 0;
                _hasReady = false;
            }
        }
    }

    private void ProduceFrame(IStretchSource source)
    {
        long nominal = (long)Math.Round(_nominal);
        Fill(source, nominal + _search + _frame);

        // The first frame starts at 0 with no search. Each later frame searches for the input that
        // best continues the previous frame, one hop after that frame's start.
        long chosen = _first ? 0 : BestMatch(_previous + _hop, nominal);
        int position = (int)(chosen - _bufferStart);
        for (int f = 0; f < _frame; f++)
        {
            // The first frame's leading half has no earlier frame to overlap, so it uses weight 1
            // instead of the rising half of the window.
            float w = _first && f < _hop ? 1 : _window[f];
            int sampleBase = (position + f) * _channels;
            int outBase = f * _channels;
            for (int c = 0; c < _channels; c++)
                _accumulator[outBase + c] += _input[sampleBase + c] * w;
        }

        _first = false;
        _previous = chosen;
        _nominal += _hop * _speed;
        _hasReady = true;
    }

    private long BestMatch(long continuation, long nominal)
    {
        long min = Math.Max(_bufferStart, nominal - _search);
        // Keeps each candidate's whole frame inside the filled data and within the search distance
        // of nominal; max is never allowed below min.
        long max = Math.Max(min, Math.Min(_filledTo - _frame, nominal + _search));
        if (nominal < min) nominal = min;
        if (nominal > max) nominal = max;

        double best = double.NegativeInfinity;
        // The coarse pass tries every third candidate and scores every second sample. The pass
        // below then refines ±3 around the winner, sample by sample.
        for (long candidate = min; candidate <= max; candidate += CoarseStep)
        {
            double score = Score(continuation, candidate, 2);
            if (score > best) { best = score; nominal = candidate; }
        }

        long center = nominal;
        best = double.NegativeInfinity;
        for (long candidate = Math.Max(min, center - CoarseStep); candidate <= Math.Min(max, center + CoarseStep); candidate++)
        {
            double score = Score(continuation, candidate, 1);
            if (score > best) { best = score; nominal = candidate; }
        }

        return nominal;
    }

    private double Score(long a, long b, int step)
    {
        int sa = (int)(a - _bufferStart), sb = (int)(b - _bufferStart);
        // Only the candidate's energy normalizes the score, and the tiny constant avoids dividing
        // by zero on silence. Summing channels instead of averaging scales every score by the same
        // factor, so the winner does not change.
        double sum = 0, energy = 1e-9;
        for (int i = 0; i < _hop; i += step)
        {
            float y = _mono[sb + i];
            sum += _mono[sa + i] * y;
            energy += y * y;
        }
        return sum / Math.Sqrt(energy);
    }

    private void Fill(IStretchSource source, long until)
    {
        // Keeps data from the previous frame's start, which Score needs for the continuation, and
        // from the earliest search position.
        long oldestUseful = Math.Max(0, Math.Min(_previous, (long)Math.Round(_nominal) - _search));
        int discard = (int)Math.Min(oldestUseful - _bufferStart, _filledTo - _bufferStart);
        // Compaction runs only when the requested end would not fit after _bufferStart.
        if (discard > 0 && until - _bufferStart > _capacity)
        {
            int retained = (int)(_filledTo - _bufferStart) - discard;
            Array.Copy(_input, discard * _channels, _input, 0, retained * _channels);
            Array.Copy(_mono, discard, _mono, 0, retained);
            _bufferStart += discard;
        }

        // Reads no more than the remaining capacity can hold.
        int needed = (int)Math.Min(until - _filledTo, _capacity - (_filledTo - _bufferStart));
        if (needed <= 0) return;
        int start = (int)(_filledTo - _bufferStart);
        Span<float> block = _input.AsSpan(start * _channels, needed * _channels);
        source.Read(block);
        for (int f = 0; f < needed; f++)
        {
            float mono = 0;
            for (int c = 0; c < _channels; c++) mono += block[f * _channels + c];
            _mono[start + f] = mono;
        }
        _filledTo += needed;
    }
}
