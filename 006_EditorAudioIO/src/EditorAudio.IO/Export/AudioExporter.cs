/*
 * Renders an IAudioReader to a WAV, MP3, M4A or FLAC file on a worker thread. Export wraps the
 * reader in StreamSampleProvider, which pulls float blocks, checks cancellation and reports
 * progress. From there it either writes WAV directly or feeds 16-bit PCM from PcmWaveProvider to a
 * Media Foundation encoder, resampling MP3 and AAC input to 44100 or 48000 Hz first. Media
 * Foundation is started once per process, on the first MP3, AAC or FLAC export. Any exception
 * deletes the output path before it propagates.
 */
using System.Runtime.InteropServices;
using EditorAudio.Core.Audio;
using EditorAudio.Dsp.Conversion;
using NAudio.MediaFoundation;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace EditorAudio.IO.Export;

/// <summary>
/// Pairs an export format with its label and file extension; the three WAV entries share ".wav", so
/// the extension alone does not identify the format.
/// </summary>
public sealed record ExportFormatInfo(ExportFormat Format, string Description, string Extension);

/// <summary>
/// Shared by the metadata dialog (Save As) and the batch export menu: which
/// formats carry tags at all.
/// </summary>
public static class AudioExporter {
    public static IReadOnlyList<ExportFormatInfo> Formats { get; } = [
        new(ExportFormat.Wav16, "WAV 16 bits", ".wav"),
        new(ExportFormat.Wav24, "WAV 24 bits", ".wav"),
        new(ExportFormat.WavFloat32, "WAV 32 bits float", ".wav"),
        new(ExportFormat.Mp3, "MP3", ".mp3"),
        new(ExportFormat.Aac, "M4A (AAC)", ".m4a"),
        new(ExportFormat.Flac, "FLAC", ".flac"),
    ];

    /// <summary>
    /// True for WAV and MP3 only, matching Export, which passes metadata to the WAV writer and the
    /// MP3 tag writer but not to the AAC or FLAC encoders.
    /// </summary>
    public static bool SupportsMetadata(ExportFormat format) =>
        format is not (ExportFormat.Aac or ExportFormat.Flac);

    /// <summary>
    /// Lazy runs MediaFoundationApi.Startup at most once, and its default thread-safe mode makes
    /// concurrent exports wait on that single call; WAV exports never touch it.
    /// </summary>
    private static readonly Lazy<bool> MediaFoundationReady = new(() => {
        MediaFoundationApi.Startup();
        return true;
    });

    /// <summary>
    /// Counted in interleaved float samples, not frames: a 16384-sample block holds 8192 stereo
    /// frames.
    /// </summary>
    private const int BlockSamples = 16384;

    /// <summary>
    /// Task.Run also gets the token, so a token already cancelled before the task starts cancels it
    /// without Export running or any file being touched.
    /// </summary>
    public static Task ExportAsync(
        IAudioReader source, string path, ExportFormat format, int bitrate = 192_000,
        AudioMetadata? metadata = null, IProgress<double>? progress = null,
        CancellationToken cancellationToken = default) =>
        Task.Run(() => Export(source, path, format, bitrate, metadata, progress, cancellationToken), cancellationToken);

    private static void Export(
        IAudioReader source, string path, ExportFormat format, int bitrate,
        AudioMetadata? metadata, IProgress<double>? progress, CancellationToken ct) {
        try {
            // Every branch reads through this one provider, so cancellation and progress behave
            // the same for all formats.
            ISampleProvider samples = new StreamSampleProvider(source, progress, ct);
            switch (format) {
                case ExportFormat.Wav16:
                    WriteWav(samples, path, 16, metadata);
                    break;
                case ExportFormat.Wav24:
                    WriteWav(samples, path, 24, metadata);
                    break;
                case ExportFormat.WavFloat32:
                    WriteWav(samples, path, 32, metadata);
                    break;
                case ExportFormat.Mp3: {
                    _ = MediaFoundationReady.Value;
                    ISampleProvider mp3Samples = ResampleForLossy(samples);
                    MediaFoundationEncoder.EncodeToMp3(new PcmWaveProvider(mp3Samples, 16), path, bitrate);
                    // LAME gapless tag: the frame count at the encoded rate, so the
                    // stream decodes to exactly the edited audio.
                    long padded = (long)Math.Round((double)source.Length
                        * mp3Samples.WaveFormat.SampleRate / source.SampleRate);
                    // The padded length is source.Length scaled by encoded rate over source rate:
                    // 220500 at 22050 Hz encoded at 44100 Hz gives 441000.
                    Mp3Gapless.WriteTag(path, 673, padded, metadata);
                    break;
                }
                case ExportFormat.Aac:
                    _ = MediaFoundationReady.Value;
                    MediaFoundationEncoder.EncodeToAac(
                        new PcmWaveProvider(ResampleForLossy(samples), 16), path, bitrate);
                    break;
                case ExportFormat.Flac:
                    _ = MediaFoundationReady.Value;
                    // FLAC keeps the source rate, with no ResampleForLossy step, and is always
                    // encoded at 16 bits.
                    MediaFoundationEncoder.EncodeToFlac(new PcmWaveProvider(samples, 16), path);
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(format), format, null);
            }
            // Per-block progress follows the read position and can hit 100 before the encoder
            // finishes, so 1.0 is sent only after writing returns.
            progress?.Report(1.0);
        } catch {
            // A cancelled or failed export must not leave a broken file behind.
            TryDelete(path);
            // A bare throw keeps the original exception, so callers still see
            // OperationCanceledException on cancellation.
            throw;
        }
    }

    private static void WriteWav(
        ISampleProvider samples, string path, int bits, AudioMetadata? metadata) {
        // Only this format's rate and channel count reach Rf64WaveWriter; bit depth and the float
        // flag are passed separately.
        WaveFormat format = bits == 32
            ? WaveFormat.CreateIeeeFloatWaveFormat(samples.WaveFormat.SampleRate, samples.WaveFormat.Channels)
            : new WaveFormat(samples.WaveFormat.SampleRate, bits, samples.WaveFormat.Channels);
        using Rf64WaveWriter writer = new(path, format.SampleRate, format.Channels, bits, bits == 32, uint.MaxValue) {
            Metadata = metadata,
        };
        if (bits == 32) {
            // Passthrough: keep the float path bit-exact.
            float[] block = new float[BlockSamples];
            int read;
            // MemoryMarshal.AsBytes reinterprets only the filled part of the block, e.g. 1000
            // floats become 4000 bytes.
            while ((read = samples.Read(block)) > 0) {
                writer.Write(MemoryMarshal.AsBytes(block.AsSpan(0, read)));
            }
            return;
        }
        PcmWaveProvider pcm = new(samples, bits);
        // Sized for exactly BlockSamples samples: 32768 bytes at 16 bits, 49152 at 24 bits.
        byte[] bytes = new byte[BlockSamples * (bits / 8)];
        int bytesRead;
        while ((bytesRead = pcm.Read(bytes)) > 0) {
            writer.Write(bytes.AsSpan(0, bytesRead));
        }
    }

    // Perceptual codecs only accept their own rate set; resample anything else.
    private static ISampleProvider ResampleForLossy(ISampleProvider samples) {
        int rate = samples.WaveFormat.SampleRate;
        if (rate is 44100 or 48000) {
            return samples;
        }
        // Rates divisible by 11025 go to 44100, all others to 48000: 22050 becomes 44100, while
        // 32000 and 96000 become 48000.
        return new WdlResamplingSampleProvider(samples, rate % 11025 == 0 ? 44100 : 48000);
    }

    private static void TryDelete(string path) {
        try {
            // Only IOException and UnauthorizedAccessException are swallowed, so a failed delete
            // does not replace the exception Export rethrows.
            File.Delete(path);
        } catch (IOException) {
        } catch (UnauthorizedAccessException) {
        }
    }

    private sealed class StreamSampleProvider : ISampleProvider {
        private readonly IAudioReader _source;
        private readonly IProgress<double>? _progress;
        private readonly CancellationToken _ct;
        private int _lastPercent;

        public StreamSampleProvider(IAudioReader source, IProgress<double>? progress, CancellationToken ct) {
            _source = source;
            _progress = progress;
            _ct = ct;
            // Starting below any real percent makes the first Read report, even at 0.
            _lastPercent = -1;
            WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(source.SampleRate, source.Channels);
        }

        public WaveFormat WaveFormat { get; }

        public int Read(Span<float> buffer) {
            // Checked once per block, so a cancel takes effect at the next block read.
            _ct.ThrowIfCancellationRequested();
            int total = 0;
            // Keeps reading until the buffer is full, so a short read from the source is not taken
            // as end of stream; only a zero read stops early.
            while (total < buffer.Length) {
                int read = _source.Read(buffer[total..]);
                if (read == 0) {
                    break;
                }
                total += read;
            }
            // A zero-length source reports 100 to avoid dividing by zero; otherwise, e.g.,
            // position 441000 of 882000 gives 50.
            int percent = _source.Length == 0
                ? 100
                : (int)(_source.Position * 100 / _source.Length);
            // Sends one report per whole-percent change, not one per block.
            if (percent != _lastPercent) {
                _lastPercent = percent;
                _progress?.Report(percent / 100.0);
            }
            return total;
        }
    }

    /// <summary>Adapts float samples to the fixed-width PCM that the encoders
    /// and the 16/24-bit WAV writer take.</summary>
    private sealed class PcmWaveProvider : IWaveProvider {
        private readonly ISampleProvider _source;
        private readonly int _bits;
        private readonly SampleConverter _converter = new(true, 12345);
        /// <summary>
        /// Starts empty, grows to the largest request seen and is reused across reads.
        /// </summary>
        private float[] _floats = [];

        public PcmWaveProvider(ISampleProvider source, int bits) {
            _source = source;
            _bits = bits;
            WaveFormat = new WaveFormat(source.WaveFormat.SampleRate, bits, source.WaveFormat.Channels);
        }

        public WaveFormat WaveFormat { get; }

        public int Read(Span<byte> buffer) {
            int bytesPerSample = _bits / 8;
            // Samples are 2 or 3 bytes wide, so trailing bytes of a buffer whose length is not a
            // multiple stay unused.
            int samples = buffer.Length / bytesPerSample;
            if (_floats.Length < samples) {
                _floats = new float[samples];
            }
            int read = _source.Read(_floats.AsSpan(0, samples));
            Span<float> input = _floats.AsSpan(0, read);
            if (_bits == 16) {
                _converter.ToPcm16(input, buffer);
            } else {
                _converter.ToPcm24(input, buffer);
            }
            // Bytes produced are samples read times width; 0 at end of source ends the caller's
            // loop.
            return read * bytesPerSample;
        }
    }
}
