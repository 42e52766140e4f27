/*
 * Tests the speaker diarizer, the merging of its speaker turns and the model store's download, all
 * inside a temporary folder owned by the test class. The diarizer test runs first with no model
 * files, to check that the error names the missing model. It then writes empty files so both
 * stores report available, and checks the turns found in synthetic tones. The download test serves
 * three files from a local HTTP listener: a full model, a 404 and a stalled body. It checks that a
 * model file stays only when the transfer finished.
 */
using System.Net;
using System.Net.Sockets;
using EditorAudio.AI.Diarization;
using EditorAudio.AI.Separation;
using static EditorAudio.Tests.TestAudio;

namespace EditorAudio.Tests.AI;

public class DiarizationTests : IDisposable
{
    private readonly TempFolder _temp = new();

    public void Dispose() => _temp.Dispose();

    /// <summary>
    /// Every store uses the same "models" folder, so a file written through one store's path is
    /// visible to the test.
    /// </summary>
    private OnnxModelStore Store(OnnxModelInfo model) => new(model, _temp.File("models"));

    [Fact]
    public async Task Diarize_needs_both_models_then_follows_the_voices()
    {
        var segmentation = Store(OnnxModels.SpeakerSegmentation);
        var embedding = Store(OnnxModels.SpeakerEmbedding);
        var diarizer = new SherpaSpeakerDiarizer(segmentation, embedding);
        // No model file exists yet, so the call must throw before it reads the audio, and the
        // message must name the segmentation model.
        var missing = await Assert.ThrowsAsync<InvalidOperationException>(() => diarizer.DiarizeAsync([], 0, 0.5f, default));
        Assert.Contains(OnnxModels.SpeakerSegmentation.Name, missing.Message);

        // The folder must exist first; File.WriteAllBytes does not create directories.
        Directory.CreateDirectory(_temp.File("models"));
        File.WriteAllBytes(segmentation.PathOf, []);
        File.WriteAllBytes(embedding.PathOf, []);
        Assert.True(segmentation.IsAvailable && embedding.IsAvailable);

        // Low voice, pause, high voice, pause, low voice again: one second each at 16 kHz.
        const int Rate = SherpaSpeakerDiarizer.SampleRate;
        // Five seconds in all: tones at 150, 600 and 160 Hz fill seconds 0, 2 and 4, and silence
        // fills seconds 1 and 3.
        float[] audio = [.. Sine(150, Rate, Rate), .. new float[Rate], .. Sine(600, Rate, Rate), .. new float[Rate], .. Sine(160, Rate, Rate)];
        // A fixed count of 2 and an open count of 0 must both give the same three turns.
        foreach (int speakers in new[] { 2, 0 })
        {
            var segments = await diarizer.DiarizeAsync(audio, speakers, 0.5f, default);
            // The 150 and 160 Hz tones count as one speaker, numbered 0 because it is heard first.
            Assert.Equal([0, 1, 0], segments.Select(s => s.Speaker));
            Assert.Equal([0.0, 2.0, 4.0], segments.Select(s => Math.Round(s.Start, 1)));
            Assert.Equal(3.0, segments[1].End, 1);
        }
    }

    [Fact]
    public void Merge_joins_close_turns_of_one_speaker_and_renumbers_by_appearance()
    {
        // Sorted by start, speaker 7 has 0–1, 1.2–2 and 4–4.5, and speaker 3 has 5–6. The 0.2 s
        // gap is within maxGap 0.5, so the first two turns join into 0–2, but the 2 s gap before
        // 4.0 does not. Speaker 7 appears first and becomes 0; speaker 3 becomes 1.
        var merged = SherpaSpeakerDiarizer.Merge(
            [new(5.0, 6.0, 3), new(0.0, 1.0, 7), new(1.2, 2.0, 7), new(4.0, 4.5, 7)], maxGap: 0.5);
        Assert.Equal([new SpeakerSegment(0, 2, 0), new SpeakerSegment(4, 4.5, 0), new SpeakerSegment(5, 6, 1)], merged);
    }

    private static (HttpListener Listener, Uri Root) Serve(byte[] model)
    {
        // Port 0 makes the system pick a free loopback port, which is released again for the
        // HttpListener to bind.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                var response = context.Response;
                try
                {
                    // The 404 goes out with no body; continue still runs the finally block, which
                    // closes the response.
                    if (context.Request.Url!.AbsolutePath == "/missing.onnx")
                    {
                        response.StatusCode = 404;
                        continue;
                    }
                    response.ContentLength64 = model.Length;
                    // The stalled path announces the full length but sends only 1024 bytes,
                    // flushes them and then waits, so the client gets some data and then none.
                    bool stall = context.Request.Url.AbsolutePath == "/stall.onnx";
                    await response.OutputStream.WriteAsync(model.AsMemory(0, stall ? 1024 : model.Length));
                    if (stall) await response.OutputStream.FlushAsync();
                    if (stall) await Task.Delay(TimeSpan.FromSeconds(10));
                }
                catch (HttpListenerException) { }
                finally { response.Close(); }
            }
        });
        return (listener, new Uri($"http://127.0.0.1:{port}/"));
    }

    [Fact]
    public async Task Download_puts_the_model_in_place_only_when_complete()
    {
        // 100,000 bytes of seeded noise, so a truncated copy would not compare equal.
        byte[] model = Noise(100_000, 1, seed: 5).Select(f => (byte)(f * 127)).ToArray();
        var (listener, root) = Serve(model);
        using var _ = listener;

        var store = Store(new OnnxModelInfo("Modelo", "model.onnx", new Uri(root, "model.onnx")));
        var progress = new Recorded<double>();
        await store.DownloadAsync(progress, default);
        Assert.True(store.IsAvailable);
        Assert.Equal(model, File.ReadAllBytes(store.PathOf));
        // The store must report progress more than once, and the last report must be exactly 1.0.
        Assert.True(progress.Values.Count > 1);
        Assert.Equal(1.0, progress.Values[^1]);

        var missing = Store(new OnnxModelInfo("Falta", "missing.onnx", new Uri(root, "missing.onnx")));
        await Assert.ThrowsAsync<HttpRequestException>(() => missing.DownloadAsync(null, default));
        Assert.False(missing.IsAvailable);

        using var cancel = new CancellationTokenSource();
        var stalled = Store(new OnnxModelInfo("Parado", "stall.onnx", new Uri(root, "stall.onnx")));
        // The progress callback cancels the token on its first report, while the server is still
        // withholding the rest of the body.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => stalled.DownloadAsync(new Recorded<double>(_ => cancel.Cancel()), cancel.Token));
        Assert.False(stalled.IsAvailable);
        // Neither a partial file nor a final file for the stalled model may remain in the folder.
        Assert.Empty(Directory.GetFiles(_temp.File("models"), "stall*"));
    }
}
