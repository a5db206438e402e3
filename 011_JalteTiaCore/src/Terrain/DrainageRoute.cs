namespace JalteTia.Core.Terrain;

/// <summary>
/// One designed drainage run: the route's points, the ditch's floor and the ground along it,
/// and the figures measured on it.
/// </summary>
public sealed record DrainageRoute
{
  /// <summary>The route's points, in plan.</summary>
  public required IReadOnlyList<(double X, double Y)> Points { get; init; }

  /// <summary>The ditch's floor at each of <see cref="Points"/>; need not be monotone.</summary>
  public required IReadOnlyList<double> Bottoms { get; init; }

  /// <summary>The ground surface at each of <see cref="Points"/>.</summary>
  public required IReadOnlyList<double> Grounds { get; init; }

  /// <summary>Stations sampled along the route.</summary>
  public required IReadOnlyList<DitchSample> Samples { get; init; }

  /// <summary>The options this ditch was designed with.</summary>
  public required DitchOptions Options { get; init; }

  /// <summary>Length of the route.</summary>
  public double Length { get; init; }

  /// <summary>The smallest slope of the ditch's floor.</summary>
  public double MinBottomSlope { get; init; }

  /// <summary>How deep the ditch is at its deepest point along the run.</summary>
  public double MaxDepth { get; init; }

  /// <summary>The excavated volume.</summary>
  public double Excavation { get; init; }

  /// <summary>The places where the ditch's floor rises. Empty when there are none.</summary>
  public IReadOnlyList<DitchRise> Rises { get; init; } = [];

  /// <summary>The run split into stretches by their state.</summary>
  public IReadOnlyList<DitchStretch> Stretches { get; init; } = [];

  /// <summary>The crest elevation; NaN when not set.</summary>
  public double Crest { get; init; } = double.NaN;

  /// <summary>The depth the ditch requires.</summary>
  public double RequiredDepth { get; init; }

  /// <summary>Whether any stretch is rising.</summary>
  public bool Climbs => Stretches.Any(stretch => stretch.State == DitchState.Rising);

  /// <summary>The highest state among the stretches covering a station; Flows where none does.</summary>
  public DitchState StateAt(double station)
  {
    // Starting at Flows means no stretch can lower the result below Flows, and a station outside
    // every stretch reads as Flows.
    var state = DitchState.Flows;
    // Both ends widen by 1e-9, so a station on a shared boundary counts in both stretches, and the
    // higher state wins there.
    foreach (var stretch in Stretches.Where(stretch =>
               station >= stretch.From - 1e-9 && station <= stretch.To + 1e-9))
      if (stretch.State > state) state = stretch.State;
    return state;
  }

  /// <summary>The drained volume.</summary>
  public double DrainedVolume { get; init; }

  /// <summary>The id of the accumulation the run belongs to.</summary>
  public int AccumulationId { get; init; }

  /// <summary>Where the water goes.</summary>
  public string Destination { get; init; } = string.Empty;

  /// <summary>Warnings recorded for this route.</summary>
  public IReadOnlyList<string> Warnings { get; init; } = [];

  /// <summary>Whether the route stays within its options' limits.</summary>
  public bool WithinLimits { get; init; }

  /// <summary>True when there are no rises.</summary>
  public bool FlowsOnGround => Rises.Count == 0;

  /// <summary>
  /// How far the bottom falls across one leg, as a fraction of that leg; negative when the
  /// bottom rises over it, 0 when the leg has no length.
  /// </summary>
  public double SegmentSlope(int i)
  {
    // The leg runs from point i to point i + 1, so i must lie in 0..Points.Count - 2 and Bottoms
    // must be at least as long as Points; any other i throws. Only the plan distance counts, so
    // the slope is a fall per horizontal length.
    var span = Math.Sqrt(
      Math.Pow(Points[i + 1].X - Points[i].X, 2) + Math.Pow(Points[i + 1].Y - Points[i].Y, 2));
    // Bottoms[i] minus Bottoms[i + 1] makes a falling floor positive: a 0.3 drop over a 3-4-5 leg
    // gives 0.3 / 5 = 0.06. Legs of 1e-9 or less give 0 instead of dividing by a near-zero span.
    return span <= 1e-9 ? 0.0 : (Bottoms[i] - Bottoms[i + 1]) / span;
  }
}
