/*
 * Streams PCM or float sample bytes into a WAVE file whose header is written lazily, on the first
 * Write or else at Dispose, so Metadata must be set before any data. The header reserves a JUNK
 * chunk the size of ds64. Dispose pads odd data and seeks back to fill in the RIFF and data sizes.
 * When the data passes the threshold or the file outgrows 32 bits, it writes RF64 with 0xFFFFFFFF
 * placeholders and turns JUNK into ds64.
 */
using System.Buffers.Binary;
using System.Text;

namespace EditorAudio.IO.Export;

/// <summary>
/// A RIFF/WAVE writer (PCM or IEEE float, with the metadata's text tags in <c>LIST</c>/<c>INFO</c>)
/// that turns the file into RF64 once the data passes <c>rf64Threshold</c> bytes: the <c>JUNK</c>
/// chunk reserved after the header becomes the <c>ds64</c> chunk holding the 64-bit sizes.
/// </summary>
public sealed class Rf64WaveWriter : IDisposable {
    /// <summary>
    /// Body size of ds64, three 64-bit values plus four more bytes; JUNK reserves exactly this much
    /// so ds64 can replace it in place.
    /// </summary>
    private const int Ds64Size = 28;

    private readonly FileStream _stream;
    private readonly int _sampleRate, _channels, _bits;
    private readonly bool _isFloat;
    private readonly long _threshold;
    /// <summary>
    /// Holds -1 until the header is out, then the offset of the first sample byte, with the data
    /// size field in the four bytes before it.
    /// </summary>
    private long _dataStart = -1;
    private long _dataLength;

    public Rf64WaveWriter(string path, int sampleRate, int channels, int bits, bool isFloat, long rf64Threshold) {
        _sampleRate = sampleRate;
        _channels = channels;
        _bits = bits;
        _isFloat = isFloat;
        _threshold = rf64Threshold;
        _stream = new FileStream(path, FileMode.Create, FileAccess.ReadWrite);
    }

    /// <summary>Tags written to <c>LIST</c>/<c>INFO</c>; set before the first <see cref="Write"/>.</summary>
    public AudioMetadata? Metadata { get; init; }

    public void Write(ReadOnlySpan<byte> data) {
        WriteHeader();
        _stream.Write(data);
        _dataLength += data.Length;
    }

    public void Dispose() {
        WriteHeader();
        // RIFF chunks are word-aligned, so odd data gets one pad byte, which is counted in the
        // RIFF size but not in the data length.
        if (_dataLength % 2 == 1) {
            _stream.WriteByte(0);
        }
        long riffSize = _stream.Length - 8;
        bool rf64 = _dataLength > _threshold || riffSize > uint.MaxValue;
        Span<byte> field = stackalloc byte[4];

        _stream.Position = 0;
        _stream.Write(Encoding.ASCII.GetBytes(rf64 ? "RF64" : "RIFF"));
        BinaryPrimitives.WriteUInt32LittleEndian(field, rf64 ? uint.MaxValue : (uint)riffSize);
        _stream.Write(field);
        if (rf64) {
            Span<byte> ds64 = stackalloc byte[8 + Ds64Size];
            Encoding.ASCII.GetBytes("ds64", ds64);
            BinaryPrimitives.WriteInt32LittleEndian(ds64[4..], Ds64Size);
            BinaryPrimitives.WriteInt64LittleEndian(ds64[8..], riffSize);
            BinaryPrimitives.WriteInt64LittleEndian(ds64[16..], _dataLength);
            // The sample count is in frames: 1000 bytes of 16-bit stereo give 250.
            BinaryPrimitives.WriteInt64LittleEndian(ds64[24..], _dataLength / (_channels * (_bits / 8)));
            // Offset 12 is the JUNK chunk right after "WAVE", so its id and size are overwritten
            // by ds64's.
            _stream.Position = 12;
            _stream.Write(ds64);
        }
        BinaryPrimitives.WriteUInt32LittleEndian(field, rf64 ? uint.MaxValue : (uint)_dataLength);
        _stream.Position = _dataStart - 4;
        _stream.Write(field);
        _stream.Dispose();
    }

    private void WriteHeader() {
        if (_dataStart >= 0) {
            return;
        }
        using MemoryStream header = new();
        using BinaryWriter writer = new(header, Encoding.ASCII);
        writer.Write("RIFF"u8);
        writer.Write(0u);
        writer.Write("WAVE"u8);
        writer.Write("JUNK"u8);
        writer.Write(Ds64Size);
        writer.Write(new byte[Ds64Size]);

        writer.Write("fmt "u8);
        // The float format carries the 2-byte cbSize extension, written as zero below, which makes
        // the chunk 18 bytes.
        writer.Write(_isFloat ? 18 : 16);
        writer.Write((short)(_isFloat ? 3 : 1));
        writer.Write((short)_channels);
        writer.Write(_sampleRate);
        // Byte rate and block align: 48000 Hz stereo at 24 bits gives 288000 and 6.
        writer.Write(_sampleRate * _channels * (_bits / 8));
        writer.Write((short)(_channels * (_bits / 8)));
        writer.Write((short)_bits);
        if (_isFloat) {
            writer.Write((short)0);
        }

        byte[] info = Info(Metadata);
        if (info.Length > 0) {
            writer.Write("LIST"u8);
            // The LIST size counts the "INFO" id as well as the subchunks.
            writer.Write(info.Length + 4);
            writer.Write("INFO"u8);
            writer.Write(info);
        }

        writer.Write("data"u8);
        // This placeholder is filled in by Dispose through _dataStart - 4.
        writer.Write(0u);
        writer.Flush();
        header.WriteTo(_stream);
        _dataStart = _stream.Position;
    }

    private static byte[] Info(AudioMetadata? metadata) {
        if (metadata is null) {
            return [];
        }
        using MemoryStream info = new();
        foreach ((string id, string text) in new[] {
            ("INAM", metadata.Title), ("IART", metadata.Artist), ("IPRD", metadata.Album),
            ("ICRD", metadata.Year), ("ICMT", metadata.Comment),
        }) {
            if (text.Length == 0) {
                continue;
            }
            // Each value is UTF-8 with its NUL terminator counted in the size, then padded to an
            // even length.
            byte[] value = Encoding.UTF8.GetBytes(text + "\0");
            info.Write(Encoding.ASCII.GetBytes(id));
            info.Write(BitConverter.GetBytes(value.Length));
            info.Write(value);
            if (value.Length % 2 == 1) {
                info.WriteByte(0);
            }
        }
        return info.ToArray();
    }
}
