/*
 * Tests VST3 discovery and the effects it registers, using a plugins folder built for each test.
 * The folder holds a bundle directory under a vendor directory and a plain Gain.vst3 file, and a
 * path that does not exist is scanned as well. Own narrows the registry to modules under this
 * temporary path, because the scan may also register modules installed on the machine. The tests
 * then check parameters, mono and stereo processing, editor sessions with saved state, and a track
 * effect played through the mixer.
 */
using EditorAudio.Core.Model;
using EditorAudio.Devices.NAudio;
using EditorAudio.Dsp.Effects;
using EditorAudio.Engine.Mixing;
using EditorAudio.IO.Storage;
using EditorAudio.Tests.Engine;

namespace EditorAudio.Tests.Devices;

public class Vst3Tests : IDisposable
{
    private readonly TempFolder _temp = new();
    private readonly EffectRegistry _registry = EffectRegistry.CreateDefault();
    private readonly int _registered;

    public Vst3Tests()
    {
        string plugins = _temp.File("plugins");
        Directory.CreateDirectory(Path.Combine(plugins, "Vendor", "Bundle.vst3", "Contents"));
        File.WriteAllText(Path.Combine(plugins, "Gain.vst3"), "");
        // The nonexistent folder is passed as well, and the scan must skip it; the return value
        // counts every module this call registered.
        _registered = Vst3Effects.RegisterInstalled(_registry, [plugins, _temp.File("missing")]);
    }

    public void Dispose() => _temp.Dispose();

    /// <summary>The definitions of this test's own modules, not those the machine has installed.</summary>
    private IEnumerable<IEffectDefinition> Own => _registry.All.Where(d => d.Type.StartsWith(Vst3Effects.TypePrefix + _temp.Path));

    private IEffectDefinition Gain => Own.Single(d => d.Type.EndsWith("Gain.vst3"));

    [Fact]
    public void RegisterInstalled_adds_each_module_once()
    {
        Assert.Equal(2, Own.Count());
        Assert.Equal(_registered, _registry.All.Count(d => d.Type.StartsWith(Vst3Effects.TypePrefix)));
        // A second scan of the same folder finds both modules already registered and adds none.
        Assert.Equal(0, Vst3Effects.RegisterInstalled(_registry, [_temp.File("plugins")]));
    }

    [Fact]
    public void A_vst3_definition_lists_its_parameters_and_processes_mono_and_stereo()
    {
        var parameter = Assert.Single(Gain.Parameters);
        Assert.Equal(("p0", 0.5f), (parameter.Key, parameter.Default));

        // With p0 at 1 the module doubles each sample. In these cases its gain is twice p0, so
        // 0.25 halves the input and 0.75 gives 1.5.
        var stereo = Gain.Create(48_000, 2, new Dictionary<string, float> { ["p0"] = 1f, ["p1"] = 0f });
        float[] frames = [0.1f, 0.2f];
        stereo.Process(frames);
        Assert.Equal([0.2f, 0.4f], frames);

        var mono = Gain.Create(48_000, 1, new Dictionary<string, float> { ["p0"] = 0.25f });
        float[] samples = [0.4f, -0.2f];
        mono.Process(samples);
        Assert.Equal([0.2f, -0.1f], samples);
        // After p1 is set to 1, another pass leaves the already halved samples as they were.
        mono.SetParameters(new Dictionary<string, float> { ["p1"] = 1f });
        mono.Process(samples);
        Assert.Equal([0.2f, -0.1f], samples);
    }

    [Fact]
    public void An_editor_session_captures_parameters_and_a_state_the_effect_takes_back()
    {
        var provider = (IEffectEditorProvider)Gain;
        string state;
        // The first session, at p0 = 0.75, captures a state string. A second session opened with
        // no parameters but with that state reports p0 = 0.75 again.
        using (var first = provider.OpenEditorSession(48_000, 2, new Dictionary<string, float> { ["p0"] = 0.75f }, null))
            state = first.Capture().State;

        using var session = provider.OpenEditorSession(48_000, 2, new Dictionary<string, float>(), state);
        Assert.NotNull(session.CreateView());
        var (parameters, captured) = session.Capture();
        Assert.Equal(0.75f, parameters["p0"]);

        // An effect built with no parameters takes the captured state and then scales 0.1 to 0.15,
        // the gain for p0 = 0.75.
        var effect = Gain.Create(48_000, 2, new Dictionary<string, float>());
        ((IStatefulEffect)effect).SetState(captured);
        float[] frames = [0.1f, 0.1f];
        effect.Process(frames);
        Assert.Equal(0.15f, frames[0], 5);
    }

    [Fact]
    public void A_vst3_effect_on_a_track_plays_through_the_mixer()
    {
        using var store = new FileSampleStore(_temp.File("store"));
        // A constant 0.25 track with the module at p0 = 1 must come out of the mixer doubled.
        var project = MixingTests.Add(store, Project.CreateEmpty(48_000), MixingTests.Constant(100, 0.25f), 1,
            t => t with { Effects = [new EffectInstance(Guid.NewGuid(), Gain.Type, MixingTests.Effect("x", ("p0", 1f)).Parameters)] });
        var output = new float[200];
        new ProjectMixer(store, 4096, _registry).Mix(project, 0, output);
        Assert.Equal(0.5f, output[0], 5);
    }
}
