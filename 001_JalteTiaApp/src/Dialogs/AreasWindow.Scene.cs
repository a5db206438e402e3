/*
 * Renders the map frame of the partial AreasWindow and manages the project zone drawn over it.
 * DrawScene converts geographic coordinates to Web Mercator world pixels at the current zoom.
 * Under one translation it draws area fills, then the selection, then the zone outline. After that
 * it places non-overlapping labels, a scale bar and a north arrow in screen space. Polygon
 * geometry is cached per key and zoom in _markerCache, which DrawScene trims before each frame.
 * SetPolygon resets the overlap state and calls StartPolygonLoad, which cancels any earlier load,
 * picks the layers visible at the zone's fit zoom, recomputes overlaps and starts the background
 * layer load.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using System.Globalization;
using JalteTia.App.Controls;
using JalteTia.App.Services;
using JalteTia.Geo;
using JalteTia.Geo.Areas;
using JalteTia.Assistant.Engineering.Areas;

namespace JalteTia.App.Dialogs;

public sealed partial class AreasWindow : UmbrellaWindow
{
    /// <summary>Рисует кадр карты: заливки областей, выделение, контур зоны, подписи, масштабную линейку и стрелку севера.</summary>
    private void DrawScene(
        DrawingContext context,
        Rect bounds)
    {
        // Nothing is drawn for a zero or negative width, so LabelsDrawn and ScaleText keep their
        // values from the previous frame.
        if (bounds.Width <= 0.0)
        {
            return;
        }
        int zoom = Map.Zoom;
        (double centerX, double centerY) = WebMercator.ToPixel(Map.Center.Item1, Map.Center.Item2, zoom);
        // The origin is the world-pixel position of the view's top-left corner: for a center at
        // (1000, 500) and an 800×600 view it is (600, 200). Shapes inside the transform below use
        // world pixels, while labels drawn after it subtract this origin by hand.
        double originX = centerX - bounds.Width / 2.0;
        double originY = centerY - bounds.Height / 2.0;
        GeoBox view = ViewBox;
        // && binds tighter than ||, so the cache is cleared when it holds over 4000 geometries, or
        // when it holds over 1500 and at least one of them was built for another zoom.
        if (_markerCache.Count > 4000 || _markerCache.Keys.Any(key => key.Item2 != zoom) && _markerCache.Count > 1500)
        {
            _markerCache.Clear();
        }
        // Ordinal key set, used both to redraw selected items on top and to put their labels
        // first.
        HashSet<string> selectedKeys = _selected.Select(feature => feature.Key).ToHashSet(StringComparer.Ordinal);
        // Materialized once because the groups are walked three times: for fills, for the
        // selection and for labels.
        List<(string Key, int Tab, List<SceneItem> Items)> groups = SceneGroups().ToList();
        List<Rect> placedLabels;
        using (context.PushTransform(Matrix.CreateTranslation(-originX, -originY)))
        {
            // A cyan stroke is drawn over a wider translucent black halo, so selected shapes stand
            // out on any fill.
            Pen selectionPen = new Pen(new SolidColorBrush(Color.FromRgb((byte)0, (byte)229, byte.MaxValue), 1.0), 3.5);
            Pen selectionHalo = new Pen(new SolidColorBrush(Colors.Black, 0.55), 6.5);
            foreach ((string Key, int Tab, List<SceneItem> Items) group in groups)
            {
                // Items whose geographic bounds miss the view box are skipped; boxes that only
                // touch at an edge still count as a hit.
                foreach (SceneItem item in group.Items.Where(i => BoxesIntersect(i.Bounds, view)))
                {
                    Color color = Color.Parse(item.Color);
                    // The pivot item (_dataFeature) gets 0.25 more fill opacity, clamped to 1, a
                    // fully opaque stroke and a stroke 1.5 wider. For example, fill 0.3 becomes
                    // 0.55.
                    bool isPivot = _dataFeature?.Key == item.Key;
                    SolidColorBrush fill = new SolidColorBrush(color, Math.Min(1.0, item.Fill + (isPivot ? 0.25 : 0.0)));
                    context.DrawGeometry(fill, new Pen(new SolidColorBrush(color, isPivot ? 1.0 : item.Stroke), (isPivot ? (item.Width + 1.5) : item.Width)), GetGeometry(item, zoom));
                }
            }
            // This second pass paints the highlight of selected visible items over every
            // unselected fill, whatever group they came from. Fill adds 0.12 here, plus 0.25 for
            // the pivot, so fill 0.3 on the pivot becomes 0.67.
            foreach (SceneItem item in groups.SelectMany(g => g.Items).Where(i => selectedKeys.Contains(i.Key) && BoxesIntersect(i.Bounds, view)))
            {
                StreamGeometry geometry = GetGeometry(item, zoom);
                context.DrawGeometry(new SolidColorBrush(Color.Parse(item.Color), Math.Min(1.0, item.Fill + 0.12 + (_dataFeature?.Key == item.Key ? 0.25 : 0.0))), selectionHalo, geometry);
                context.DrawGeometry(null, selectionPen, geometry);
            }
            // Uses the theme brush when it exists, otherwise a fixed blue.
            IBrush outlineBrush = FindBrush("CadBlue", Color.FromRgb(28, 127, 214));
            Pen pen = new Pen(outlineBrush, 2.5);
            pen.DashStyle = new DashStyle(new double[2] { 3.0, 2.0 }, 0.0);
            Pen outlineDash = pen;
            // Each zone ring is stroked three times, widest first: a 5-pixel translucent black
            // shadow, then a white base, then the dashed blue line on top, so the gaps in the dash
            // show white.
            Pen outlineShadow = new Pen(new SolidColorBrush(Colors.Black, 0.55), 5.0);
            Pen outlineBase = new Pen(Brushes.White, 2.5);
            // Rings with fewer than three points cannot enclose an area and are skipped.
            foreach (IReadOnlyList<LonLat> ring in OutlineRings.Where(r => r.Count >= 3))
            {
                StreamGeometry geometry = new StreamGeometry();
                using (StreamGeometryContext geometryContext = geometry.Open())
                {
                    // Outline rings are only stroked (isFilled false) and are closed back to their
                    // first point.
                    geometryContext.BeginFigure(ToPoint(ring[0], zoom), isFilled: false);
                    foreach (LonLat point in ring.Skip(1))
                    {
                        geometryContext.LineTo(ToPoint(point, zoom));
                    }
                    geometryContext.EndFigure(isClosed: true);
                }
                context.DrawGeometry(null, outlineShadow, geometry);
                context.DrawGeometry(null, outlineBase, geometry);
                context.DrawGeometry(null, outlineDash, geometry);
            }
        }
        // Labels are placed after the transform is popped, so they work in screen coordinates.
        placedLabels = new List<Rect>();
        // Placement is greedy. Selected items come first, then items with larger bounding boxes
        // (in square degrees), so a small label loses to an earlier one it would overlap.
        IEnumerable<SceneItem> labelItems = groups.SelectMany(g => g.Items)
            .Where(i => !string.IsNullOrEmpty(i.Label) && BoxesIntersect(i.Bounds, view))
            .OrderByDescending(i => selectedKeys.Contains(i.Key))
            .ThenByDescending(i => i.Bounds.Width * i.Bounds.Height);
        foreach (SceneItem item in labelItems)
        {
            (double left, double top) = WebMercator.ToPixel(item.Bounds.North, item.Bounds.West, zoom);
            (double right, double bottom) = WebMercator.ToPixel(item.Bounds.South, item.Bounds.East, zoom);
            double width = right - left;
            double height = bottom - top;
            // Skips areas too small for a label (under 64×24 pixels) and areas larger than the
            // view by a factor of 1.6 in both directions. For an 800×600 view that means wider
            // than 1280 and taller than 960.
            if (width < 64.0 || height < 24.0 || (width > bounds.Width * 1.6 && height > bounds.Height * 1.6))
            {
                continue;
            }
            // The label is a single line, cut with an ellipsis at 12 pixels less than the area's
            // width and never wider than 230.
            FormattedText label = new FormattedText(item.Label, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface(FontFamily.Default, FontStyle.Normal, FontWeight.SemiBold), 11.0, Brushes.White)
            {
                MaxTextWidth = Math.Min(width - 12.0, 230.0),
                MaxLineCount = 1,
                Trimming = TextTrimming.CharacterEllipsis
            };
            // Centers the text on the middle of the area's pixel box, shifted from world to screen
            // pixels by the origin.
            Point origin = new Point((left + right) / 2.0 - originX - label.Width / 2.0, (top + bottom) / 2.0 - originY - label.Height / 2.0);
            // The background box pads the text by 5 pixels left and right and 2 top and bottom;
            // the overlap test uses this padded box.
            Rect labelRect = new Rect(origin.X - 5.0, origin.Y - 2.0, label.Width + 10.0, label.Height + 4.0);
            if (!placedLabels.Any(placed => placed.Intersects(labelRect)))
            {
                placedLabels.Add(labelRect);
                // Selected items get a dark teal background at 0.85 opacity; other items get black
                // at 0.58.
                context.FillRectangle(new SolidColorBrush(selectedKeys.Contains(item.Key) ? Color.FromRgb(0, 60, 70) : Colors.Black, selectedKeys.Contains(item.Key) ? 0.85 : 0.58), labelRect, 3f);
                context.DrawText(label, origin);
            }
        }
        // Counts only the labels that passed both the size test and the overlap test on this
        // frame.
        LabelsDrawn = placedLabels.Count;
        DrawScaleBar(context, bounds);
        DrawNorthArrow(context, bounds);
    }

    /// <summary>
    /// All four comparisons are inclusive, so boxes that share only an edge or a corner intersect.
    /// </summary>
    private static bool BoxesIntersect(GeoBox first, GeoBox second)
        => first.West <= second.East && first.East >= second.West && first.South <= second.North && first.North >= second.South;

    /// <summary>Число подписей, нарисованных на последнем кадре <see cref="DrawScene"/>.</summary>
    public int LabelsDrawn
    {
        get => _overlayEpoch;
        private set => _overlayEpoch = value;
    }

    /// <summary>
    /// Returns a world-pixel point at the given zoom. It is used only under DrawScene's
    /// translation, which makes it screen-relative.
    /// </summary>
    private static Point ToPoint(LonLat point, int zoom)
    {
        (double x, double y) = WebMercator.ToPixel(point.Lat, point.Lon, zoom);
        return new Point(x, y);
    }

    /// <summary>Геометрия объекта сцены на зуме, из кэша по ключу и зуму.</summary>
    private StreamGeometry GetGeometry(
        SceneItem item,
        int zoom)
    {
        StreamGeometry? cached;
        // The key includes the zoom, so each zoom level builds its own geometry for an item key.
        if (_markerCache.TryGetValue((item.Key, zoom), out cached))
        {
            return cached;
        }
        StreamGeometry geometry = new StreamGeometry();
        using (StreamGeometryContext geometryContext = geometry.Open())
        {
            // Even-odd filling makes the hole rings cut out of the outer ring.
            geometryContext.SetFillRule(FillRule.EvenOdd);
            foreach (AreaPolygon polygon in item.Polygons)
            {
                // Draws the outer ring first, then its holes, each as its own closed filled
                // figure.
                foreach (IReadOnlyList<LonLat> ring in polygon.Holes.Prepend(polygon.Outer))
                {
                    geometryContext.BeginFigure(ToPoint(ring[0], zoom), isFilled: true);
                    foreach (LonLat point in ring.Skip(1))
                    {
                        geometryContext.LineTo(ToPoint(point, zoom));
                    }
                    geometryContext.EndFigure(isClosed: true);
                }
            }
        }
        // Nothing limits the cache size here; DrawScene is what trims it.
        _markerCache[(item.Key, zoom)] = geometry;
        return geometry;
    }

    private void DrawScaleBar(
        DrawingContext context,
        Rect bounds)
    {
        // Ground resolution is 156543.03392 meters per pixel at zoom 0 on the equator, scaled by
        // the cosine of the center latitude (Item1) and halved at each zoom level. At latitude 60°
        // and zoom 10 that is about 76.4 m per pixel.
        double metersPerPixel = 156543.03392 * Math.Cos(Map.Center.Item1 * Math.PI / 180.0) / Math.Pow(2.0, Map.Zoom);
        // The bar may be at most 120 pixels long.
        double maxMeters = metersPerPixel * 120.0;
        // Picks the largest of 5, 2 or 1 times the power of ten at or below the 120-pixel length.
        // At 76.4 m/px, maxMeters is about 9172, so magnitude is 1000, 5000 m is chosen and the
        // bar is about 65 pixels long. The 1× candidate never exceeds maxMeters, so First finds a
        // value for any positive length.
        double magnitude = Math.Pow(10.0, Math.Floor(Math.Log10(maxMeters)));
        double meters = (new double[3] { 5.0 * magnitude, 2.0 * magnitude, magnitude }).First(length => length <= maxMeters);
        double barWidth = meters / metersPerPixel;
        // Lengths from 1000 m up are shown in kilometres with at most one decimal; shorter ones in
        // whole metres.
        string text = meters >= 1000.0
            ? (meters / 1000.0).ToString("0.#", Culture) + " км"
            : meters.ToString("0", Culture) + " м";
        double x = 12.0;
        double y = bounds.Height - 20.0;
        FormattedText label = new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface(FontFamily.Default, FontStyle.Normal, FontWeight.Normal), 11.0, Brushes.Black);
        // A white panel sized to the wider of the bar and the text, anchored 20 pixels above the
        // bottom-left corner.
        context.FillRectangle(new SolidColorBrush(Colors.White, 0.8), new Rect(x - 4.0, y - label.Height - 6.0, Math.Max(barWidth, label.Width) + 8.0, label.Height + 14.0), 2f);
        context.DrawText(label, new Point(x, y - label.Height - 4.0));
        Pen barPen = new Pen(Brushes.Black, 2.0);
        // A horizontal bar with short tick marks at both ends.
        context.DrawLine(barPen, new Point(x, y + 4.0), new Point(x + barWidth, y + 4.0));
        context.DrawLine(barPen, new Point(x, y - 1.0), new Point(x, y + 5.0));
        context.DrawLine(barPen, new Point(x + barWidth, y - 1.0), new Point(x + barWidth, y + 5.0));
        // Set on every frame that reaches the scale bar.
        ScaleText = text;
    }

    /// <summary>Подпись масштабной линейки последнего кадра.</summary>
    public string ScaleText
    {
        get => _overlayKey;
        private set => _overlayKey = value;
    }

    private static void DrawNorthArrow(
        DrawingContext context,
        Rect bounds)
    {
        // Fixed in the top-right corner: an 18-pixel circle centered 30 pixels from the right edge
        // and 34 from the top.
        Point center = new Point(bounds.Width - 30.0, 34.0);
        context.DrawEllipse(new SolidColorBrush(Colors.White, 0.8), new Pen(new SolidColorBrush(Colors.Black, 0.5), 1.0), center, 18.0, 18.0);
        StreamGeometry north = new StreamGeometry();
        StreamGeometry south;
        FormattedText label;
        using (StreamGeometryContext geometryContext = north.Open())
        {
            // The north half is a red triangle from a tip 14 pixels above the center to a 10-pixel
            // base through the center. The south half mirrors it downward in translucent black.
            geometryContext.BeginFigure(new Point(center.X, center.Y - 14.0), isFilled: true);
            geometryContext.LineTo(new Point(center.X + 5.0, center.Y));
            geometryContext.LineTo(new Point(center.X - 5.0, center.Y));
            geometryContext.EndFigure(isClosed: true);
        }
        south = new StreamGeometry();
        using (StreamGeometryContext geometryContext = south.Open())
        {
            geometryContext.BeginFigure(new Point(center.X, center.Y + 14.0), isFilled: true);
            geometryContext.LineTo(new Point(center.X + 5.0, center.Y));
            geometryContext.LineTo(new Point(center.X - 5.0, center.Y));
            geometryContext.EndFigure(isClosed: true);
        }
        context.DrawGeometry(new SolidColorBrush(Color.FromRgb(198, 40, 40)), null, north);
        context.DrawGeometry(new SolidColorBrush(Colors.Black, 0.45), null, south);
        // The Cyrillic letter for north, centered above the circle.
        label = new FormattedText("С", CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface(FontFamily.Default, FontStyle.Normal, FontWeight.Bold), 10.0, Brushes.Black);
        context.DrawText(label, new Point(center.X - label.Width / 2.0, center.Y - 32.0));
    }

    private IBrush FindBrush(
        string key,
        Color fallback)
    {
        object? value;
        // Looks the key up for the current theme variant. When it is missing or not a brush, a new
        // solid brush in the fallback color is returned.
        if (this.TryFindResource(key, ActualThemeVariant, out value) && value is IBrush brush)
        {
            return brush;
        }
        return new SolidColorBrush(fallback);
    }

    // --- выбор и суммарная зона проекта ---

    /// <summary>Зона проекта, рисуемая в окне карты.</summary>
    public AreaDrawingPolygon? Polygon
        => _polygon;

    /// <summary>Перекрытия последней вычисленной зоны (<see cref="AreaOverlap.Compute"/>).</summary>
    public IReadOnlyList<AreaOverlapItem> Overlaps
        => _overlaps;

    /// <summary>Фоновая загрузка слоёв для зоны проекта.</summary>
    public Task? PolygonPending
    {
        get => _overlapTask;
        private set => _overlapTask = value;
    }

    /// <summary>Текст сводки зоны проекта.</summary>
    public string PolygonSummary
        => _areaCode.Text ?? string.Empty;

    /// <summary>Пояснение к сводке зоны проекта.</summary>
    public string PolygonNote
        => _fullText.Text ?? string.Empty;

    /// <summary>Кольца рисуемого контура зоны.</summary>
    internal IEnumerable<IReadOnlyList<LonLat>> OutlineRings
        => _polygon?.Rings ?? (_overlapEnabled ? _start.Outline : []);

    /// <summary>Задаёт зону проекта; <paramref name="fit"/> ставит карту на зону.</summary>
    public void SetPolygon(AreaDrawingPolygon? polygon, bool fit = true)
    {
        _polygon = polygon;
        // Clearing this flag means that once the zone is null, OutlineRings yields nothing instead
        // of _start.Outline.
        _overlapEnabled = false;
        _overlapResults.Clear();
        RefreshOutlines();
        if (polygon is not null)
        {
            // Setting a zone opens the side panel when the divider is hidden; clearing the zone
            // leaves the panel as it is.
            if (!_sideDivider.IsVisible)
            {
                SetSideVisible(value: true);
            }
            // The map is fitted only when fit is requested and _searching is set.
            if (fit && _searching)
            {
                FitPolygon();
            }
        }
        // Runs after the state reset so the load sees the new zone. The side panel refresh and the
        // redraw follow so they show the recomputed overlaps.
        StartPolygonLoad();
        RefreshSidePanel();
        Redraw();
    }

    /// <summary>Ставит карту на охват зоны с запасом.</summary>
    public void FitPolygon()
    {
        AreaDrawingPolygon? polygon = _polygon;
        if (polygon != null)
        {
            FitTo(PolygonFitBox(polygon), 17);
        }
    }

    private static GeoBox PolygonFitBox(
        AreaDrawingPolygon polygon)
    {
        GeoBox bounds = polygon.Bounds;
        // The margin is 15% of the larger side, but at least 0.0008°. A zone 0.01° wide gets
        // 0.0015°; a zone 0.002° wide gets 0.0008°.
        return bounds.Grow(Math.Max(Math.Max(polygon.Bounds.Width, polygon.Bounds.Height) * 0.15, 0.0008));
    }

    internal static int FitZoom(
        GeoBox box)
    {
        // The zoom is floor(log2(1440 / larger side)), clamped to 1–18; the 1e-06 floor avoids
        // dividing by zero for a single point. A 0.1° box gives log2(14400) ≈ 13.8, so zoom 13.
        return Math.Clamp((int)Math.Floor(Math.Log2(1440.0 / Math.Max(Math.Max(box.Width, box.Height), 1E-06))), 1, 18);
    }

    /// <summary>Запускает загрузку слоёв для зоны проекта: гасит прежнюю загрузку, берёт охват зоны с запасом 0,0005° и собирает перекрытия.</summary>
    private void StartPolygonLoad()
    {
        // Cancels the token of any earlier load before a new one is set up.
        _overlapCts?.Cancel();
        _overlapCts = null;
        // The new set is empty at this point. So the loop removes every entry from _overlapResults.
        HashSet<string> loaded = _overlapLayers = new HashSet<string>(StringComparer.Ordinal);
        foreach (string key in _overlapResults.Keys.Where(key => !loaded.Contains(key)).ToList())
        {
            _overlapResults.Remove(key);
        }
        AreaDrawingPolygon? polygon = _polygon;
        if (polygon == null)
        {
            // With no zone, the overlaps are reset to empty and nothing is loaded.
            _overlapBusy = false;
            ComputeOverlaps();
            return;
        }
        GeoBox box = polygon.Bounds.Grow(0.0005);
        int zoom = FitZoom(box);
        // When the fit zoom is below every layer's MinZoom, no layer is loaded, and
        // ComputeOverlaps takes features from the layers that are switched on instead.
        _overlapBusy = zoom < AreaCatalog.Layers.Min(layer => layer.MinZoom);
        List<AreaLayer> layers = (_overlapBusy ? new List<AreaLayer>() : AreaCatalog.Layers.Where(layer => zoom >= layer.MinZoom).ToList());
        foreach (AreaLayer layer in layers)
        {
            // Adds the ids of the layers being loaded to the set now held in _overlapLayers.
            loaded.Add(layer.Id);
        }
        // Runs before the load starts. _overlapResults is empty at this point, so in the loading
        // case the first result is computed from no features.
        ComputeOverlaps();
        // In the busy case there is no background work, and PolygonPending keeps its earlier task.
        if (layers.Count == 0)
        {
            return;
        }
        // The background load captures this token, so a later StartPolygonLoad can cancel it.
        CancellationTokenSource cancellation = (_overlapCts = new CancellationTokenSource());
        CancellationToken token = cancellation.Token;
        PolygonPending = BackgroundWork.GuardAsync(cpk.iqh.aUJ(), () => LoadPolygonLayersAsync(polygon, box, zoom, layers, token));
    }

    /// <summary>Вычисляет перекрытия зоны по загруженным объектам слоёв; без зоны список пуст.</summary>
    private void ComputeOverlaps()
    {
        AreaDrawingPolygon? polygon = _polygon;
        if (polygon == null)
        {
            _overlaps = Array.Empty<AreaOverlapItem>();
            _overlapArea = 0.0;
            return;
        }
        // In the busy case, features come from the layers that are switched on; otherwise only
        // from stored results that pass IsCurrentOverlapLayer.
        IEnumerable<AreaFeature> features = _overlapBusy
            ? AreaCatalog.Layers.Where(IsLayerOn).SelectMany(LayerFeatures)
            : _overlapResults.Where(IsCurrentOverlapLayer).SelectMany(entry => entry.Value.Features);
        _overlaps = AreaOverlap.Compute(polygon, features);
        // Covered hectares of the zone, taken from the overlaps just computed.
        _overlapArea = AreaOverlap.CoveredHa(polygon, _overlaps);
    }

    /// <summary>Выбирает все перекрытия зоны.</summary>
    public void SelectOverlaps()
    {
        // With no overlaps, the current selection is left untouched.
        if (_overlaps.Count == 0)
        {
            return;
        }
        _selected.Clear();
        // Replaces the selection with each overlap's feature, in overlap order. The first feature
        // becomes the search feature before SelectionChanged runs.
        _selected.AddRange(_overlaps.Select(overlap => overlap.Feature));
        _searchFeature = _selected[0];
        SelectionChanged();
    }

    /// <summary>Счётчик со словом-единицей в нужном числе.</summary>
    private static string CountText(
        int count,
        string one,
        string many)
    {
        // Only a count of exactly 1 takes the singular word; 0 and 2 both take the plural. The
        // number is formatted with group separators in Culture.
        return count.ToString("N0", Culture) + cpk.iqh.BM() + ((count == 1) ? one : many);
    }

    /// <summary>Имя объекта в списке перекрытий: имя слоя, краткий код и имя объекта.</summary>
    public static string OverlapName(
        AreaFeature f)
    {
        // Null or empty parts are left out, so a feature with no short code or no name gets no
        // doubled separator.
        return string.Join(cpk.iqh.ah(), new string[3]
        {
JalteTia.Geo.Areas.AreaCatalog.Get(f.LayerId).Name,
JalteTia.Assistant.Engineering.Areas.AreaImport.ShortCode(f.LayerId, f.Code),
f.Name
        }.Where(part => !string.IsNullOrEmpty(part)));
    }
}
