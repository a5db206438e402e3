/*
 * Draws map imagery under the drawing canvas and runs the main window's geo perimeter commands.
 * UpdateGeoMap plans the tiles each viewport needs and asks FetchTile for any that are missing. It
 * then builds a MapUnderlay from cached tiles that WarpTile fits onto the drawing, with a coarser
 * cached tile underneath any tile still fading in. Downloaded results come back on the UI thread
 * through SetGeoTileResult, which queues another update. geoTiles, geoVisible and geoEpoch link
 * the update, the warp step and TrimGeoCache. The perimeter methods propose, mark and create
 * boundaries inside undoable transactions, add marker and preview entities, and refresh the geo
 * panels.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Threading;
using SkiaSharp;
using JalteTia.App.Services;
using JalteTia.Core.Colors;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Editor;
using JalteTia.Geo;
using JalteTia.Rendering;

namespace JalteTia.App;

public partial class MainWindow
{
    /// <summary>
    /// Rebuilds the whole tile list on every call and is re-entered through QueueGeoMapUpdate while
    /// tiles fade in or arrive. The hash comparison further down keeps the existing MapUnderlay
    /// object when the tiles and settings have not changed.
    /// </summary>
    internal void UpdateGeoMap()
    {
        // With no map kind or no georeference, everything the underlay published is cleared.
        // geoVisible is emptied, so the next TrimGeoCache protects only tiles that are still
        // recent by epoch.
        if (GeoMapMode == Geo.MapKind.None || geoRef is null)
        {
            if (GaW.Map is not null) GaW.Map = null;
            var document = _document;
            if (document is not null) Rendering.Plotting.PlotMaps.Set(document, null);
            GaW.MapAttribution = null;
            GeoMapLastPlan = null;
            geoVisible = [];
            return;
        }

        // This is a reference comparison, so a new georeference object drops every cached mesh
        // even if its values are equal. The tile images stay cached and are warped again lazily in
        // WarpTile.
        if (!ReferenceEquals(geoRef, geoShown))
        {
            geoShown = geoRef;
            foreach (var tile in geoTiles.Values) tile.Mesh = null;   // a new reference repositions the tiles
        }
        // geoEpoch counts updates. WarpTile stamps each drawn tile with it, and TrimGeoCache
        // spares tiles used in this epoch or the one before.
        geoEpoch++;
        var now = Environment.TickCount64;

        // Collected across all viewports, so a tile seen by two viewports is requested and drawn
        // once.
        var requested = new HashSet<TileKey>();
        // Requested tiles already cached, with how far each has faded in.
        var fading = new List<(TileKey Key, GeoTile Tile, float Alpha)>();
        // The nearest coarser cached tile stands in under a tile not yet fully shown.
        var fallback = new HashSet<TileKey>();
        GeoMapPlan? lastPlan = null;
        foreach (var viewport in EffectiveViewports())
        {
            // Each plan comes from the viewport's screen corners and the inverse of its scale.
            var plan = Geo.GeoMapPlanner.Plan(geoRef,
                viewport.ScreenCorners(0, 0, viewport.Width, viewport.Height),
                1.0 / viewport.Scale, 48);
            if (plan is null) continue;
            // Only the first viewport that yields a plan sets lastPlan, which drives the labels
            // and GeoMapLastPlan.
            lastPlan ??= plan;

            foreach (var (x, y) in plan.Tiles)
            {
                var key = new TileKey(GeoMapMode, plan.Zoom, x, y);
                if (!requested.Add(key)) continue;

                float opacity = 0;
                if (geoTiles.TryGetValue(key, out var that))
                {
                    // Alpha is the time since the tile was loaded divided by the fade length,
                    // clamped to 0..1. For example, a 400 ms fade with a tile loaded 100 ms ago
                    // gives 0.25. A zero or negative fade shows tiles at full alpha at once.
                    opacity = GeoMapFade <= TimeSpan.Zero
                        ? 1
                        : (float)Math.Clamp((now - that.Loaded) / GeoMapFade.TotalMilliseconds, 0, 1);
                    fading.Add((key, that, opacity));
                }
                if (opacity < 1)
                    for (var level = 1; level <= 6 && plan.Zoom - level >= 0; level++)
                    {
                        var ancestor = new TileKey(GeoMapMode, plan.Zoom - level, x >> level, y >> level);
                        if (!geoTiles.ContainsKey(ancestor)) continue;
                        fallback.Add(ancestor);
                        break;
                    }
            }
        }
        geoVisible = requested;
        GeoMapLastPlan = lastPlan;

        // FetchTile ignores keys that are cached, skipped or already in flight, so every requested
        // key can be passed here.
        foreach (var key in requested) FetchTile(key);

        var draws = new List<MapTileDraw>();
        // Fallbacks are ordered by ascending zoom so coarser tiles are drawn first, with finer
        // ones over them. They are drawn at full alpha, and the requested tiles follow on top at
        // their fade alpha.
        foreach (var key in fallback.OrderBy(static k => k.Z))
            draws.Add(WarpTile(key, geoTiles[key], 1, geoRef));
        foreach (var (key, tile, opacity) in fading)
            draws.Add(WarpTile(key, tile, opacity, geoRef));

        var options = _options;
        var hash = new HashCode();
        hash.Add(geoRef);
        // The settings sit in the hash, so one that changes redraws what the tiles
        // already cached.
        hash.Add((options.GeoMapBrightness, options.GeoMapContrast, options.GeoMapFade, options.GeoMapOpacity, options.GeoMapMonochrome));
        // Alpha is part of the hash, so each frame of a fade produces a new underlay until every
        // tile reaches 1.
        foreach (var tile in draws)
        {
            hash.Add(tile.Image);
            hash.Add(tile.Alpha);
        }

        if (GaW.Map is null || hash.ToHashCode() != geoUnderlayHash)
        {
            geoUnderlayHash = hash.ToHashCode();
            GaW.Map = new MapUnderlay
            {
                Tiles = draws,
                Brightness = options.GeoMapBrightness,
                Contrast = options.GeoMapContrast,
                Fade = options.GeoMapFade,
                Opacity = options.GeoMapOpacity,
                Monochrome = options.GeoMapMonochrome
            };
        }

        var plotted = _document;
        // The document's plot maps get the current underlay on every update, even when the object
        // was kept.
        if (plotted is not null) Rendering.Plotting.PlotMaps.Set(plotted, GaW.Map);

        // True for every map kind except Aerial.
        GaW.MapOnDarkImagery = GeoMapMode != Geo.MapKind.Aerial;
        // Only a null attribution is replaced, so text already set by AlignLabels below is kept.
        GaW.MapAttribution ??= string.Empty;

        if (lastPlan is not null) AlignLabels(GeoMapMode, lastPlan);

        // Runs after geoVisible and the WarpTile stamps are updated, so tiles drawn in this pass
        // are not evicted.
        TrimGeoCache();

        // Tiles still fading in need further repaints; fetched tiles repaint as they land.
        if (fading.Any(static f => f.Alpha < 1))
            DispatcherTimer.RunOnce(QueueGeoMapUpdate, TimeSpan.FromMilliseconds(geoFadeFrameMilliseconds), default);
    }

    /// <summary>
    /// The mesh is built once and reused until a georeference change clears it. Mesh and
    /// MapTileDraw are both given the value 8.
    /// </summary>
    private MapTileDraw WarpTile(TileKey key, GeoTile tile, float alpha, Geo.Projections.DrawingGeoreference reference)
    {
        // One mesh per tile until the georeference changes.
        tile.Mesh ??= Geo.GeoMapPlanner.Mesh(reference, key.Z, key.X, key.Y, 8);
        // This stamp is what TrimGeoCache orders eviction by.
        tile.LastUsed = geoEpoch;
        return new MapTileDraw(tile.Image, tile.Mesh, 8, alpha);
    }

    /// <summary>
    /// Downloads a tile in the background; the result is handed back on the UI thread.
    /// </summary>
    private void FetchTile(TileKey key)
    {
        // Skipped keys failed without being transient and are not requested again. The Add on
        // geoTilesFetching drops a second request for a key already in flight.
        if (geoTiles.ContainsKey(key) || geoTilesSkipped.Contains(key)) return;
        if (!geoTilesFetching.Add(key)) return;
        // The background task uses the source read here, not one read when it runs.
        var source = GeoTileSource;

        BackgroundWork.Run("geo map", async () =>
        {
            try
            {
                // A null byte result gives a null image, which SetGeoTileResult treats as a
                // lasting failure without a message.
                var image = await source.GetTileAsync(key) is { } bytes ? SKImage.FromEncodedData(bytes) : null;
                // Results are posted to the UI thread, where SetGeoTileResult updates the cache
                // sets.
                Dispatcher.UIThread.Post(() => SetGeoTileResult(key, image, false, null));
            }
            catch (OperationCanceledException)
            {
                // Cancellation counts as transient: the key is not marked skipped, so a later
                // update can request it again.
                Dispatcher.UIThread.Post(() => SetGeoTileResult(key, null, true, null));
            }
            catch (Exception e)
            {
                // Any other error marks the key skipped and carries its message into the status
                // line.
                Dispatcher.UIThread.Post(() => SetGeoTileResult(key, null, false, e.Message));
            }
        });
    }

    private void SetGeoTileResult(TileKey key, SKImage? image, bool transient, string? message)
    {
        geoTilesFetching.Remove(key);
        // Loaded is set to the arrival time, so the fade starts from arrival. LastUsed gets the
        // current epoch so the tile is not trimmed before it is first drawn.
        if (image is not null) geoTiles[key] = new GeoTile(image, Environment.TickCount64) { LastUsed = geoEpoch };
        else if (!transient)
        {
            geoTilesSkipped.Add(key);
            // Falls back to the generic unavailable text when no message came with the failure.
            RequestGeoStatus(message ?? Lang.Cad.ImageryUnavailable);
        }
        // An update is queued in every case, so a new tile is drawn and a failed one stops being
        // waited on.
        QueueGeoMapUpdate();
    }

    private void RequestGeoStatus(string text)
    {
        // The latest text is kept even when nothing is printed. A line is written only while
        // geoStatusShown is false and a map kind is active.
        geoStatusPending = text;
        if (geoStatusShown || GeoMapMode == Geo.MapKind.None) return;
        geoStatusShown = true;
        WriteLine(Lang.Cad.ImageryFailedPrefix + text);
    }

    /// <summary>
    /// Shows the attribution of the chosen tile source once per map kind and plan;
    /// without a chosen source it is resolved in the background.
    /// </summary>
    private void AlignLabels(Geo.MapKind kind, GeoMapPlan plan)
    {
        // The key joins the map kind and the plan's key. A repeat call with the same key returns
        // at once, so attribution is resolved once per change.
        string key = $"{kind}:{plan.Key}";
        if (key == geoLabelKey) return;
        geoLabelKey = key;

        if (_geoTileSource is { } source)
        {
            GaW.MapAttribution = source.Attribution;
            return;
        }

        // Each probe gets a new number. The check passed to RequestAsync holds only until a later
        // AlignLabels call starts another probe.
        var probe = ++geoLabelProbe;
        var tiles = Tiles;
        BackgroundWork.Run("geo map",
            () => RequestAsync(kind, plan, tiles, () => probe == geoLabelProbe));
    }

    /// <summary>
    /// Keeps the tile cache inside <see cref="MaxCachedTiles"/>. A tile still on the
    /// current or immediately previous screen is never dropped; of the others the
    /// least recently used go first.
    /// </summary>
    private void TrimGeoCache()
    {
        // As an example, a limit of 200 with 230 tiles cached removes up to the 30 least recently
        // used eligible tiles. If fewer are eligible, the cache stays above the limit.
        if (geoTiles.Count <= MaxCachedTiles) return;
        // ToList collects the keys first because removing from the dictionary while enumerating it
        // would throw.
        foreach (var (key, _) in geoTiles
            .Where(pair => !geoVisible.Contains(pair.Key) && pair.Value.LastUsed < geoEpoch - 1)
            .OrderBy(static pair => pair.Value.LastUsed)
            .Take(geoTiles.Count - MaxCachedTiles)
            .ToList())
            geoTiles.Remove(key);
    }

    internal Dialogs.GeoPanel? GeoPanelControl => _geoPanel;

    /// <summary>
    /// The panel reads _document through the lambda, so it sees the current drawing each time it
    /// asks.
    /// </summary>
    private Dialogs.GeoPanel CreateGeoPanel() =>
        new(() => _document)
        {
            Run = GeoPanelRun,
            Zoom = FitView,
            Edit = GeoPanelEdit,
            Answer = GeoPanelAnswer,
            OpenData = OpenGeoData,
        };

    /// <summary>
    /// Without an explicit value, visibility comes from ShouldShowPanel.
    /// </summary>
    public void ShowGeoPanel(bool? visible = null) =>
        Docking.SetVisible(cpk.iqh.aR(), visible ?? ShouldShowPanel(cpk.iqh.aR()));

    /// <summary>True when both limit sets agree on every limit group.</summary>
    private static bool SameLimits(
        IReadOnlyDictionary<string, string> a,
        IReadOnlyDictionary<string, string> b) =>
        Assistant.Engineering.GeoPerimeter.LimitGroups
            .All(group => a.GetValueOrDefault(group) == b.GetValueOrDefault(group));

    /// <summary>
    /// Redraws the confrontante lines of the active drawing's perimeter in one undoable step.
    /// </summary>
    private void ColorConfrontantes()
    {
        if (_document is not { } document || _editor is not { } session) return;
        if (Assistant.Engineering.GeoPerimeter.Find(document) is null) return;

        using var tx = document.StartTransaction(Lang.Cad.UndoConfrontanteColors);
        // The transaction is committed only when the redraw reports true.
        if (Assistant.Engineering.GeoPerimeter.RedrawConfrontanteLines(session, tx)) tx.Commit();
    }

    /// <summary>
    /// Sets whether confrontante lines take their own colors and returns the new state.
    /// Null toggles it.
    /// </summary>
    public bool SetConfrontanteColors(bool? on = null)
    {
        // Null inverts the stored option; for example, true becomes false. The new value then goes
        // to the canvas options and both panels reload.
        var value = on ?? !_options.GeoConfrontanteColors;
        _options.GeoConfrontanteColors = value;
        GaW.Options.ViewColors = value;
        GaW.Refresh();
        GaW.InvalidateScene();
        _geoPanel?.Reload();
        Gar.Reload();
        return value;
    }

    public async Task GeoPerimeterAsync()
    {
        if (!CheckGeoPerimeter(out var document, out var session)) return;

        // The pick tolerance is passed as both the label size and the tolerance.
        await DrawGeoPerimeterAsync(document, session, session.Ui.PickTolerance, session.Ui.PickTolerance);
    }

    private async Task DrawGeoPerimeterAsync(
        Document document,
        EditorSession session,
        double labelSize,
        double tolerance)
    {
        Assistant.Engineering.GeoAutoProposal? proposal;
        try
        {
            // An offline provider is reported and then handled the same way as no proposal.
            proposal = await Assistant.Engineering.GeoPerimeter.AutoProposeAsync(
                document,
                document.Settings,
                ReportGeoProgress);
        }
        catch (Assistant.Engineering.OfflineProviderException)
        {
            WriteLine(Lang.Cad.GeoAutoOfflinePerimeter);
            proposal = null;
        }

        if (proposal is null)
        {
            _geoPanel?.Reload();
            // The rough outline is built from the grip points of every model-space entity, and
            // only while the panel is drawing.
            var rough = _geoPanel?.IsDrawing == true
                ? Assistant.Engineering.GeoPerimeter.Rough(document.ModelSpace.Entities.SelectMany(entity => entity.GetGripPoints()).ToList())
                : null;
            if (rough is null)
            {
                WriteLine(Lang.Cad.GeoPerimeterNoAuto);
                return;
            }

            _geoPanel?.ShowProposal(null);
            _geoPanel?.ShowDrawing(rough.Positions, PaperUnits.MetersPerUnit(document));
            // The rough extent entry is added to the choices only once.
            if (!KeExtentMode.Items.Contains(Assistant.Engineering.GeoPerimeter.ExtentRough))
                KeExtentMode.Items.Add(Assistant.Engineering.GeoPerimeter.ExtentRough);
            await KeChooseExtentAsync(Assistant.Engineering.GeoPerimeter.ExtentRough);
            _geoPanel?.Reload();
            WriteLine(_geoPanel?.IsDrawing == true ? Lang.Cad.GeoRoughAuto : Lang.Cad.GeoPlanHull);
            return;
        }

        // Boundary marking and plate coloring share one undo step, committed before the markers
        // are added.
        using var tx = document.StartTransaction(Lang.Cad.UndoDrawAlignment);
        Assistant.Engineering.GeoPerimeter.MarkBoundary(
            session,
            tx,
            proposal.AlignmentCodes,
            proposal.ExcludedAlignmentCodes);
        SetGeoPlateSameColor(session, document);
        tx.Commit();

        // The markers go in through AddToModelSpace after the commit, outside that transaction.
        void WriteMarkers()
        {
            var (electionMarkers, plate) = GeoElectionMarkers(document, proposal, labelSize);
            var entities = new List<Entity>(electionMarkers.Count + plate.Count);
            foreach (var marker in electionMarkers)
                entities.Add(marker);
            entities.AddRange(plate);
            AddToModelSpace(session, entities);
        }

        WriteMarkers();

        _geoPanel?.ShowProposal(proposal.InsideText);
        _geoPanel?.ShowDrawing(proposal.Positions, PaperUnits.MetersPerUnit(document));
        _geoPanel?.Reload();
        WriteLine($"{(_geoPanel?.IsDrawing == true
               ? Lang.Cad.GeoInsidesAuto
               : Lang.Cad.GeoInsidesFound)} {string.Join(", ", proposal.Inside.Select(point => point.Name))}.");
    }

    /// <summary>
    /// A circle and a name tag for each point found inside the proposed perimeter,
    /// and the closed perimeter itself.
    /// </summary>
    private static (List<Entity> Markers, List<Entity> Plate) GeoElectionMarkers(
        Document document,
        Assistant.Engineering.GeoAutoProposal proposal,
        double labelSize)
    {
        var red = CadColor.FromIndex(1);
        var markers = new List<Entity>();
        var box = BoundingBox3d.FromPoints(proposal.Positions);
        // The radius is twice the label size or 2% of the larger box side, whichever is greater.
        // For example, a 500 by 300 box with label size 1 gives max(2, 10) = 10. The name then
        // sits 12 units up and right of the point, 10 units high.
        var radius = Math.Max(labelSize * 2, Math.Max(box.Max.X - box.Min.X, box.Max.Y - box.Min.Y) * 0.02);
        foreach (var point in proposal.Inside)
        {
            markers.Add(new Circle(document.CurrentLayer, point.Position, radius) { Color = red });
            markers.Add(new Text(document.CurrentLayer, point.Name,
                new Vector3d(point.Position.X + radius * 1.2, point.Position.Y + radius * 1.2, 0), radius) { Color = red });
        }

        // A closed outline through every proposed position, in the outline color.
        var plate = new Polyline(document.CurrentLayer, PolylineKind.Lightweight)
        {
            IsClosed = true,
            Color = CadColor.FromIndex(GeoOutlineColorIndex)
        };
        plate.Vertices.AddRange(proposal.Positions.Select(static position => new PolylineVertex(position)));
        return (markers, [plate]);
    }

    public void GeoCheckDrawing()
    {
        if (_document is not { } document)
        {
            WriteLine(Lang.Cad.NoActiveDrawing);
            return;
        }

        ShowGeoPanel(true);
        var check = Assistant.Engineering.GeoPerimeter.Check(document);
        _geoPanel?.ShowCheck(check);
        foreach (var item in check.Items)
            WriteLine(item.Symbol + Lang.Cad.ListSeparator + item.Text);
    }

    /// <summary>
    /// Queues one refresh of the geo panels while either of them is shown and not being edited.
    /// </summary>
    private void ScheduleGeoPanelRefresh()
    {
        // A panel counts only when it is visible in the dock manager and its panel object is not
        // being drawn or edited.
        var geoOpen = _geoPanel is { IsDrawing: false } && (_dockManager?.IsVisible(cpk.iqh.aR()) ?? false);
        var tableOpen = _sigefTablePanel is { IsEditing: false } && (_dockManager?.IsVisible(cpk.iqh.ar()) ?? false);
        // The flag stops a second post while one is already queued.
        if (geoPanelRefreshQueued || !geoOpen && !tableOpen) return;

        geoPanelRefreshQueued = true;
        Dispatcher.UIThread.Post(RefreshGeoPanels, DispatcherPriority.Background);
    }

    private bool CheckGeoPerimeter(
        [NotNullWhen(true)] out Document? document,
        [NotNullWhen(true)] out EditorSession? session,
        bool showPanel = true)
    {
        // The outputs are assigned before the checks, so they can be non-null even when false is
        // returned.
        document = _document;
        session = _editor;
        if (_document is null || _editor is null)
        {
            WriteLine(Lang.Cad.NoActiveDrawing);
            return false;
        }
        // A non-null active layout means a layout rather than model space is active, so the
        // command stops.
        if (document.ActiveLayout is not null)
        {
            WriteLine(Lang.Cad.GeoModelSpaceOnly);
            return false;
        }
        if (showPanel) ShowGeoPanel(true);
        return true;
    }

    private void MakeGeoPerimeter(
        Document document,
        EditorSession session,
        IReadOnlyList<Vector3d> positions,
        string origin,
        IReadOnlyCollection<string>? include = null,
        IReadOnlyCollection<string>? exclude = null)
    {
        Assistant.Engineering.GeoMakeResult result;
        try
        {
            // Marking and Make share one transaction. An InvalidOperationException leaves it
            // uncommitted when the using block disposes it, and its message is printed.
            using var tx = document.StartTransaction(Lang.Cad.UndoGeoPerimeter);
            Assistant.Engineering.GeoPerimeter.MarkBoundary(session, tx, include ?? Array.Empty<string>(), exclude ?? Array.Empty<string>());
            result = Assistant.Engineering.GeoPerimeter.Make(session, tx, positions, _geoPanel?.Settings);
            tx.Commit();
        }
        catch (InvalidOperationException e)
        {
            WriteLine(e.Message);
            _geoPanel?.Reload();
            return;
        }

        var caption = Assistant.Engineering.GeoGlebas.Caption(document, result.State);
        // The caption appears, wrapped in its open and close texts, only when it is non-empty.
        var summary = $"{Lang.Cad.GeoPerimeterMade}{origin}{(caption.Length > 0 ? Lang.Cad.CaptionOpen + caption + Lang.Cad.CaptionClose : string.Empty)}{Lang.Cad.GeoPerimeterVertices}{result.State.Vertices.Count}{Lang.Cad.GeoPerimeterArea}{Assistant.Engineering.GeoPerimeter.FormatArea(result.State.Area)}";
        // Zero or fewer renames just end the sentence. One uses the singular text, and for example
        // 3 gives "3" followed by the plural text.
        var renamed = result.Renamed <= 0
            ? Lang.Cad.SentenceEnd
            : Lang.Cad.GeoRenamedPrefix
              + (result.Renamed == 1 ? Lang.Cad.GeoRenamedOne : $"{result.Renamed}{Lang.Cad.GeoRenamedMany}")
              + Lang.Cad.SentenceEnd;
        WriteLine(summary + renamed + (result.Notes.Count > 0
            ? Lang.Cad.ListSeparator + string.Join(Lang.Cad.ListSeparator, result.Notes)
            : string.Empty));
        _geoPanel?.Reload();
        glebasPanel?.Reload();
        _sigefTablePanel?.Reload();
    }

    private void HookGeoEvents()
    {
        // The window also subscribes to its own Closed event and the canvas selection here.
        Assistant.Engineering.GeoGlebas.ActiveChanged += OnActiveGlebaChanged;
        Closed += OnGeoWindowClosed;
        GaW.SelectionChanged += OnCanvasSelectionChanged;
    }

    private static Polyline? FindBoundaryHighlight(Document document, Entity entity)
    {
        // A polyline that carries the perimeter record is its own highlight.
        if (entity is Polyline polyline && polyline.GetAppData(Assistant.Engineering.GeoPerimeter.RecordName) is not null)
            return polyline;

        // Otherwise the confrontante link, or the legacy link key, is matched by Equals against
        // each perimeter polyline's record, and the first match wins.
        var link = entity.GetAppData(Assistant.Engineering.GeoPerimeter.ConfrontanteRecordName) ?? entity.GetAppData(GeoLegacyLinkAppDataKey);
        if (link is not null)
            return Assistant.Engineering.GeoGlebas.Polylines(document)
                .FirstOrDefault(candidate => Equals(candidate.GetAppData(Assistant.Engineering.GeoPerimeter.RecordName), link));

        return null;
    }

    private void FitView(IReadOnlyList<Vector3d> positions)
    {
        if (positions.Count == 0) return;
        var box = BoundingBox3d.FromPoints(positions);
        // The margin is 15% of the larger box side, but at least 5. For example, a 40 by 20 box
        // gets max(5, 6) = 6 on each side.
        var margin = Math.Max(5.0, Math.Max(box.Max.X - box.Min.X, box.Max.Y - box.Min.Y) * 0.15);
        GaW.ZoomWindow(box.Min.X - margin, box.Min.Y - margin, box.Max.X + margin, box.Max.Y + margin);
    }

    private static double PointDistance(Vector3d left, Vector3d right) =>
        JalteTia.Geo.Points.PerimeterMath.Distance(left, right);

    /// <summary>
    /// A circle at the picked point and, from two points on, the outline through them
    /// (closed from three).
    /// </summary>
    private static List<Entity> GeoPickPreview(
        Document document,
        IReadOnlyList<Vector3d> positions,
        Vector3d center,
        double radius)
    {
        // One point gives only the circle, two add an open line, and three or more close it.
        var entities = new List<Entity>
        {
            new Circle(document.CurrentLayer, center, radius) { Color = CadColor.FromIndex(GeoOutlineColorIndex) }
        };
        if (positions.Count >= 2)
        {
            var outline = new Polyline(document.CurrentLayer, PolylineKind.Lightweight)
            {
                IsClosed = positions.Count >= 3,
                Color = CadColor.FromIndex(GeoOutlineColorIndex)
            };
            outline.Vertices.AddRange(positions.Select(static position => new PolylineVertex(position)));
            entities.Add(outline);
        }
        return entities;
    }

    private static double PointSegmentDistance(Vector3d point, Vector3d start, Vector3d end)
    {
        var dx = end.X - start.X;
        var dy = end.Y - start.Y;
        var lengthSquared = dx * dx + dy * dy;
        // The projection ratio is clamped to 0..1 so the foot stays on the segment. For example,
        // start (0,0), end (10,0) and point (15,3) give 1.5, clamped to 1, so the foot is (10,0).
        // A zero-length segment uses the start as the foot.
        var ratio = lengthSquared <= 0
            ? 0
            : Math.Clamp(((point.X - start.X) * dx + (point.Y - start.Y) * dy) / lengthSquared, 0, 1);
        // The foot has Z 0, so the distance is measured against a point on the XY plane.
        var foot = new Vector3d(start.X + ratio * dx, start.Y + ratio * dy, 0);
        return PointDistance(point, foot);
    }

    /// <summary>
    /// Each hook shows a dialog window and returns its result as a Task of bool; the value is null
    /// until it is set.
    /// </summary>
    public Func<Dialogs.GeoSheetWindow, Task<bool>>? GeoSheetDialog { get; set; }
    public Func<Dialogs.GeoStampWindow, Task<bool>>? GeoStampDialog { get; set; }
    public Func<Dialogs.GeoSheetBlocksWindow, Task<bool>>? GeoSheetBlocksDialog { get; set; }
}
