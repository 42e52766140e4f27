using EditorAudio.Core.Audio;
using EditorAudio.Core.Model;
using EditorAudio.Dsp.Effects;

namespace EditorAudio.Engine.Mixing;

/// <summary>
/// Renderiza o projeto inteiro no buffer de saída estéreo: para cada trilha audível,
/// soma os clipes, passa o bus pelo rack de efeitos da trilha e aplica volume/pan.
/// </summary>
public sealed class ProjectMixer
{
    /// <summary>Canais do dispositivo de saída (stereo).</summary>
    public const int OutputChannels = 2;

    private readonly ClipRenderer _clips;     // cache dos racks por clipe
    private readonly EffectChainCache _chains; // cache dos racks por trilha (estado sobrevive entre quadros)
    private readonly float[] _trackBuffer;    // bus da trilha, com capacidade para o pior caso do formato
    private Project? _lastProject;            // poda por referência quando o projeto muda

    /// <summary>Quanto o mixer percorre antes do ponto de início para reconstruir o estado dos efeitos.</summary>
    public const double WarmUpSeconds = 2.0;

    private float[]? _warmUpBuffer; // buffer descartável do aquecimento

    // Quais ids de trilha/clipe continuam existindo no projeto atual: só estes mantêm racks (o resto é podado).
    private readonly HashSet<Guid> _alive = [];

    public ProjectMixer(ISampleStore store, int maxFramesPerChunk = 4096, EffectRegistry? effects = null)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maxFramesPerChunk);
        _clips = new ClipRenderer(store, maxFramesPerChunk, effects);
        _chains = new EffectChainCache(effects);
        // Sized for the stereo worst case: MixTrack clamps channels to 2 and never asks for more
        // than MaxFrames frames, so the bus always fits.
        _trackBuffer = new float[maxFramesPerChunk * OutputChannels];
    }

    // Quantos racks vivos o mixer mantém (trilhas + clipes).
    internal int CachedChains => _chains.Count + _clips.Chains.Count;

    /// <summary>
    /// Ganhos (esquerda, direita) do pan de uma trilha: com pan 0 ambos os canais ficam intactos;
    /// pan negativo atenua o canal direito e pan positivo atenua o esquerdo (±1 silencia o canal oposto).
    /// </summary>
    public static (float Left, float Right) PanGains(float pan) => pan < 0f
        ? (1f, 1f + pan)
        : (1f - pan, 1f);

    /// <summary>Descarta os estados dos efeitos (ex.: troca de registry, padrões novos).</summary>
    public void Reset()
    {
        _chains.Reset();
        _clips.Chains.Reset();
    }

    /// <summary>
    /// Percorre o projeto nos <see cref="WarmUpSeconds"/> anteriores a <paramref name="startFrame"/>,
    /// descartando a saída, para que o estado dos efeitos chegue ao ponto de início já aquecido.
    /// Sem nenhum efeito habilitado não faz nada. Devolve quantos frames foram percorridos.
    /// </summary>
    public long WarmUp(Project project, long startFrame)
    {
        ArgumentNullException.ThrowIfNull(project);
        if (!HasEffects(project))
            return 0; // sem efeito algum, a janela seria descartada — nada a fazer

        // At 48000 Hz the window is 96000 frames. With startFrame 10000, begin is -86000, so the
        // warm-up also reads timeline positions before zero, and the returned count still includes
        // them.
        long begin = startFrame - (long)(WarmUpSeconds * project.SampleRate);
        _warmUpBuffer ??= new float[_clips.MaxFrames * OutputChannels];
        for (long t = begin; t < startFrame; t += _clips.MaxFrames)
        {
            // The last pass is shortened to end exactly at startFrame. For example, 96000 frames
            // in 4096-frame chunks is 23 full chunks plus one of 1792.
            int frames = (int)Math.Min(_clips.MaxFrames, startFrame - t);
            Mix(project, t, _warmUpBuffer.AsSpan(0, frames * OutputChannels));
        }
        return startFrame - begin; // frames percorridos, para o log
    }

    // Algum efeito habilitado (no rack da trilha ou em um clipe dela) — sem nenhum, o aquecimento não faz nada e é pulado.
    private static bool HasEffects(Project project)
    {
        foreach (var track in project.Tracks)
        {
            if (track.Effects.Any(e => e.Enabled) ||
                track.Clips.Any(c => c.Effects.Any(e => e.Enabled)))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Mixa o projeto em <paramref name="output"/> (interleaved estéreo), começando no frame de
    /// timeline <paramref name="timelineFrame"/>. <paramref name="output"/> é zerado antes do mix.
    /// </summary>
    public void Mix(Project project, long timelineFrame, Span<float> output)
    {
        ArgumentNullException.ThrowIfNull(project);
        if (output.Length % OutputChannels != 0)
            throw new ArgumentException("O buffer de saída precisa ser estéreo intercalado.", nameof(output));
        // Pruning runs only when a different Project instance arrives. Tracks or clips removed
        // from the same instance keep their racks until then.
        if (!ReferenceEquals(project, _lastProject))
        {
            PruneChains(project);
            _lastProject = project;
        }
        // Tracks are summed with +=, so anything already in the buffer would leak into the mix.
        output.Clear();

        bool solo = project.HasSoloTrack;
        int totalFrames = output.Length / OutputChannels;
        // Mix por chunk: para cada janela de `chunkFrames`, mixa todas as trilhas audíveis e
        // soma no `output`.
        int chunkFrames = _clips.MaxFrames;
        // Work is split into chunks because the track bus holds at most MaxFrames frames, whatever
        // the size of output.
        for (int framesDone = 0; framesDone < totalFrames; framesDone += chunkFrames)
        {
            int frames = Math.Min(chunkFrames, totalFrames - framesDone);
            var chunkOut = output.Slice(framesDone * OutputChannels, frames * OutputChannels);
            foreach (var track in project.Tracks)
            {
                if (track.IsAudible(solo))
                    MixTrack(project, track, timelineFrame + framesDone, chunkOut, frames);
            }
        }
    }

    // Descarta os racks das trilhas/clipes que sumiram (trilha removida, clipe apagado).
    private void PruneChains(Project project)
    {
        _alive.Clear();
        foreach (var track in project.Tracks)
        {
            _alive.Add(track.Id);
            foreach (var clip in track.Clips)
                _alive.Add(clip.Id);
        }
        _chains.Prune(_alive);
        _clips.Chains.Prune(_alive);
    }

    // Mixa um chunk da trilha em `output` (já fatiado ao offset do chunk).
    private void MixTrack(Project project, Track track, long t0, Span<float> output, int frames)
    {
        // Tracks with more than two channels are mixed as stereo.
        int channels = track.Channels >= 2 ? 2 : 1; // o mixer suporta mono e estéreo por trilha
        var bus = _trackBuffer.AsSpan(0, frames * channels);
        bus.Clear();
        // Latência do rack da trilha: os clipes são lidos adiantados nessa quantidade.
        int depth = _chains.Latency(track, project.SampleRate, channels);

        // Reading ahead by the rack latency makes the processed bus line up with t0 once the rack
        // delays it by depth frames.
        _clips.Render(project, track, t0 + depth, bus, channels);

        // Processing happens in place and feeds a rack whose state persists across calls. Each
        // chunk continues from the previous one, which is why WarmUp walks the frames before the
        // start point.
        _chains.Process(track, project.SampleRate, channels, bus);

        var (panL, panR) = PanGains(track.Pan);
        float gainLeft = track.Gain * panL;
        float gainRight = track.Gain * panR;

        // Volume envelope da trilha (automação): múltiplo de volume ao lado do Track.Gain.
        if (!track.VolumeAutomation.IsDefaultOrEmpty)
        {
            var points = track.VolumeAutomation;
            for (int f = 0; f < frames; f++)
            {
                // The envelope uses t0 + f without depth because the bus is already aligned to t0.
                float volume = ClipGain.Envelope(points, t0 + f);
                float curLeft = gainLeft * volume;
                float curRight = gainRight * volume;
                if (channels == 1)
                {
                    // A mono bus feeds both sides, and the pan takes effect only through the
                    // separate left and right gains.
                    output[2 * f] += bus[f] * curLeft;
                    output[2 * f + 1] += bus[f] * curRight;
                }
                else
                {
                    output[2 * f] += bus[2 * f] * curLeft;
                    output[2 * f + 1] += bus[2 * f + 1] * curRight;
                }
            }
        }
        // Caminho sem automação (mono e estéreo): sem multiplicação extra no laço.
        else if (channels == 1)
        {
            for (int f = 0; f < frames; f++)
            {
                float sample = bus[f];
                output[2 * f] += sample * gainLeft;
                output[2 * f + 1] += sample * gainRight;
            }
        }
        else
        {
            for (int f = 0; f < frames; f++)
            {
                output[2 * f] += bus[2 * f] * gainLeft;
                output[2 * f + 1] += bus[2 * f + 1] * gainRight;
            }
        }
    }
}
