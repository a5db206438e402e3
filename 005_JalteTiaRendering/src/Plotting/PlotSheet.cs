/*
 * Bundles what one sheet needs for plotting: document, layout, page setup, model and paper lists,
 * and options. The title defaults to the layout name, or to the default stem when that is missing.
 */
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Plotting;

namespace JalteTia.Rendering.Plotting;

public sealed record PlotSheet(Document Document,
                               Layout Layout,
                               PageSetup Page,
                               DisplayList Model,
                               DisplayList Paper,
                               PlotOptions Options)
{
  public string Title { get; init; } = Layout?.Name ?? RasterCore.Panel.Raster.DefaultStem;

  public ViewportLineTypeLists LineTypes { get; init; }
}
