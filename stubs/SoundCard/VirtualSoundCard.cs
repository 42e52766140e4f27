// Stand-in for a sound card (the real output is WASAPI, Windows only): it mixes nothing, it only
// pulls the renderer at the pace of real time and keeps what it was handed.
using System.Diagnostics;
using EditorAudio.Engine.Output;

namespace EditorAudio.SoundCard;

/// <summary>An output factory with one default device, the virtual sound card.</summary>
public sealed class VirtualSoundCard : IAudioOutputFactory
{
    public const string DeviceId = "virtual";

    private readonly List<VirtualAudioOutput> _outputs = [];

    /// <summary>Every output created so far, oldest first.</summary>
    public IReadOnlyList<VirtualAudioOutput> Outputs
    {
        get { lock (_outputs) return [.. _outputs]; }
    }

    public IReadOnlyList<AudioDeviceInfo> GetOutputDevices() => [new AudioDeviceInfo(DeviceId, "Placa de som virtual", true)];

    public IAudioOutput Create(string? deviceId)
    {
        var output = new VirtualAudioOutput();
        lock (_outputs) _outputs.Add(output);
        return output;
    }
}

/// <summary>Pulls 10 ms blocks on its own thread, one per 10 ms of wall time, and records them.</summary>
public sealed class VirtualAudioOutput : IAudioOutput
{
    private readonly List<float> _played = [];
    private Thread? _thread;
    private volatile bool _running;

    public TimeSpan Latency { get; } = TimeSpan.FromMilliseconds(20);

    public int SampleRate { get; private set; }

    public int Channels { get; private set; }

    /// <summary>The interleaved samples pulled so far.</summary>
    public float[] Played()
    {
        lock (_played) return [.. _played];
    }

    public void Start(IAudioRenderer renderer, int sampleRate, int channels)
    {
        ArgumentNullException.ThrowIfNull(renderer);
        if (_thread is not null)
        {
            throw new InvalidOperationException("Saída já iniciada.");
        }

        SampleRate = sampleRate;
        Channels = channels;
        _running = true;
        _thread = new Thread(() => Pull(renderer, sampleRate / 100)) { IsBackground = true, Name = "Placa de som virtual" };
        _thread.Start();
    }

    private void Pull(IAudioRenderer renderer, int blockFrames)
    {
        var block = new float[blockFrames * Channels];
        var clock = Stopwatch.StartNew();
        var blockTime = TimeSpan.FromSeconds(blockFrames / (double)SampleRate);
        for (long pulled = 0; _running; pulled++)
        {
            // The device's buffer stays one latency ahead of what is heard.
            TimeSpan due = blockTime * pulled - Latency;
            if (due > clock.Elapsed)
            {
                Thread.Sleep(due - clock.Elapsed);
            }

            renderer.Render(block);
            lock (_played) _played.AddRange(block);
        }
    }

    public void Stop()
    {
        _running = false;
        if (_thread is not null && _thread != Thread.CurrentThread)
        {
            _thread.Join();
        }
        _thread = null;
    }

    public void Dispose() => Stop();
}
