/*
 * Builds and holds the display lists needed to plot sheets, and owns their disposal. Add builds
 * one model-space list per document and reuses it for later sheets of that document, and builds a
 * fresh paper-space list for each layout. AddBuilt wraps lists the caller already built. Sheets
 * with a layout share one lazily created set of viewport line-type lists. Dispose releases that
 * shared set and every list Add built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Plotting;

namespace JalteTia.Rendering.Plotting;

public sealed class PlotBatch(DisplayListBuilder builder) : IDisposable
{
  /// <summary>
  /// Keyed by document, so several layouts of one document plot from a single model-space list that
  /// is built only once.
  /// </summary>
  readonly Dictionary<Document, DisplayList> Models = new();
  readonly List<DisplayList> Papers = [];
  readonly List<PlotSheet> SheetList = [];
  ViewportLineTypeLists lineTypes;

  public List<PlotSheet> Sheets => SheetList;

  /// <summary>
  /// A null or empty page setup falls back to PageSetup.Default(), so every sheet carries a usable
  /// setup.
  /// </summary>
  public static PageSetup Effective(PageSetup page)
    => page is null || page.IsEmpty ? PageSetup.Default() : page;

  public static PlotOptions Options(PageSetup page,
                                    PlotStyleTable styles,
                                    bool transparency = false,
                                    Rect2d? display = null,
                                    IReadOnlyCollection<string> review = null)
    => new()
    {
      Styles = styles,
      PlotWithStyles = page.PlotWithStyles,
      PlotLineWeights = page.PlotLineWeights,
      PlotTransparency = transparency,
      PaperSpaceLast = page.PaperSpaceLast,
      Display = display,
      ReviewLayers = review,
    };

  public PlotSheet Add(Document document, Layout layout, PageSetup page, PlotOptions options)
  {
    if (!Models.TryGetValue(document, out var model))
    {
      model = builder.Build(document, null);
      Models[document] = model;
    }

    DisplayList paper = null;
    // A sheet without a layout gets no paper list and no line-type lists.
    if (layout is not null)
    {
      paper = builder.Build(document, layout.Block);
      Papers.Add(paper);
    }

    var sheet = new PlotSheet(document, layout, Effective(page), model, paper, options)
    {
      LineTypes = layout is null ? null : LineTypes,
    };
    Sheets.Add(sheet);
    return sheet;
  }

  /// <summary>
  /// Lists passed in here are not put in Models or Papers, so Dispose does not release them.
  /// </summary>
  public PlotSheet AddBuilt(Document document, Layout layout, PageSetup page,
                            DisplayList model, DisplayList paper, PlotOptions options)
  {
    var sheet = new PlotSheet(document, layout, Effective(page), model, paper, options)
    {
      LineTypes = layout is null ? null : LineTypes,
    };
    Sheets.Add(sheet);
    return sheet;
  }

  /// <summary>
  /// Created on the first sheet that has a layout, then shared by every later one, with MaxLeaves
  /// unbounded and Capacity set to 16.
  /// </summary>
  ViewportLineTypeLists LineTypes
    => lineTypes ??= new(builder.TextEngine, builder.ViewColor)
    {
      MaxLeaves = int.MaxValue,
      Capacity = 16,
    };

  public void Dispose()
  {
    // Nulling the field means a later layout sheet would make a fresh set instead of reusing a
    // disposed one.
    lineTypes?.Dispose();
    lineTypes = null;
    foreach (var list in Models.Values.Concat(Papers))
    {
      list.Dispose();
    }

    Models.Clear();
    Papers.Clear();
  }
}
