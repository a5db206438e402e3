using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives.PopupPositioning;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using JalteTia.App.Controls;
using JalteTia.App.Services;
using JalteTia.App.Services.Sigef;
using JalteTia.Assistant.Engineering.Areas;
using JalteTia.Geo;
using JalteTia.Geo.Areas;
using JalteTia.Geo.Points;
using JalteTia.Geo.Projections;

namespace JalteTia.App.Dialogs;

/// <summary>
/// Booked areas, parcels, SIGEF tracts and other ownership layers over the public base
/// maps: pick features with the mouse, see their theme totals, then import them into
/// the open drawing or open the SIGEF page of a tract.
/// </summary>
public sealed partial class AreasWindow : UmbrellaWindow
{
    /// <summary>
    /// Refresh the theme columns for the chosen features -- one total per theme column --
    /// and the line under them.
    /// </summary>
    private void UpdateThemeCounts()
    {
        var sel = SelectedCars;
        _dataPanel.IsVisible = sel.Count > 0 || _enabledLayers.Contains("car");

        // With more than ten areas selected every theme cell is blanked and the footer explains
        // why, so totals are only shown for a bounded selection.
        var measured = ThemeTarget;
        var limited = sel.Count > 10;
        foreach (var theme in AreaCatalog.Themes.Themes)
        {
            if (!_themeCountLabels.TryGetValue(theme.Id, out var cell))
                continue;

            string? error = null;
            // A theme cell stays empty unless its theme is switched on, there is a target area,
            // and the selection is within the limit.
            if (!_enabledThemes.Contains(theme.Id) || measured == null || limited)
            {
                cell.Text = "";
            }
            else if (!_themeResults.TryGetValue(measured.Code, out var themed)
                || !themed.Requested.Contains(theme.Id))
            {
                // The hourglass marks a code whose theme load is still pending; a code neither
                // loaded nor pending shows nothing.
                cell.Text = _loadedThemes.Contains(measured.Code) ? "🛛" : "";
            }
            else if (themed.Errors.TryGetValue(theme.Id, out var failure))
            {
                cell.Text = "🛑";
                error = failure;
            }
            else
            {
                var (ha, count) = themed.Total(theme.Id);
                // The service-reported area wins over the computed one when present; with a source
                // of zero or less the percentage is left off, avoiding a division by zero.
                var sourceHa = measured.ServiceAreaHa ?? measured.ComputedAreaHa;
                // For example 12.5 ha matched inside a 50 ha area reads "12.50 ha · 25.0%"; a
                // theme with no matches shows a dash instead.
                cell.Text = count == 0
                    ? "—"
                    : ha.ToString("N2", Culture) + " ha" + (sourceHa > 0
                        ? " · " + (ha / sourceHa * 100).ToString("N1", Culture) + "%"
                        : "");
                error = count == 0 ? "No spatial match" : CountText(count, "match", cpk.iqh.bEE()) + " inside the area";
            }

            // The tooltip is cleared (null) for blank and pending cells, so stale error text never
            // lingers.
            ToolTip.SetTip(cell, error);
        }

        _dataSources.Text = limited
            ? "Only area code can load characteristics when more than 10 areas are selected."
            : measured != null
                ? sel.Count > 1
                    ? $"All {AreaImport.ShortCode("car", measured.Code)} · {sel.Count.ToString(Culture)}"
                    : _enabledThemes.Count == 0 ? "— enter one area to show its columns" : "— select one area"
                : "none in this view";
    }

    /// <summary>The features shown under a point of the view.</summary>
    /// <param name="p">The point, in the view's pixels.</param>
    public IReadOnlyList<AreaFeature> FeaturesAt(Point p)
    {
        // ScreenToLatLon answers latitude first, while LonLat takes longitude first; the swap here
        // is deliberate.
        var (lat, lon) = Map.ScreenToLatLon(p);
        return FeaturesAt(new LonLat(lon, lat));
    }

    /// <summary>
    /// Everything shown at a point, dropping repeats, smallest first -- the switched-on
    /// layers' features plus the kept ones of the same layer.
    /// </summary>
    /// <param name="at">The point.</param>
    public IReadOnlyList<AreaFeature> FeaturesAt(LonLat at)
    {
        // Keys are compared ordinally so a feature kept in the selection and also present in its
        // layer is listed once.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var found = new List<AreaFeature>();
        // Layers are walked in LayerOrder order and only switched-on ones count; within a layer the
        // smallest bounds come first, so nested parcels beat the tracts around them.
        foreach (var layer in LayerOrder)
            if (_enabledLayers.Contains(layer))
                foreach (var f in Features(layer).Concat(_selected.Where(s => s.LayerId == layer))
                             .Where(f => f.Bounds.Contains(at))
                             .OrderBy(f => f.Bounds.Width * f.Bounds.Height))
                    if (seen.Add(f.Key)) found.Add(f);

        return found;
    }

    /// <summary>A click on the view, handed on as a map point.</summary>
    /// <param name="p">The point, in the view's pixels.</param>
    /// <param name="modifiers">The keys held.</param>
    private Task ClickAt(Point p, KeyModifiers modifiers)
    {
        var (lat, lon) = Map.ScreenToLatLon(p);
        return SelectAt(new LonLat(lon, lat), modifiers, p);
    }

    /// <summary>
    /// Ask which of the features under the click to take -- through the test hook, or a
    /// menu of the first twelve at the point; closing the menu answers null.
    /// </summary>
    /// <param name="features">The candidates.</param>
    /// <param name="at">Where to open the menu, in the view's pixels.</param>
    private Task<AreaFeature> ChooseAsync(IReadOnlyList<AreaFeature> features, Point? at)
    {
        if (ChooseOverride is { } choose)
            return choose(features);

        // The menu answers at most once: TrySetResult ignores the Closed event that follows an
        // item click, which would otherwise overwrite the choice with null.
        var chosen = new TaskCompletionSource<AreaFeature>();
        var menu = new ContextMenu { Name = cpk.iqh.bEj() };
        foreach (var feature in features.Take(12))
        {
            var item = new MenuItem { Header = RowText(feature) };
            item.Click += (_, _) => chosen.TrySetResult(feature);
            menu.Items.Add(item);
        }

        menu.Closed += (_, _) => chosen.TrySetResult(null!);
        // With a point and a hosting control the menu opens just beside the cursor; otherwise it
        // falls back to the map's default placement.
        if (at is { } point && _mapPresenter.Content is Control host)
        {
            menu.Placement = PlacementMode.AnchorAndGravity;
            menu.PlacementRect = new Rect(point.X, point.Y, 1, 1);
            menu.PlacementAnchor = PopupAnchor.BottomRight;
            menu.PlacementGravity = PopupGravity.BottomRight;
            menu.Open(host);
        }
        else
        {
            menu.Open(Map);
        }

        return chosen.Task;
    }

    /// <summary>Keep every feature in a box dragged on the view.</summary>
    /// <param name="box">The box, in the view's pixels.</param>
    private void SelectRect(Rect box)
    {
        // The top-left corner gives the north-west pair and the bottom-right the south-east, so
        // the box is built as west, south, east, north.
        var (top, left) = Map.ScreenToLatLon(box.TopLeft);
        var (bottom, right) = Map.ScreenToLatLon(box.BottomRight);
        SelectWithin(new GeoBox(left, bottom, right, top));
    }

    /// <summary>
    /// Add the switched-on layers' features touching the box to the kept ones; the last
    /// one added becomes the focus.
    /// </summary>
    /// <param name="box">The box.</param>
    internal void SelectWithin(GeoBox box)
    {
        var added = 0;
        foreach (var layer in LayerOrder.Where(_enabledLayers.Contains))
            foreach (var f in Features(layer).Where(f => box.Intersects(f.Bounds)))
            {
                // Features already kept are skipped by key, so dragging the same box twice adds
                // nothing and leaves the focus where it was.
                if (!_selected.Any(s => s.Key == f.Key))
                {
                    _selected.Add(f);
                    added++;
                }
            }

        // Focus moves only when something new was added, to the last feature appended.
        if (added > 0)
            _searchFeature = _selected[^1];

        SelectionChanged();
    }

    private void SelectionChanged()
    {
        LoadSelectedThemes();
        RefreshSidePanel();
        Redraw();
    }

    /// <summary>Keep a feature -- alone, or on top of the kept ones.</summary>
    /// <param name="f">The feature.</param>
    /// <param name="add">Keep the others too.</param>
    public void Select(AreaFeature f, bool add = false)
    {
        // Without add the selection is replaced; the feature then always becomes the focus, even
        // if it was already kept.
        if (!add)
            _selected.Clear();

        if (!_selected.Any(s => s.Key == f.Key))
            _selected.Add(f);

        _searchFeature = f;
        SelectionChanged();
    }

    /// <summary>Drop a kept feature.</summary>
    /// <param name="f">The feature.</param>
    public void Unselect(AreaFeature f)
    {
        _selected.RemoveAll(s => s.Key == f.Key);
        // The focus is dropped with the feature so it never points at something no longer kept.
        if (_searchFeature?.Key == f.Key)
            _searchFeature = null;

        SelectionChanged();
    }

    /// <summary>Drop every kept feature.</summary>
    public void ClearSelection()
    {
        // An empty selection returns early so no refresh runs for a no-op.
        if (_selected.Count == 0)
            return;

        _selected.Clear();
        SelectionChanged();
    }

    /// <summary>Center the view on a feature, fitting it when it would not fit.</summary>
    /// <param name="f">The feature.</param>
    public void CenterOn(AreaFeature f)
    {
        var view = ViewBox;
        // A feature taking more than 90% of the view in either direction is fitted with padding
        // instead of merely centered, keeping it whole on screen.
        if (f.Bounds.Width > view.Width * 0.9 || f.Bounds.Height > view.Height * 0.9)
        {
            FitTo(f.Bounds, 18);
            return;
        }

        CenterView(f.Bounds.Center.Lat, f.Bounds.Center.Lon, null);
    }

    /// <summary>The cursor moved over the view, or left it.</summary>
    /// <param name="p">The point, in the view's pixels; null once it left.</param>
    private void HoverAtScreen(Point? p)
    {
        if (p is { } point)
        {
            var (lat, lon) = Map.ScreenToLatLon(point);
            HoverAt(new LonLat(lon, lat));
            return;
        }

        HoverAt(default(LonLat?));
    }

    /// <summary>Show the cursor coordinates and ring the topmost feature under them.</summary>
    /// <param name="at">The point; null once the cursor left.</param>
    internal void HoverAt(LonLat? at)
    {
        _searchSummary.Text = at is { } p ? CursorText(p.Lat, p.Lon) : "";
        var hovered = at is { } q ? FeaturesAt(q).FirstOrDefault() : null;
        // Refreshes run only when the topmost feature changes, not on every pixel of movement.
        if (hovered?.Key != _dataFeature?.Key)
        {
            _dataFeature = hovered;
            BuildData();
            SyncHeart();
        }
    }

    /// <summary>Latitude and longitude, plus the UTM position where a zone applies.</summary>
    /// <param name="lat">The latitude.</param>
    /// <param name="lon">The longitude.</param>
    public static string CursorText(double lat, double lon)
    {
        var text = lat.ToString(cpk.iqh.bEK(), Culture) + cpk.iqh.bEk() + lon.ToString(cpk.iqh.bEK(), Culture) + cpk.iqh.bEL();
        var zone = PointCoordinates.Zone(lon);
        // UTM is appended only when a SIRGAS system exists for the zone and hemisphere; elsewhere
        // the text is plain latitude and longitude.
        if (PointCoordinates.SirgasUtm(zone, lat < 0) is { } code && CoordinateSystems.Find(code) is { } system)
        {
            var (east, north) = system.FromLatLong(lat, lon);
            text += cpk.iqh.bEl() + zone.ToString(CultureInfo.InvariantCulture) + (lat < 0 ? cpk.iqh.FU() : cpk.iqh.Fv())
                + cpk.iqh.BM() + east.ToString(cpk.iqh.Fq(), Culture)
                + cpk.iqh.bEM() + north.ToString(cpk.iqh.Fq(), Culture) + cpk.iqh.bEm();
        }

        return text;
    }

    /// <summary>Show the search title, and pass it to the web map.</summary>
    /// <param name="title">The title; empty hides it.</param>
    private void SetSearchTitle(string title)
    {
        _searchMessage = title;
        _resultsHint.Text = title;
        _resultsHint.IsVisible = title.Length > 0;
        ToolTip.SetTip(_resultsHint, title.Length > 0 ? title : null);
        if (UsesWebMap)
            Post(new { type = cpk.iqh.BaI(), text = title });
    }

    /// <summary>The kept features, the chosen themes and how to load them.</summary>
    public AreaImportRequest ImportRequest
    {
        get
        {
            var request = new AreaImportRequest([.. _selected]);
            // Themes are requested only when areas of the "car" kind are selected; otherwise an
            // empty list is sent.
            if (SelectedCars.Count > 0)
                request = request with { Themes = [.. AreaCatalog.Themes.Themes.Where(IsThemeOn).Select(t => t.Id)] };
            else
                request = request with { Themes = Array.Empty<string>() };
            request = request with { LoadThemes = _client.ThemesAsync };
            return request;
        }
    }

    /// <summary>Import the kept features into the drawing.</summary>
    public Task ImportAsync()
    {
        if (_selected.Count != 0 && _actions.Import is { } import)
            return import(ImportRequest);

        return Task.CompletedTask;
    }

    /// <summary>The kept SIGEF tract -- the focused one, else the first.</summary>
    public AreaFeature? SigefTarget
    {
        get
        {
            var focus = _searchFeature;
            // The focus is used only if it is a SIGEF tract still in the selection; otherwise the
            // first kept tract is used, or null when there is none.
            if (focus == null || focus.LayerId != cpk.iqh.xg() || !_selected.Any(f => f.Key == focus.Key))
                return _selected.FirstOrDefault(f => f.LayerId == cpk.iqh.xg());

            return focus;
        }
    }

    /// <summary>The page of a SIGEF tract on the site.</summary>
    /// <param name="home">The site.</param>
    /// <param name="code">The tract code.</param>
    public static Uri SigefPage(Uri home, string code) =>
        new(home, cpk.iqh.bEN() + Uri.EscapeDataString(code.Trim().ToLowerInvariant()) + cpk.iqh.nt());

    /// <summary>Open the SIGEF page of the kept tract.</summary>
    public void OpenSigef()
    {
        var target = SigefTarget;
        if (target != null)
            _actions.OpenSigef?.Invoke(SigefPage(SigefSite.Current.Home, target.Code));
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // Escape clears the selection only while it is non-empty and the _searchBox control does not hold
        // focus, leaving Escape to that control otherwise.
        if (e.Key == Key.Escape && _selected.Count > 0 && FocusManager?.GetFocusedElement() != _searchBox)
        {
            ClearSelection();
            e.Handled = true;
        }
    }

    /// <summary>Press a button from code.</summary>
    /// <param name="button">The button.</param>
    internal static void RaiseClick(Button button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>Whether the web map shows instead of the bare view.</summary>
    public bool UsesWebMap => _mapChannel != null;

    /// <summary>
    /// With the web map, the view state comes from the last position it reported in _frame rather than
    /// from the bare map control.
    /// </summary>
    private (double, double) ViewCenter => UsesWebMap ? (_frame.Item1, _frame.Item2) : Map.Center;

    public int ViewZoom => UsesWebMap ? (int)Math.Round(_frame.Item3) : Map.Zoom;

    private double ViewZoomExact => UsesWebMap ? _frame.Item3 : Map.Zoom;

    private Size ViewSize => UsesWebMap ? new Size(_frame.Item4, _frame.Item5) : Map.Bounds.Size;

    /// <summary>Center the view, optionally at a zoom; the web map re-checks once it rests.</summary>
    /// <param name="lat">The latitude.</param>
    /// <param name="lon">The longitude.</param>
    /// <param name="zoom">The zoom; null keeps it.</param>
    private void CenterView(double lat, double lon, int? zoom)
    {
        if (!UsesWebMap)
        {
            if (zoom == null)
                Map.Center = (lat, lon);
            else
                Map.CenterOn(lat, lon, zoom);
            return;
        }

        // The cached position is updated at once so later reads see the new center before the page
        // answers; width and height are kept.
        _frame = (lat, lon, zoom ?? _frame.Item3, _frame.Item4, _frame.Item5);
        Post(new { type = cpk.iqh.bEn(), lat, lon, zoom, animate = true });
        // Restarting the timer postpones the re-check until the page has stopped moving.
        _refreshTimer.Stop();
        _refreshTimer.Start();
    }

    /// <summary>
    /// Once the web map is gone, hand the bare map view back into the window and refresh
    /// in the background.
    /// </summary>
    private void NativeMap()
    {
        // Runs only once the web map is gone and a hosting control still exists; repeated calls do
        // nothing.
        if (UsesWebMap || WebHost == null)
            return;

        WebHost = null;
        _mapPresenter.Content = _mapHost;
        Dispatcher.UIThread.Post(OnBareViewRestored, DispatcherPriority.Background);
    }

    /// <summary>Wire a browser's tiles and messages, and drive it as the web map.</summary>
    /// <param name="browser">The browser.</param>
    private void AttachBrowser(WebMapBrowser browser)
    {
        browser.Tiles = LoadTileAsync;
        browser.TileAnswered += ShowTileStatus;
        browser.Message += OnMapMessage;
        AdoptWebMap(new BrowserChannel(browser));
    }

    /// <summary>Drive the web map through a channel, dropping the tiles loaded so far.</summary>
    /// <param name="channel">The driven page.</param>
    internal void AdoptWebMap(IAreasMapChannel? channel)
    {
        _mapChannel = channel;
        // Tiles loaded for an earlier page are dropped so the new channel starts from a clean
        // cache.
        _ringCache.Clear();
        _addressText = _pointAddress = "";
    }

    /// <summary>Send one object to the page as JSON.</summary>
    /// <param name="message">The object.</param>
    private void Post(object message) => _mapChannel?.Post(JsonSerializer.Serialize(message));

    /// <summary>Tell the web map the base map kind, forgetting the hosting's extent.</summary>
    private void AnnounceKind()
    {
        if (!UsesWebMap)
            return;

        // The remembered extent is forgotten because it belonged to the previous base map kind.
        _lastTile = null;
        Post(new { type = cpk.iqh.aZ(), kind = WebMapBrowser.KindName(Map.Kind) });
    }
}
