/*
 * Converts float samples into little-endian signed 16- or 24-bit PCM bytes. Quantize scales each
 * sample to full scale, optionally adds dither, then rounds and clamps it. The dither noise comes
 * from a xorshift generator whose state carries over between calls, so dithered output depends on
 * what was converted before.
 */
using System.Buffers.Binary;

namespace EditorAudio.Dsp.Conversion;

public sealed class SampleConverter
{
    private readonly bool _dither;
    private uint _state;

    public SampleConverter(bool dither, int seed = 12345)
    {
        _dither = dither;
        // OR-ing with 1 keeps the xorshift state nonzero, because a zero state would stay zero
        // forever.
        _state = (uint)seed | 1;
    }

    public static int BytesPerSample(int bits) => bits / 8;

    public void ToPcm16(ReadOnlySpan<float> source, Span<byte> destination)
    {
        for (int i = 0; i < source.Length; i++)
        {
            int value = Quantize(source[i], short.MaxValue);
            BinaryPrimitives.WriteInt16LittleEndian(destination[(i * 2)..], (short)value);
        }
    }

    public void ToPcm24(ReadOnlySpan<float> source, Span<byte> destination)
    {
        for (int i = 0; i < source.Length; i++)
        {
            int value = Quantize(source[i], 8388607);
            int offset = i * 3;
            destination[offset] = (byte)value;
            destination[offset + 1] = (byte)(value >> 8);
            // Writes the three low bytes of the two's-complement value, least significant first.
            destination[offset + 2] = (byte)(value >> 16);
        }
    }

    private int Quantize(float sample, int fullScale)
    {
        double scaled = sample * fullScale;
        // The difference of two uniform values in [0, 1] gives triangular noise between -1 and +1
        // LSB.
        if (_dither) scaled += NextUniform() - NextUniform();
        // For example, 1.2 × 32767 = 39320.4 is clamped to 32767. Math.Round sends halves to the
        // even neighbour, so 16383.5 becomes 16384.
        return (int)Math.Clamp(Math.Round(scaled), -fullScale - 1, fullScale);
    }

    private double NextUniform()
    {
        _state ^= _state << 13;
        _state ^= _state >> 17;
        _state ^= _state << 5;
        return _state / (double)uint.MaxValue;
    }
}
