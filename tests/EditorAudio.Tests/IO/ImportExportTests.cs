/*
 * Round-trips audio through the importer, the WAV and RF64 writers, the MP3 gapless tag and label
 * files. Results are read back with NAudio or checked as raw bytes. Sources live in a
 * FileSampleStore in a per-instance temp folder, and Recorded captures progress so the last report
 * can be checked to be 1.0.
 */
using System.Text;
using EditorAudio.Core.Model;
using EditorAudio.Engine.Rendering;
using EditorAudio.IO.Export;
using EditorAudio.IO.Import;
using EditorAudio.IO.Labels;
using EditorAudio.IO.Storage;
using NAudio.Wave;
using static EditorAudio.Tests.TestAudio;

namespace EditorAudio.Tests.IO;

public class ImportExportTests : IDisposable
{
    private readonly TempFolder _temp = new();
    private readonly FileSampleStore _store;

    public ImportExportTests() => _store = new FileSampleStore(_temp.File("store"));

    public void Dispose()
    {
        _store.Dispose();
        _temp.Dispose();
    }

    /// <summary>
    /// Writes 32-bit float WAV, so imported samples can be compared exactly with the input.
    /// </summary>
    internal static string MakeWav(string path, float[] samples, int channels, int rate = 48_000)
    {
        using var writer = new WaveFileWriter(path, WaveFormat.CreateIeeeFloatWaveFormat(rate, channels));
        writer.WriteSamples(samples, 0, samples.Length);
        return path;
    }

    [Fact]
    public async Task Import_decodes_a_wav_into_the_store_with_and_without_resampling()
    {
        float[] tone = Sine(440, 48_000, 48_000, channels: 2);
        string wav = MakeWav(_temp.File("tone.wav"), tone, 2);
        var progress = new Recorded<double>();

        var source = await new AudioImporter(_store).ImportAsync(wav, null, progress);
        Assert.Equal((48_000, 2, 48_000L, "tone"), (source.SampleRate, source.Channels, source.Length, source.Name));
        Assert.Equal(1.0, progress.Values[^1]);
        var back = new float[tone.Length];
        Assert.Equal(48_000, _store.ReadFrames(source.Id, 0, back));
        // Float input at the store's own rate comes back bit for bit, and the peaks built on
        // import show the 0.5 amplitude.
        Assert.Equal(tone, back);
        Assert.Equal(0.5f, _store.GetPeaks(source.Id)!.Aggregate(0, 0, 10, 1).Max, 3);

        var resampled = await new AudioImporter(_store).ImportAsync(wav, 24_000);
        Assert.Equal(24_000, resampled.SampleRate);
        // Resampling one second to 24,000 Hz must land within 100 frames of 24,000.
        Assert.InRange(resampled.Length, 23_900, 24_100);

        string surround = MakeWav(_temp.File("three.wav"), new float[300], 3);
        await Assert.ThrowsAsync<NotSupportedException>(() => new AudioImporter(_store).ImportAsync(surround, null));
    }

    private (Project Project, float[] Samples) ToneProject(int frames)
    {
        float[] samples = Sine(1000, 48_000, frames, 0.5, channels: 2);
        return (Engine.MixingTests.Add(_store, Project.CreateEmpty(48_000), samples, 2), samples);
    }

    /// <summary>
    /// Each tolerance is about two quantisation steps: 1/16,000 against 1/32,768 for 16 bits, and
    /// 1/4,000,000 against 1/8,388,608 for 24 bits. Float output must be exact.
    /// </summary>
    [Theory]
    [InlineData(ExportFormat.Wav16, 1 / 16_000f)]
    [InlineData(ExportFormat.Wav24, 1 / 4_000_000f)]
    [InlineData(ExportFormat.WavFloat32, 0f)]
    public async Task Export_writes_a_wav_with_its_tags(ExportFormat format, float tolerance)
    {
        var (project, samples) = ToneProject(4_800);
        string path = _temp.File("mix.wav");
        var metadata = new AudioMetadata { Title = "Episódio 1", Artist = "Eu" };
        var progress = new Recorded<double>();

        await AudioExporter.ExportAsync(new ProjectRenderer(project, _store, 0, project.Length, 2), path, format, metadata: metadata, progress: progress);

        Assert.Equal(1.0, progress.Values[^1]);
        using (var reader = new WaveFileReader(path))
        {
            Assert.Equal(4_800, reader.SampleCount);
            var back = new float[samples.Length];
            reader.ToSampleProvider().Read(back);
            for (int i = 0; i < samples.Length; i++) Assert.Equal(samples[i], back[i], tolerance);
        }
        string text = Encoding.UTF8.GetString(File.ReadAllBytes(path));
        Assert.Contains("INFO", text);
        // The LIST INFO chunk must carry the title. The \f size byte is 12: the 11 UTF-8 bytes of
        // the title plus its terminating zero.
        Assert.Contains("INAM\f\0\0\0Episódio 1\0", text);
    }

    [Fact]
    public async Task A_cancelled_export_leaves_no_file()
    {
        var (project, _) = ToneProject(480_000);
        string path = _temp.File("cancelled.wav");
        using var cancel = new CancellationTokenSource();
        // Ten seconds of audio leave work unfinished when the first progress report cancels the
        // token. The partial file must then be gone.
        var progress = new Recorded<double>(_ => cancel.Cancel());
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            AudioExporter.ExportAsync(new ProjectRenderer(project, _store, 0, project.Length, 2), path, ExportFormat.Wav16,
                progress: progress, cancellationToken: cancel.Token));
        Assert.False(File.Exists(path));
    }

    [Fact]
    public void Rf64_writer_switches_past_its_threshold()
    {
        string small = _temp.File("small.wav"), large = _temp.File("large.wav");
        // 100 bytes of 16-bit mono are 50 samples. Under a threshold of 1,000 the file stays a
        // plain WAV; under a threshold of 50 it must become RF64.
        using (var writer = new Rf64WaveWriter(small, 8_000, 1, 16, false, 1_000)) writer.Write(new byte[100]);
        using (var writer = new Rf64WaveWriter(large, 8_000, 1, 16, false, 50)) writer.Write(new byte[100]);

        using (var reader = new WaveFileReader(small)) Assert.Equal(50, reader.SampleCount);
        byte[] rf64 = File.ReadAllBytes(large);
        Assert.Equal("RF64", Encoding.ASCII.GetString(rf64, 0, 4));
        // The 32-bit size field holds 0xFFFFFFFF, and ds64 carries the 64-bit sizes: data size 100
        // at offset 28 and sample count 50 at offset 36.
        Assert.Equal(uint.MaxValue, BitConverter.ToUInt32(rf64, 4));
        Assert.Equal("ds64", Encoding.ASCII.GetString(rf64, 12, 4));
        Assert.Equal(100, BitConverter.ToInt64(rf64, 28));
        Assert.Equal(50, BitConverter.ToInt64(rf64, 36));
    }

    private static byte[] MpegFrames(int count)
    {
        // MPEG-1 Layer III, 128 kbit/s, 44.1 kHz, stereo: 417-byte frames of silence.
        var stream = new byte[count * 417];
        // Only the four header bytes of each frame are set; the rest of the frame stays zero.
        for (int i = 0; i < count; i++) new byte[] { 0xFF, 0xFB, 0x90, 0x00 }.CopyTo(stream, i * 417);
        return stream;
    }

    [Fact]
    public void Mp3_gapless_tag_round_trips_and_is_absent_from_a_plain_stream()
    {
        string path = _temp.File("episode.mp3");
        File.WriteAllBytes(path, MpegFrames(10));
        Assert.Null(Mp3Gapless.TryReadTag(path));

        var metadata = new AudioMetadata
        {
            Title = "Episódio", Cover = [1, 2, 3], CoverMimeType = "image/png",
            Chapters = [new Chapter(TimeSpan.Zero, TimeSpan.FromSeconds(1), "Abertura")],
        };
        Mp3Gapless.WriteTag(path, 576, 10 * 1152 - 576 - 100, metadata);
        // Ten frames of 1152 samples are 11,520; removing the 576 leading and 100 trailing samples
        // leaves 10,844.
        Assert.Equal((576, 10L * 1152 - 676), Mp3Gapless.TryReadTag(path));
        byte[] tagged = File.ReadAllBytes(path);
        Assert.Equal("ID3", Encoding.ASCII.GetString(tagged, 0, 3));
        Assert.Contains("CHAP", Encoding.Latin1.GetString(tagged));

        // Tagging again replaces the Info frame instead of stacking a second one.
        Mp3Gapless.WriteTag(path, 1000, 9000, null);
        Assert.Equal((1000, 9000L), Mp3Gapless.TryReadTag(path));
        // The file ends up exactly 104 bytes longer than the 4170 bytes of frames, so nothing from
        // the first tag write is left.
        Assert.Equal(104 + 10 * 417, File.ReadAllBytes(path).Length);
    }

    [Fact]
    public void Label_files_round_trip_skip_metadata_lines_and_reject_bad_lines()
    {
        Label[] labels = [new(Guid.NewGuid(), 0, 48_000, "Abertura"), new(Guid.NewGuid(), 96_000, 96_000, "ponto")];
        string text = LabelFile.Write(labels, 48_000);
        // Positions are written as seconds with six decimals, separated by tabs: 48,000 frames at
        // 48 kHz is 1.000000.
        Assert.StartsWith("0.000000\t1.000000\tAbertura\n", text);

        // Inserting a line that starts with a backslash after every line break checks that such
        // lines are skipped on read.
        var read = LabelFile.Read(text.Replace("\n", "\n\\\t100\t2000\n"), 48_000);
        Assert.Equal(labels.Select(l => (l.Start, l.End, l.Text)), read.Select(l => (l.Start, l.End, l.Text)));

        var error = Assert.Throws<FormatException>(() => LabelFile.Read("1\t2\tok\nabc\t3\n", 48_000));
        // The message names the failing line by its 1-based number.
        Assert.Contains("Linha 2", error.Message);
    }
}
