namespace EditorAudio.Dsp.Effects;

/// <summary>Limitador de pico lookahead (estilo Audacity): atua <b>antes</b> do pico para que o
/// sinal nunca ultrapasse o teto — sem o clipping duro que o simples deslocamento de ganho causa.</summary>
public sealed class LimiterEffect : EffectDefinition
{
    public override string Type => "limiter";
    public override string Name => "Limitador";
    public override string Description => "Impede que o sinal ultrapasse o teto. Com antecipação, o ganho desce antes do pico (sem distorção); ao aplicar, o atraso da antecipação é compensado.";

    public override IReadOnlyList<EffectParameter> Parameters { get; } =
    [
        new("ceiling_db", "Teto", -12, 0, -1, "dBFS", false, false),
        new("release_ms", "Liberação", 1, 500, 50, "ms", true, false),
        new("lookahead_ms", "Antecipação", 0, (float)MaxLookaheadMs, 5, "ms", false, false)
    ];

    /// <summary>Maior antecipação permitida (ms) — dimensiona os buffers do limitador.</summary>
    public const double MaxLookaheadMs = 20.0;

    public override IAudioEffect Create(int sampleRate, int channels, IReadOnlyDictionary<string, float> parameters)
    {
        // Buffers are sized once for the largest lookahead, so Configure can change lookahead
        // without reallocating.
        var limiter = new LookaheadLimiter(sampleRate, channels, MaxLookaheadMs);
        limiter.Configure(Get(parameters, "ceiling_db"), Get(parameters, "release_ms"), Get(parameters, "lookahead_ms"));
        return new Adapter(this, limiter);
    }

    private sealed class Adapter : IAudioEffect, IHasLatency
    {
        private readonly LimiterEffect _definition;
        private readonly LookaheadLimiter _limiter;

        public Adapter(LimiterEffect definition, LookaheadLimiter limiter)
        {
            _definition = definition;
            _limiter = limiter;
        }

        public int LatencyFrames => _limiter.LatencyFrames;

        public void SetParameters(IReadOnlyDictionary<string, float> p) => _limiter.Configure(
            _definition.Get(p, "ceiling_db"), _definition.Get(p, "release_ms"), _definition.Get(p, "lookahead_ms"));

        public void Process(Span<float> interleaved) => _limiter.Process(interleaved);
        public void Reset() => _limiter.Reset();
    }
}

/// <summary>Núcleo do limitador lookahead. O ganho desejado <c>g_t</c> faz
/// <c>min(sinal × g)</c> sobre a janela futura valer exatamente o teto (sem sobreamostragem);
/// um mínimo monótono (deque) e a média móvel dessa janela dão, em O(1), <c>G[t]</c> com
/// <c>G[t] ≤ min(g)</c>. Cada saída é a amostra que entrou há <see cref="LatencyFrames"/>
/// quadros, multiplicada pelo ganho suavizado <c>SG[t]</c>: como o suavizador nunca sobe mais
/// rápido que o liberar, o ganho aplicado está sempre abaixo de um suavizado que parte de
/// <c>G</c> agora — e <c>G</c> já desceu na chegada do pico, amostras antes de ele ser tocado.
/// A latência reportada é exatamente esse atraso, que o canal compensa de forma numérica.</summary>
internal sealed class LookaheadLimiter
{
    private readonly int _channels;
    private readonly int _sampleRate;
    private readonly float[] _delay;      // toque de <capacity> quadros (o sinal atrasado)
    private readonly double[] _required;  // g_t de cada quadro no toque (0 < g ≤ 1)
    private readonly int[] _minQueue;     // candidatos a mínimo; os valores ficam não-decrescentes da cabeça ao fim
    private readonly double[] _box;       // contribuição atual de cada quadro para a média móvel
    private readonly int _capacity;
    private double _boxSum;
    private int _write;
    private int _queueHead;
    private int _queueCount;
    private float _ceiling;
    private double _release;
    private double _gain = 1;

    public LookaheadLimiter(int sampleRate, int channels, double maxLookaheadMs)
    {
        _sampleRate = sampleRate;
        _channels = channels;
        // Two spare slots keep the window (latency + 1) below capacity, so the slot leaving the
        // box sum is never the one being written. At 48 kHz, 20 ms gives 960 + 2 = 962.
        _capacity = (int)Math.Ceiling(maxLookaheadMs * 0.001 * sampleRate) + 2;
        _delay = new float[_capacity * channels];
        _required = new double[_capacity];
        _minQueue = new int[_capacity];
        _box = new double[_capacity];
    }

    /// <summary>Atraso (em quadros) entre a entrada e a saída; o canal o expõe e recua a cópia.</summary>
    public int LatencyFrames { get; private set; }

    public void Configure(double ceilingDb, double releaseMs, double lookaheadMs)
    {
        _ceiling = Decibels.ToGain(ceilingDb);
        _release = Math.Exp(-1.0 / (releaseMs * 0.001 * _sampleRate));
        // At 48 kHz, 5 ms gives 240 frames of latency. The clamp keeps it within the preallocated
        // buffers.
        int latency = Math.Clamp((int)Math.Round(lookaheadMs * 0.001 * _sampleRate), 0, _capacity - 2);
        // Ceiling and release changes keep all state; only a latency change empties the buffers.
        if (latency != LatencyFrames)
        {
            LatencyFrames = latency;
            Reset(); // a latência muda o indexamento de tudo — recomeça vazio
        }
    }

    public void Reset()
    {
        Array.Clear(_delay);
        // Unity fill makes the window minimum and the average start at 1, so the first frames pass
        // with unchanged gain.
        Array.Fill(_required, 1);
        Array.Fill(_box, 1);
        // Sum of window entries of 1, so the average is exactly 1 after a reset.
        _boxSum = LatencyFrames + 1; // janela de N+1 quadros, já preenchida com 1
        _write = 0;
        _queueHead = 0;
        _queueCount = 0;
        _gain = 1;
    }

    public void Process(Span<float> interleaved)
    {
        int window = LatencyFrames + 1; // N+1 quadros: chegada e saída na mesma amostra
        for (int pos = 0; pos < interleaved.Length; pos += _channels)
        {
            // Guarda o quadro atual e calcula o ganho necessário sem sobreamostragem.
            float peak = 0;
            for (int ch = 0; ch < _channels; ch++)
            {
                float v = interleaved[pos + ch];
                peak = Math.Max(peak, Math.Abs(v));
                _delay[_write * _channels + ch] = v;
            }
            // Gain that brings this frame exactly to the ceiling. With a ceiling of 0.89 and a
            // peak of 1.78 it is 0.5.
            double need = peak > _ceiling ? _ceiling / peak : 1;
            _required[_write] = need;

            // Janela deslizante de mínimo: empilha e desempilha o que fica para trás.
            PushMin(_write, need);
            // Age 0 is the current frame; entries with age at or above window have left the
            // lookahead span.
            while (_queueCount > 0 && Age(_minQueue[_queueHead]) >= window)
            {
                // The head wraps by capacity; the queue holds at most window entries, which is
                // fewer than capacity.
                _queueHead = (_queueHead + 1) % _capacity;
                _queueCount--;
            }
            // The queue is never empty here because the current slot was just pushed.
            double target = _required[_minQueue[_queueHead]];

            // Soma deslizante: substitui a contribuição mais antiga da janela.
            _boxSum += target - _box[((_write - window) % _capacity + _capacity) % _capacity];
            _box[_write] = target;
            double cap = _boxSum / window;

            // Suavização assimétrica: instantânea na descida, com o liberar na subida.
            _gain = cap < _gain ? cap : cap + _release * (_gain - cap);

            // Saída: o quadro de LatencyFrames atrás, ajustado ao ganho.
            int emit = (((_write - LatencyFrames) % _capacity) + _capacity) % _capacity;
            for (int ch = 0; ch < _channels; ch++)
            {
                float v = _delay[emit * _channels + ch] * (float)_gain;
                // The clamp bounds every output sample to the ceiling whatever the smoothed gain
                // is.
                interleaved[pos + ch] = Math.Clamp(v, -_ceiling, _ceiling);
            }

            // Advances only after output; Age and the box index both assume _write still points at
            // the current frame above.
            _write = (_write + 1) % _capacity;
        }
    }

    /// <summary>Há quantos quadros o slot foi tocado (0 = o atual).</summary>
    private int Age(int slot) => ((_write - slot) % _capacity + _capacity) % _capacity;

    /// <summary>Mantém a deque não-decrescente: descarta o que o novo já cobre (nunca é mínimo de novo).</summary>
    private void PushMin(int slot, double need)
    {
        // Equal values are dropped as well, keeping the newer slot, which stays in the window
        // longer.
        while (_queueCount > 0 && _required[_minQueue[(_queueHead + _queueCount - 1) % _capacity]] >= need)
            _queueCount--;
        _minQueue[(_queueHead + _queueCount) % _capacity] = slot;
        _queueCount++;
    }
}
