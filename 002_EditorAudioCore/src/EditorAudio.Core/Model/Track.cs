/*
 * Describes one lane of the composition as an immutable record: its identity, channel count,
 * mixing settings, clips, effects and volume automation. End and IsAudible derive values from that
 * state, and FromSource builds a one-clip track from a source.
 */
using System.Collections.Immutable;

namespace EditorAudio.Core.Model;

/// <summary>
/// A lane in the composition.
/// </summary>
public sealed record Track
{
  public required Guid Id { get; init; }
  public required string Name { get; init; }
  public required int Channels { get; init; }

  /// <summary>Linear gain, 1 = unity.</summary>
  public float Gain { get; init; } = 1f;

  /// <summary>-1 (left) .. 1 (right).</summary>
  public float Pan { get; init; } = 0f;

  public bool Mute { get; init; }
  public bool Solo { get; init; }

  public ImmutableArray<Clip> Clips { get; init; } = ImmutableArray<Clip>.Empty;

  /// <summary>Effects applied to this track.</summary>
  public ImmutableArray<EffectInstance> Effects { get; init; } = ImmutableArray<EffectInstance>.Empty;

  /// <summary>Volume automation.</summary>
  public ImmutableArray<EnvelopePoint> VolumeAutomation { get; init; } = ImmutableArray<EnvelopePoint>.Empty;

  /// <summary>
  /// Latest TimelineEnd among the clips, or 0 when there are none; clips ending at 100 and 250 give
  /// 250.
  /// </summary>
  public long End
  {
    get
    {
      var end = 0L;
      foreach (var c in Clips)
      {
        end = Math.Max(end, c.TimelineEnd);
      }
      return end;
    }
  }

  /// <summary>
  /// Mute always wins; when any solo is active only soloed tracks play, so anySolo=true with
  /// Solo=false is silent.
  /// </summary>
  public bool IsAudible(bool anySolo) => !Mute && (!anySolo || Solo);

  /// <summary>
  /// Each call draws a new Guid, so two tracks from the same source get distinct ids.
  /// </summary>
  public static Track FromSource(AudioSourceInfo source) =>
    new()
    {
      Id = Guid.NewGuid(),
      Name = source.Name,
      Channels = source.Channels,
      Clips = [Clip.FromSource(source, 0)],
    };
}
