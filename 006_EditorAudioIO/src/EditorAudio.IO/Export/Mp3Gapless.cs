/*
 * Rewrites an encoded MP3 so it opens with a fresh ID3v2.4 tag and a LAME Info frame carrying
 * encoder delay and end padding, and reads those values back. Both directions skip one leading ID3
 * tag, parse Layer III headers with FrameAt and look for an Info or Xing tag in the first frame
 * with InfoOffset. WriteTag counts the audio frames to derive the padding before writing.
 * TryReadTag falls back to an iTunSMPB comment inside the ID3 tag.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Text;

namespace EditorAudio.IO.Export;

/// <summary>
/// Gapless playback information for MP3: the LAME <c>Info</c> frame (encoder delay and end
/// padding, so the stream decodes to exactly the encoded audio) and an ID3v2.4 tag with the
/// metadata. Readers also take iTunes' <c>iTunSMPB</c> comment.
/// </summary>
public static class Mp3Gapless {
    private static readonly int[] Mpeg1Bitrates = [0, 32, 40, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320];
    private static readonly int[] Mpeg2Bitrates = [0, 8, 16, 24, 32, 40, 48, 56, 64, 80, 96, 112, 128, 144, 160];
    private static readonly int[][] SampleRates = [[11025, 12000, 8000], [], [22050, 24000, 16000], [44100, 48000, 32000]];
    private const int LameSize = 36;

    /// <summary>
    /// Rewrites the just-encoded MP3 at <paramref name="path"/> with an ID3v2 tag and a LAME Info
    /// frame saying that <paramref name="encoderDelay"/> samples lead the
    /// <paramref name="contentFrames"/> frames of real audio.
    /// </summary>
    public static void WriteTag(string path, int encoderDelay, long contentFrames, AudioMetadata? metadata) {
        byte[] file = File.ReadAllBytes(path);
        int start = SkipId3(file);
        if (FrameAt(file, start) is not { } first) {
            throw new InvalidDataException("O arquivo não é um fluxo MP3.");
        }
        if (InfoOffset(file, start, first) is not null) {
            // Skipping an Info frame already present keeps it out of both the frame count and the
            // copied audio, so rewriting a tagged file does not stack two Info frames.
            start += first.Length; // an Info frame already there is replaced
        }

        int frames = 0;
        // Counting stops at the first position that does not hold a whole Layer III frame, such as
        // a trailing tag, but the final write still copies those bytes.
        for (int at = start; FrameAt(file, at) is { } frame; at += frame.Length) {
            frames++;
        }
        // Padding is the decoded samples left over after delay and content, held to the 12 bits
        // the LAME field has. For example, 100 MPEG-1 frames give 115200 samples, and with delay
        // 576 and 113000 content frames the padding is 1624.
        long padding = Math.Clamp((long)frames * first.SamplesPerFrame - encoderDelay - contentFrames, 0, 0xFFF);

        using FileStream output = new(path, FileMode.Create, FileAccess.Write);
        // The whole file is already in memory because FileMode.Create truncated it on opening. The
        // output is the new tag, the Info frame, then every byte from start. With null metadata no
        // tag is written, and any old one is dropped.
        output.Write(Id3(metadata));
        output.Write(InfoFrame(file, first, frames, file.Length - start, Math.Clamp(encoderDelay, 0, 0xFFF), (int)padding));
        output.Write(file.AsSpan(start));
    }

    /// <summary>The encoder delay and content length from the LAME tag or an iTunSMPB comment; null if neither.</summary>
    public static (int Delay, long Content)? TryReadTag(string path) {
        byte[] file = File.ReadAllBytes(path);
        int start = SkipId3(file);
        if (FrameAt(file, start) is { } first && InfoOffset(file, start, first) is int info) {
            // Flag bits 1, 2, 4 and 8 mark the optional frame count, byte count, 100-byte table
            // and 4-byte quality fields, and together they decide where the LAME data begins.
            int flags = BinaryPrimitives.ReadInt32BigEndian(file.AsSpan(info + 4));
            int frames = (flags & 1) != 0 ? BinaryPrimitives.ReadInt32BigEndian(file.AsSpan(info + 8)) : 0;
            int lame = info + 8 + ((flags & 1) != 0 ? 4 : 0) + ((flags & 2) != 0 ? 4 : 0)
                + ((flags & 4) != 0 ? 100 : 0) + ((flags & 8) != 0 ? 4 : 0);
            if ((flags & 1) != 0 && lame + LameSize <= start + first.Length) {
                // Delay and padding are two 12-bit values packed into three bytes: 0x24 0x06 0x58
                // gives delay 576 and padding 1624.
                int delay = (file[lame + 21] << 4) | (file[lame + 22] >> 4);
                int padding = ((file[lame + 22] & 0x0F) << 8) | file[lame + 23];
                return (delay, (long)frames * first.SamplesPerFrame - delay - padding);
            }
        }
        return ITunSmpb(file);
    }

    private readonly record struct Frame(byte[] Header, int Length, int SamplesPerFrame, int SideInfo, bool Crc);

    private static Frame? FrameAt(byte[] file, int at) {
        if (at + 4 > file.Length || file[at] != 0xFF || (file[at + 1] & 0xE0) != 0xE0) {
            return null;
        }
        int version = (file[at + 1] >> 3) & 3, layer = (file[at + 1] >> 1) & 3;
        int bitrateIndex = file[at + 2] >> 4, rateIndex = (file[at + 2] >> 2) & 3;
        if (version == 1 || layer != 1 || bitrateIndex is 0 or 15 || rateIndex == 3) {
            return null; // Layer III only
        }
        bool mpeg1 = version == 3, mono = file[at + 3] >> 6 == 3;
        // Adds one byte when the header's padding bit (bit 1 of byte 2) is set; a frame running
        // past the end of the file is rejected.
        int length = Length(version, bitrateIndex, rateIndex) + ((file[at + 2] >> 1) & 1);
        if (at + length > file.Length) {
            return null;
        }
        // Side info is 32 bytes for MPEG-1 stereo and 17 for MPEG-1 mono, or 17 and 9 for the
        // other versions. A clear protection bit means a 2-byte CRC follows the header.
        return new Frame(file[at..(at + 4)], length, mpeg1 ? 1152 : 576,
            mpeg1 ? (mono ? 17 : 32) : (mono ? 9 : 17), (file[at + 1] & 1) == 0);
    }

    private static int Length(int version, int bitrateIndex, int rateIndex) {
        int bitrate = (version == 3 ? Mpeg1Bitrates : Mpeg2Bitrates)[bitrateIndex] * 1000;
        // Frame bytes are 144 (MPEG-1) or 72 times the bit rate divided by the sample rate,
        // rounded down: 128 kbps at 44100 Hz gives 417.
        return (version == 3 ? 144 : 72) * bitrate / SampleRates[version][rateIndex];
    }

    private static int? InfoOffset(byte[] file, int at, Frame frame) {
        int offset = at + 4 + (frame.Crc ? 2 : 0) + frame.SideInfo;
        if (offset + 8 > at + frame.Length) {
            return null;
        }
        string id = Encoding.ASCII.GetString(file, offset, 4);
        return id is "Info" or "Xing" ? offset : null;
    }

    private static byte[] InfoFrame(byte[] file, Frame first, int frames, long bytes, int delay, int padding) {
        int version = (first.Header[1] >> 3) & 3, rateIndex = (first.Header[2] >> 2) & 3;
        int tag = 4 + first.SideInfo + 16 + LameSize;
        int bitrateIndex = 1;
        // Chooses the smallest bit rate whose frame holds the header, side info, 16 tag bytes and
        // the LAME data. At MPEG-1 44100 Hz stereo, the 88 bytes needed fit in the 104-byte 32
        // kbps frame.
        while (Length(version, bitrateIndex, rateIndex) < tag) {
            bitrateIndex++;
        }
        byte[] frame = new byte[Length(version, bitrateIndex, rateIndex)];
        first.Header.CopyTo(frame, 0);
        frame[1] |= 1; // no CRC
        // Keeps the sample rate and bit 0 of the first header but leaves the padding bit clear, so
        // the frame is exactly the length allocated.
        frame[2] = (byte)((bitrateIndex << 4) | (rateIndex << 2) | (first.Header[2] & 1));

        Span<byte> info = frame.AsSpan(4 + first.SideInfo);
        Encoding.ASCII.GetBytes("Info", info);
        BinaryPrimitives.WriteInt32BigEndian(info[4..], 3); // frames and bytes follow
        BinaryPrimitives.WriteInt32BigEndian(info[8..], frames);
        BinaryPrimitives.WriteInt32BigEndian(info[12..], (int)Math.Min(int.MaxValue, bytes + frame.Length));
        Span<byte> lame = info[16..];
        Encoding.ASCII.GetBytes("LAME3.100", lame);
        lame[21] = (byte)(delay >> 4);
        lame[22] = (byte)(((delay & 0x0F) << 4) | (padding >> 8));
        lame[23] = (byte)padding;
        return frame;
    }

    private static int SkipId3(byte[] file) {
        if (file.Length < 10 || file[0] != 'I' || file[1] != 'D' || file[2] != '3') {
            return 0;
        }
        int size = SyncSafe(file.AsSpan(6));
        // The stored size is sync-safe and leaves out the 10-byte header and, when flag 0x10 is
        // set, a 10-byte footer; only one leading tag is skipped.
        return 10 + size + ((file[5] & 0x10) != 0 ? 10 : 0);
    }

    private static int SyncSafe(ReadOnlySpan<byte> b) => (b[0] << 21) | (b[1] << 14) | (b[2] << 7) | b[3];

    private static (int Delay, long Content)? ITunSmpb(byte[] file) {
        int end = SkipId3(file);
        if (end == 0) {
            return null;
        }
        int major = file[3];
        // Walks the frames of the leading tag. Version 4 frame sizes are sync-safe and earlier
        // ones plain big-endian, and a zero or overlong size ends the walk.
        for (int at = 10; at + 10 <= end;) {
            string id = Encoding.ASCII.GetString(file, at, 4);
            int size = major >= 4 ? SyncSafe(file.AsSpan(at + 4)) : BinaryPrimitives.ReadInt32BigEndian(file.AsSpan(at + 4));
            if (size <= 0 || at + 10 + size > end) {
                break;
            }
            if (id == "COMM") {
                // encoding, language, description NUL, text
                byte[] body = file[(at + 10)..(at + 10 + size)];
                // Skips the encoding byte and the three-byte language, then splits the description
                // from the text at the first NUL.
                string[] parts = Encoding.Latin1.GetString(body, 4, body.Length - 4).Split('\0', 2);
                if (parts.Length == 2 && parts[0] == "iTunSMPB") {
                    // The text is hex fields: the second is the encoder delay and the fourth the
                    // content sample count.
                    string[] fields = parts[1].Trim('\0', ' ').Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    if (fields.Length >= 4
                        && int.TryParse(fields[1], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int delay)
                        && long.TryParse(fields[3], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out long content)) {
                        return (delay, content);
                    }
                }
            }
            at += 10 + size;
        }
        return null;
    }

    private static byte[] Id3(AudioMetadata? metadata) {
        if (metadata is null) {
            return [];
        }
        using MemoryStream frames = new();
        void Frame(string id, byte[] body) => frames.Write(Id3Frame(id, body));
        byte[] Text(string text) => [3, .. Encoding.UTF8.GetBytes(text)];

        foreach ((string id, string text) in new[] {
            ("TIT2", metadata.Title), ("TPE1", metadata.Artist), ("TALB", metadata.Album), ("TDRC", metadata.Year),
        }) {
            if (text.Length > 0) {
                Frame(id, Text(text));
            }
        }
        if (metadata.Comment.Length > 0) {
            Frame("COMM", [3, .. "und"u8, 0, .. Encoding.UTF8.GetBytes(metadata.Comment)]);
        }
        if (metadata.Cover is { } cover) {
            // The picture frame holds a Latin-1 MIME type (image/jpeg when unset), picture type 3,
            // an empty description, then the image bytes.
            Frame("APIC", [0, .. Encoding.Latin1.GetBytes(metadata.CoverMimeType ?? "image/jpeg"), 0, 3, 0, .. cover]);
        }
        if (metadata.Chapters.Count > 0) {
            // The table of contents starts with element id "toc", flag byte 3 and the entry count
            // in a single byte; each chapter's element id is appended below.
            List<byte> toc = [.. "toc"u8, 0, 3, (byte)metadata.Chapters.Count];
            for (int i = 0; i < metadata.Chapters.Count; i++) {
                Chapter chapter = metadata.Chapters[i];
                byte[] element = Encoding.ASCII.GetBytes($"ch{i}\0");
                toc.AddRange(element);
                byte[] times = new byte[16];
                BinaryPrimitives.WriteUInt32BigEndian(times, (uint)chapter.Start.TotalMilliseconds);
                BinaryPrimitives.WriteUInt32BigEndian(times.AsSpan(4), (uint)chapter.End.TotalMilliseconds);
                BinaryPrimitives.WriteUInt64BigEndian(times.AsSpan(8), ulong.MaxValue); // no byte offsets
                Frame("CHAP", [.. element, .. times, .. Id3Frame("TIT2", Text(chapter.Title))]);
            }
            Frame("CTOC", [.. toc]);
        }

        byte[] body = frames.ToArray();
        return [.. "ID3"u8, 4, 0, 0, .. SyncSafeBytes(body.Length), .. body];
    }

    /// <summary>An ID3v2.4 frame: id, sync-safe size, no flags, body.</summary>
    private static byte[] Id3Frame(string id, byte[] body) =>
        [.. Encoding.ASCII.GetBytes(id), .. SyncSafeBytes(body.Length), 0, 0, .. body];

    /// <summary>
    /// Keeps 7 bits per byte so no size byte has its top bit set: 300 becomes 0, 0, 2, 44.
    /// </summary>
    private static byte[] SyncSafeBytes(int size) =>
        [(byte)((size >> 21) & 0x7F), (byte)((size >> 14) & 0x7F), (byte)((size >> 7) & 0x7F), (byte)(size & 0x7F)];
}
