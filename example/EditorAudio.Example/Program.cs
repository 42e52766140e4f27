// One caller of the libraries, end to end: import a WAV, edit it through a session, render and
// export the result, save the project and its labels.
using System.Collections.Immutable;
using EditorAudio.Core.Editing;
using EditorAudio.Core.Model;
using EditorAudio.Core.Time;
using EditorAudio.Dsp.Effects;
using EditorAudio.Engine.Rendering;
using EditorAudio.IO.Export;
using EditorAudio.IO.Import;
using EditorAudio.IO.Labels;
using EditorAudio.IO.Projects;
using EditorAudio.IO.Storage;

if (args.Length != 2)
{
    Console.Error.WriteLine("Uso: EditorAudio.Example <entrada.wav> <pasta de saída>");
    return 2;
}

string input = args[0], output = args[1];
string name = Path.GetFileNameWithoutExtension(input);
string storeFolder = Path.Combine(Path.GetTempPath(), "editoraudio-example-" + Guid.NewGuid().ToString("N"));
AppDomain.CurrentDomain.ProcessExit += (_, _) => Directory.Delete(storeFolder, recursive: true); // after the store is disposed
using var store = new FileSampleStore(storeFolder);

AudioSourceInfo source;
try
{
    source = await new AudioImporter(store).ImportAsync(input, targetSampleRate: null);
}
catch (Exception error)
{
    Console.Error.WriteLine($"Não foi possível ler \"{input}\": {error.Message}");
    return 1;
}

// 1. A project with one track from the imported source.
var session = new ProjectSession(Project.CreateEmpty(source.SampleRate).AddSource(source).AddTrack(Track.FromSource(source)));
Guid trackId = session.Current.Tracks[0].Id;

// 2. Edits: delete the second quarter, label what is left before the cut, turn the track down 6 dB.
var region = EditSelection.Create(source.Length / 4, source.Length / 2, [trackId]);
session.Execute("Excluir", region, p => EditOperations.Delete(p, region, syncAnnotations: true));
session.Execute("Rótulo", region.Collapse(), p => LabelEditing.Add(p, region.Collapse(), new Label(Guid.NewGuid(), 0, region.Start, "Início")));
var effects = EffectRegistry.CreateDefault();
var amplify = new EffectInstance(Guid.NewGuid(), "amplify", ImmutableDictionary<string, float>.Empty.Add("gain_db", -6f));
session.Execute("Amplificar", region.Collapse(), p => EffectEditing.Add(p, region.Collapse(), trackId, amplify));
Project edited = session.Current;

// 3. Render with the effects on and export a 16-bit WAV.
Directory.CreateDirectory(output);
string wav = Path.Combine(output, name + "-editado.wav");
var renderer = new ProjectRenderer(edited, store, 0, edited.Length, ProjectRenderer.SuggestChannels(edited), effects);
await AudioExporter.ExportAsync(renderer, wav, ExportFormat.Wav16);

// 4. Save the project and the labels.
string project = Path.Combine(output, name + ProjectFileService.Extension);
await new ProjectFileService(store).SaveAsync(edited, project);
string labels = Path.Combine(output, name + "-rotulos.txt");
File.WriteAllText(labels, LabelFile.Write(edited.Labels, edited.SampleRate));

// 5. What was done.
Console.WriteLine($"Entrada: {input} ({TimeFormat.ToHms(source.Length, source.SampleRate)})");
Console.WriteLine($"Excluído: {TimeFormat.ToHms(region.Start, source.SampleRate)} a {TimeFormat.ToHms(region.End, source.SampleRate)}; efeito: amplificar -6 dB");
Console.WriteLine($"Saída: {wav} ({TimeFormat.ToHms(edited.Length, edited.SampleRate)}, {renderer.Channels} canal(is))");
Console.WriteLine($"Projeto: {project}");
Console.WriteLine($"Rótulos: {labels}");
return 0;
