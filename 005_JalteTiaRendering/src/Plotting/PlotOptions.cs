/*
 * Holds the plot settings for one sheet. Styles and line weights are on by default, while
 * transparency and paper-space-last are off. Display and ReviewLayers stay null unless given.
 */
using System.Collections.Generic;
using JalteTia.Core.Geometry;
using JalteTia.Core.Plotting;

namespace JalteTia.Rendering.Plotting;

public sealed record PlotOptions
{
  public PlotStyleTable Styles { get; init; }

  public bool PlotWithStyles { get; init; } = true;

  public bool PlotLineWeights { get; init; } = true;

  public bool PlotTransparency { get; init; }

  public bool PaperSpaceLast { get; init; }

  public Rect2d? Display { get; init; }

  public IReadOnlyCollection<string> ReviewLayers { get; init; }
}
