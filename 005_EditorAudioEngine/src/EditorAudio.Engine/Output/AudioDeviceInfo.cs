namespace EditorAudio.Engine.Output;

/// <summary>
/// A playable output device's identity, for the device chooser and the
/// saved preference.
/// </summary>
/// <remarks>
/// Two different endpoints may share a name, so pickers that need a
/// unique key key by <b>id</b>, not name.
/// </remarks>
public sealed record AudioDeviceInfo(string Id, string Name, bool IsDefault)
{
    /// <summary>The chooser/combo text.</summary>
    public override string ToString() => Name;
}
