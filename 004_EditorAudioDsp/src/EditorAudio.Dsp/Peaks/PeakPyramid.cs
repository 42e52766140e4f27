using System.Buffers.Binary;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace EditorAudio.Dsp.Peaks;

/// <summary>Uma coluna do índice de picos: mínimo, máximo e soma dos quadrados das amostras.</summary>
public readonly record struct PeakBin(float Min, float Max, float SumSquares);

/// <summary>
/// Índice de picos ("pirâmide" estilo Audacity/WaveSurfer) para desenhar formas de onda de áudios
/// longos sem reler todos os quadros, e calcular pico/RMS por seleção em tempo quase constante.
/// O nível base tem um bin a cada <see cref="BaseBinSize"/> quadros; cada nível seguinte agrega
/// <see cref="LevelFactor"/> bins do anterior.
/// Layout: os bins são intercalados por canal — bin 0 (todos os canais), bin 1, … — de modo que
/// o desenho percorre a memória seguindo o sentido da leitura.
/// </summary>
public sealed class PeakPyramid
{
    public const int BaseBinSize = 256;
    public const int LevelFactor = 4;
    private const int SerializedVersion = 1;

    private readonly PeakBin[][] _levels;

    internal PeakPyramid(int channels, long frames, PeakBin[][] levels)
    {
        Channels = channels;
        Frames = frames;
        _levels = levels;
    }

    public int Channels { get; }
    public long Frames { get; }
    public int LevelCount => _levels.Length;

    /// <summary>Quadros cobertos por cada bin do <paramref name="level"/>.</summary>
    public static long BinSize(int level) => (long)BaseBinSize << (2 * level);

    /// <summary>Número de bins do <paramref name="level"/>.</summary>
    public long BinCount(int level) => _levels[level].Length / Channels;

    /// <summary>Bin <paramref name="bin"/> do canal <paramref name="channel"/> no <paramref name="level"/>.</summary>
    public PeakBin GetBin(int level, long bin, int channel) => _levels[level][(bin * Channels) + channel];

    /// <summary>Nível mais grosso cujo bin não ultrapassa <paramref name="framesPerColumn"/> quadros
    /// — o que garante ao menos um bin por coluna ao desenhar.</summary>
    public int ChooseLevel(double framesPerColumn)
    {
        // Bin sizes grow with level, so the last match is the coarsest. -1 is returned when even
        // base bins (256 frames) are wider than a column.
        var chosen = -1;
        for (var level = 0; level < LevelCount; level++)
        {
            if (BinSize(level) <= framesPerColumn) chosen = level;
        }

        return chosen;
    }

    /// <summary>Serializa o índice. Formato: versão (int32), canais (int32), quadros (int64),
    /// número de níveis (int32) e, por nível, o número de bins (int64) seguido dos bins como
    /// 12 bytes cada (min, max e soma dos quadrados, float32) — já no layout do disco.</summary>
    public byte[] Serialize()
    {
        // The header is 20 bytes (4+4+8+4). Each level adds an 8-byte count plus 12 bytes per
        // entry. For example, one level of 4 entries gives 20+8+48 = 76 bytes.
        var count = 20 + _levels.Sum(l => 8 + l.Length * Unsafe.SizeOf<PeakBin>());
        var blob = new byte[count];
        var span = blob.AsSpan();
        BinaryPrimitives.WriteInt32LittleEndian(span, SerializedVersion);
        BinaryPrimitives.WriteInt32LittleEndian(span[4..], Channels);
        BinaryPrimitives.WriteInt64LittleEndian(span[8..], Frames);
        BinaryPrimitives.WriteInt32LittleEndian(span[16..], _levels.Length);
        var offset = 20;
        foreach (var level in _levels)
        {
            // The count written is the number of array entries, bins × channels, not BinCount.
            BinaryPrimitives.WriteInt64LittleEndian(span[offset..], level.Length);
            offset += 8;
            // PeakBin bytes are copied as laid out in memory. The floats follow the machine's byte
            // order, unlike the little-endian header.
            var bytes = MemoryMarshal.AsBytes(level.AsSpan());
            bytes.CopyTo(span[offset..]);
            offset += bytes.Length;
        }

        return blob;
    }

    /// <summary>Desserializa um índice criado por <see cref="Serialize"/>, ou
    /// <see langword="null"/> se o formato não for reconhecido.</summary>
    public static PeakPyramid? Deserialize(ReadOnlySpan<byte> bytes)
    {
        if (bytes.Length < 20 || BinaryPrimitives.ReadInt32LittleEndian(bytes) != SerializedVersion)
        {
            return null;
        }

        var channels = BinaryPrimitives.ReadInt32LittleEndian(bytes[4..]);
        var frames = BinaryPrimitives.ReadInt64LittleEndian(bytes[8..]);
        var levelCount = BinaryPrimitives.ReadInt32LittleEndian(bytes[16..]);
        // levelCount is limited by the bytes left for 8-byte counts, so a corrupt header cannot
        // request a huge array.
        if (channels < 1 || frames < 0 || levelCount < 0 || levelCount > (bytes.Length - 20) / 8)
        {
            return null;
        }

        var levels = new PeakBin[levelCount][];
        var offset = 20;
        var binSize = Unsafe.SizeOf<PeakBin>();
        for (var level = 0; level < levelCount; level++)
        {
            if (bytes.Length - offset < 8)
            {
                return null;
            }

            var binCount = BinaryPrimitives.ReadInt64LittleEndian(bytes[offset..]);
            offset += 8;
            // binCount must fit in the remaining bytes and be a multiple of channels. That bound
            // also keeps the int cast below in range.
            if (binCount < 0 || binCount > (bytes.Length - offset) / binSize || binCount % channels != 0)
            {
                return null;
            }

            var size = (int)binCount * binSize;
            // ToArray copies, so the pyramid keeps no reference to the input bytes.
            levels[level] = MemoryMarshal.Cast<byte, PeakBin>(bytes.Slice(offset, size)).ToArray();
            offset += size;
        }

        // Bytes after the last level are ignored.
        return new PeakPyramid(channels, frames, levels);
    }

    /// <summary>
    /// Pico e soma dos quadrados do canal <paramref name="channel"/> entre os bins
    /// [<paramref name="firstBin"/>, <paramref name="endBin"/>) do <paramref name="level"/>.
    /// </summary>
    public PeakBin Aggregate(int level, long firstBin, long endBin, int channel)
    {
        var bins = _levels[level];
        var min = float.MaxValue;
        var max = float.MinValue;
        var sum = 0f;
        for (var b = firstBin; b < endBin; b++)
        {
            var bin = bins[(b * Channels) + channel];
            min = Math.Min(min, bin.Min);
            max = Math.Max(max, bin.Max);
            sum += bin.SumSquares;
        }

        return new PeakBin(min, max, sum);
    }
}
