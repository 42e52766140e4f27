/*
 * Lists the output formats an export can be asked to write.
 */
namespace EditorAudio.IO.Export;

public enum ExportFormat {
    Wav16,
    Wav24,
    WavFloat32,
    Mp3,
    Aac,
    Flac,
}
