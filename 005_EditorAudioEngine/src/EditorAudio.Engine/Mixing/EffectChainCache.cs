using System.Collections.Immutable;
using EditorAudio.Core.Model;
using EditorAudio.Dsp.Effects;

namespace EditorAudio.Engine.Mixing;

/// <summary>
/// Owns instantiated effect chains, one per effect-carrying owner (a
/// track or a clip in <see cref="ClipRenderer"/>), and keeps each owner's
/// <see cref="IAudioEffect"/> instances in line with its record's
/// effect list — matched by instance id and type across every edit.
/// </summary>
/// <remarks>
/// <para>
/// <b>Diff, don't wipe.</b> An unchanged effect list is recognised by
/// reference and costs nothing. Otherwise each instance is matched to an
/// existing holder by <see cref="EffectInstance.Id"/> and type, which
/// keeps its processor state and only takes over changed parameters,
/// stored state and the enabled flag; unmatched instances are created
/// fresh and holders no longer used are disposed.
/// </para>
/// <para>
/// <b>Chains are keyed by owner.</b> Several owners may share an
/// <see cref="EffectInstance.Id"/> (a duplicated clip), so the key is the
/// owner's identity (its track's or clip's id).
/// </para>
/// <para>
/// Effects without a definition, or whose definition needs the whole
/// input at once, are skipped, and an effect that fails to instantiate is
/// left out rather than failing playback.
/// </para>
/// </remarks>
internal sealed class EffectChainCache
{
    /// <summary>
    /// When this is null, every Sync returns null, so no effect ever runs.
    /// </summary>
    private EffectRegistry? _registry;

    /// <summary>
    /// Live chains keyed by owner identity (a track's or clip's id). An
    /// owner's entry is dropped as soon as its effect list goes empty, and
    /// owners that no longer exist are removed by <see cref="Prune"/>.
    /// </summary>
    private readonly Dictionary<Guid, Chain> _chains = [];

    public EffectChainCache(EffectRegistry? registry)
    {
        _registry = registry;
    }

    public bool IsEnabled => _registry is not null;

    /// <summary>Number of owners with a non-empty effect chain.</summary>
    public int Count => _chains.Count;

    /// <summary>Runs a track's chain over <paramref name="buffer"/> (no-op without effects).</summary>
    public void Process(Track track, int sampleRate, int channels, Span<float> buffer) =>
        Process(track.Id, track.Effects, sampleRate, channels, buffer);

    /// <summary>
    /// Runs an owner's chain over <paramref name="buffer"/> —
    /// <paramref name="ownerId"/> keys the per-owner cache.
    /// </summary>
    public void Process(Guid ownerId, ImmutableArray<EffectInstance> effects,
        int sampleRate, int channels, Span<float> buffer) =>
        Sync(ownerId, effects, sampleRate, channels)?.Process(buffer);

    /// <summary>Reported latency of a track's chain: the sum over its enabled effects.</summary>
    public int Latency(Track track, int sampleRate, int channels) =>
        Sync(track.Id, track.Effects, sampleRate, channels)?.Latency ?? 0;

    /// <summary>The one sync point — see the class summary.</summary>
    private Chain? Sync(Guid ownerId, ImmutableArray<EffectInstance> effects,
        int sampleRate, int channels)
    {
        if (_registry is null)
        {
            return null;
        }

        if (effects.IsDefaultOrEmpty)
        {
            // An empty effect list drops the owner's entry and disposes its effects.
            if (_chains.Remove(ownerId, out Chain? removed))
            {
                removed.Dispose();
            }

            return null;
        }

        // Effects are created for one sample rate and channel count, so a format change rebuilds
        // the chain from scratch.
        if (!_chains.TryGetValue(ownerId, out Chain? chain) || chain.SampleRate != sampleRate || chain.Channels != channels)
        {
            chain?.Dispose();
            chain = new Chain(sampleRate, channels);
            _chains[ownerId] = chain;
        }

        // Passes the non-null _registry checked above.
        chain.Sync(effects, _registry);
        return chain;
    }

    /// <summary>
    /// Resets the processor state of every owner's chain.
    /// </summary>
    public void Reset()
    {
        foreach (Chain chain in _chains.Values)
        {
            chain.Reset();
        }
    }

    /// <summary>
    /// Resets the processor state of a single owner's chain, keeping its
    /// effect instances.
    /// </summary>
    public void Reset(Guid ownerId)
    {
        if (_chains.TryGetValue(ownerId, out Chain? chain))
        {
            chain.Reset();
        }
    }

    /// <summary>Prunes chains for owners that no longer exist.</summary>
    public void Prune(HashSet<Guid> alive)
    {
        // Removing while enumerating Keys works because Dictionary allows Remove during
        // enumeration.
        foreach (Guid id in _chains.Keys)
        {
            if (!alive.Contains(id) && _chains.Remove(id, out Chain? orphan))
            {
                orphan.Dispose();
            }
        }
    }

    /// <summary>One owner's live chain — a mirror of its record's effect list.</summary>
    private sealed class Chain
    {
        private ImmutableArray<EffectInstance> _source;

        private List<Entry> _entries = [];

        public Chain(int sampleRate, int channels)
        {
            SampleRate = sampleRate;
            Channels = channels;
        }

        public int SampleRate { get; }
        public int Channels { get; }

        /// <summary>
        /// Brings the chain in line with <paramref name="effects"/> —
        /// instance by instance. Removed ids are forgotten for good, so
        /// undoing a removal instantiates the effect fresh.
        /// </summary>
        public void Sync(ImmutableArray<EffectInstance> effects, EffectRegistry registry)
        {
            // ImmutableArray equality compares the underlying array reference, so an unedited list
            // returns here at once.
            if (_source == effects)
            {
                return;
            }

            var next = new List<Entry>(effects.Length);
            foreach (EffectInstance instance in effects)
            {
                // Both id and type must match, so changing an instance's type creates a fresh
                // effect.
                Entry? match = _entries.Find(e => e.Id == instance.Id && e.Type == instance.Type);

                if (match is not null)
                {
                    // Parameters are compared by reference, so only a replaced dictionary is
                    // pushed to the effect.
                    if (!ReferenceEquals(match.Parameters, instance.Parameters))
                    {
                        match.Effect.SetParameters(instance.Parameters);
                        match.Parameters = instance.Parameters;
                    }

                    // string.Equals also handles null on either side, so clearing state counts as
                    // a change.
                    if (!string.Equals(match.State, instance.State, StringComparison.Ordinal))
                    {
                        (match.Effect as IStatefulEffect)?.SetState(instance.State);
                        match.State = instance.State;
                    }

                    // The enabled flag is cheap to copy, so it is taken over on every sync.
                    match.Enabled = instance.Enabled;
                    next.Add(match);
                    continue;
                }

                IEffectDefinition? definition = registry.Find(instance.Type);
                // A missing definition gives null, and null != false is true, so unknown types are
                // skipped together with whole-input effects.
                if (definition?.RequiresWholeInput != false)
                {
                    continue;
                }

                // A failed create is retried on the next sync whose effect list has a new
                // reference.
                IAudioEffect? effect = TryCreate(definition, instance);
                if (effect is null)
                {
                    continue;
                }

                // Stored state goes on after creation and overrides what the parameters set up.
                if (instance.State is not null)
                {
                    (effect as IStatefulEffect)?.SetState(instance.State);
                }

                next.Add(new Entry(instance.Id, instance.Type, effect)
                {
                    Parameters = instance.Parameters,
                    State = instance.State,
                    Enabled = instance.Enabled,
                });
            }

            // Holders not carried over into the new chain are disposed.
            foreach (Entry old in _entries)
            {
                // Contains uses reference equality, because Entry does not override Equals.
                if (!next.Contains(old) && old.Effect is IDisposable disposable)
                {
                    disposable.Dispose();
                }
            }

            _entries = next;
            // The source is recorded only after the new entries are in place, so the early return
            // above only ever sees a completed sync.
            _source = effects;
        }

        private IAudioEffect? TryCreate(IEffectDefinition definition, EffectInstance instance)
        {
            try
            {
                return definition.Create(SampleRate, Channels, instance.Parameters);
            }
            catch (Exception)
            {
                return null;
            }
        }

        public void Dispose()
        {
            foreach (Entry entry in _entries)
            {
                if (entry.Effect is IDisposable disposable)
                {
                    disposable.Dispose();
                }
            }

            _entries = [];
        }

        public int Latency
        {
            get
            {
                int latency = 0;
                foreach (Entry entry in _entries)
                {
                    // Disabled effects add no latency, which matches Process skipping them.
                    if (entry.Enabled && entry.Effect is IHasLatency reports)
                    {
                        latency += reports.LatencyFrames;
                    }
                }

                return latency;
            }
        }

        /// <summary>Runs the enabled effects over <paramref name="buffer"/>, in order.</summary>
        public void Process(Span<float> buffer)
        {
            foreach (Entry entry in _entries)
            {
                if (entry.Enabled)
                {
                    entry.Effect.Process(buffer);
                }
            }
        }

        /// <summary>
        /// Discards every link's processor state (see
        /// <see cref="IAudioEffect.Reset()"/>).
        /// </summary>
        public void Reset()
        {
            foreach (Entry entry in _entries)
            {
                // Disabled links are reset too, so re-enabling one starts from clean state.
                entry.Effect.Reset();
            }
        }
    }

    /// <summary>
    /// One chain link's holder plus what it was last synced with —
    /// parameters by reference, since records share those instances
    /// until a real edit replaces them.
    /// </summary>
    private sealed class Entry
    {
        public Entry(Guid id, string type, IAudioEffect effect)
        {
            Id = id;
            Type = type;
            Effect = effect;
        }

        public Guid Id { get; }

        public string Type { get; }

        public IAudioEffect Effect { get; }

        /// <summary>
        /// Always set in the object initializer in Sync before the entry is used.
        /// </summary>
        public ImmutableDictionary<string, float> Parameters { get; set; } = null!;

        public string? State { get; set; }

        public bool Enabled { get; set; }
    }
}
