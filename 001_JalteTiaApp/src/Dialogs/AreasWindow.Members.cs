using System.Globalization;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using JalteTia.App.Controls;
using JalteTia.App.Services;
using JalteTia.Assistant.Engineering.Areas;
using JalteTia.Geo;
using JalteTia.Geo.Areas;

namespace JalteTia.App.Dialogs;

// Members of AreasWindow its other parts share: the view box, fitting, the web map's start, the scene
// groups, the side panel's refreshes, the window's and the map's handlers, and the layout.
public sealed partial class AreasWindow
{
    /// <summary>How long the view must rest before the layers are queried again.</summary>
    private static readonly TimeSpan Debounce = TimeSpan.FromMilliseconds(400);

    /// <summary>Numbers, areas and coordinates are written the Brazilian way, as the imports do.</summary>
    private static readonly CultureInfo Culture = CultureInfo.GetCultureInfo("pt-BR");

    /// <summary>The order layers are walked in when looking for the features under a point.</summary>
    private static IEnumerable<string> LayerOrder => AreaCatalog.Layers.Select(l => l.Id);

    /// <summary>The layer switches of the side panel, by layer id.</summary>
    private readonly Dictionary<string, CheckBox> _layerToggles = new(StringComparer.Ordinal);

    /// <summary>The part of the world the view shows.</summary>
    public GeoBox ViewBox
    {
        get
        {
            var (lat, lon) = ViewCenter;
            var zoom = ViewZoomExact;
            var size = ViewSize;
            var (x, y) = WebMercator.ToPixel(lat, lon, zoom);
            var (north, west) = WebMercator.FromPixel(x - size.Width / 2, y - size.Height / 2, zoom);
            var (south, east) = WebMercator.FromPixel(x + size.Width / 2, y + size.Height / 2, zoom);
            return new GeoBox(west, south, east, north);
        }
    }

    /// <summary>The highest zoom, up to <paramref name="maxZoom"/>, at which the box fits the view; centred on it.</summary>
    private void FitTo(GeoBox box, int maxZoom)
    {
        var size = ViewSize;
        // Before the first layout the view has no size; the initial frame's size stands in.
        if (size.Width <= 0 || size.Height <= 0) size = new Size(_frame.Width, _frame.Height);
        CenterView(box.Center.Lat, box.Center.Lon, Math.Min(FitZoomFor(box, size), maxZoom));
    }

    private static int FitZoomFor(GeoBox box, Size size)
    {
        for (var z = MapView.MaxZoom; z > MapView.MinZoom; z--)
        {
            var (x0, y0) = WebMercator.ToPixel(box.North, box.West, z);
            var (x1, y1) = WebMercator.ToPixel(box.South, box.East, z);
            if (x1 - x0 <= size.Width && y1 - y0 <= size.Height) return z;
        }

        return MapView.MinZoom;
    }

    /// <summary>Where the web map starts: the project's zone, else the drawing, else the initial frame.</summary>
    private (double Lat, double Lon, double Zoom) WebMapStart()
    {
        GeoBox? box = _polygon is { } polygon ? PolygonFitBox(polygon) : _start.Drawing;
        if (box is { IsEmpty: false } b)
            return (b.Center.Lat, b.Center.Lon, Math.Min(FitZoomFor(b, new Size(_frame.Width, _frame.Height)), 18));
        return (_frame.OriginX, _frame.OriginY, _frame.Unit);
    }

    /// <summary>A click on the map: take the feature under it, asking when several are.</summary>
    /// <param name="at">The point.</param>
    /// <param name="modifiers">Ctrl or Shift add to the kept features, or drop one already kept.</param>
    /// <param name="screen">Where the click was in the view, for the menu; null opens it on the map.</param>
    private async Task SelectAt(LonLat at, KeyModifiers modifiers, Point? screen = null)
    {
        var add = (modifiers & (KeyModifiers.Control | KeyModifiers.Shift)) != 0;
        var features = FeaturesAt(at);
        if (features.Count == 0)
        {
            if (!add) ClearSelection();
            return;
        }

        var feature = features.Count == 1 ? features[0] : await ChooseAsync(features, screen);
        if (feature is null) return;
        if (add && _selected.Any(s => s.Key == feature.Key)) Unselect(feature);
        else Select(feature, add);
    }

    /// <summary>A tile for the web map, from the tile service; none without one.</summary>
    private async Task<byte[]> LoadTileAsync(TileKey key)
        => _tiles is { } tiles ? await tiles.GetTileAsync(key) ?? [] : [];

    /// <summary>The scene the map draws: one group per switched-on layer, then the zone's overlaps.</summary>
    private IEnumerable<(string Key, int Fill, List<SceneItem> Items)> SceneGroups()
    {
        foreach (var layer in AreaCatalog.Layers.Where(layer => _enabledLayers.Contains(layer.Id)))
        {
            var items = Features(layer.Id).Concat(_selected.Where(f => f.LayerId == layer.Id)).DistinctBy(f => f.Key)
                .Select(f => new SceneItem(f.Key, layer.ColorFor(f.StatusCode), layer.FillOpacity, layer.StrokeOpacity, 1.5, LabelFor(f), f.Polygons, f.Bounds))
                .ToList();
            yield return (layer.Id, 1, items);
        }

        if (_overlaps.Count > 0)
            yield return (OverlapLayer, 1, _overlaps.Select(o => new SceneItem(OverlapLayer + "\u001f" + o.Feature.Key, OverlapColor, 0.45, 1.0, 2.0, string.Empty, o.Pieces, o.Bounds)).ToList());
    }

    /// <summary>Load the layers' features around the project's zone, then recompute its overlaps.</summary>
    private async Task LoadPolygonLayersAsync(AreaDrawingPolygon polygon, GeoBox box, int zoom, List<AreaLayer> layers, CancellationToken token)
    {
        foreach (var layer in layers)
        {
            var result = await _client.LoadAsync(layer, box, zoom, token);
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // A zone replaced meanwhile has cancelled this load; its results are dropped.
                if (token.IsCancellationRequested || _polygon != polygon) return;
                _overlapResults[layer.Id] = result;
                ComputeOverlaps();
                RefreshSidePanel();
                Redraw();
            });
        }
    }

    /// <summary>With the zone too large to load, the overlaps come from the switched-on layers.</summary>
    private bool IsLayerOn(AreaLayer layer) => _enabledLayers.Contains(layer.Id);

    private IEnumerable<AreaFeature> LayerFeatures(AreaLayer layer) => Features(layer.Id);

    /// <summary>Only the layers of the zone's current load count.</summary>
    private bool IsCurrentOverlapLayer(KeyValuePair<string, AreaLayerResult> entry) => _overlapLayers.Contains(entry.Key);

    /// <summary>A theme the user switched on.</summary>
    private bool IsThemeOn(AreaTheme theme) => _enabledThemes.Contains(theme.Id);

    /// <summary>Show or hide the side panel with its divider.</summary>
    private void SetSideVisible(bool value)
    {
        _sidePanel.IsVisible = value;
        _sideDivider.IsVisible = value;
        _sideSplitter.IsVisible = value;
    }

    /// <summary>Load the chosen themes of the kept CAR areas not loaded yet, and show the totals.</summary>
    private void LoadSelectedThemes()
    {
        var cars = SelectedCars;
        if (_enabledThemes.Count > 0 && cars.Count is > 0 and <= 10)
        {
            IReadOnlyCollection<string> themes = _enabledThemes.ToList();
            foreach (var car in cars)
            {
                var code = car.Code;
                if (_themeResults.TryGetValue(code, out var done) && themes.All(done.Requested.Contains)) continue;
                // The code stays in the pending set while its load runs, so it is asked for once.
                if (!_loadedThemes.Add(code)) continue;
                ThemesPending = BackgroundWork.GuardAsync(ServiceName, async () =>
                {
                    AreaThemeResult result;
                    try { result = await _client.ThemesAsync(code, themes); }
                    finally { await Dispatcher.UIThread.InvokeAsync(() => _loadedThemes.Remove(code)); }
                    await Dispatcher.UIThread.InvokeAsync(() => { _themeResults[code] = result; UpdateThemeCounts(); Redraw(); });
                });
            }
        }

        UpdateThemeCounts();
    }

    /// <summary>The side panel after a change: kept features, data, theme totals, zone.</summary>
    private void RefreshSidePanel()
    {
        BuildFeatureList();
        BuildData();
        UpdateThemeCounts();
        RefreshZoneReport();
    }

    /// <summary>The layer switches follow the switched-on set.</summary>
    private void SyncLayerToggles()
    {
        foreach (var (id, check) in _layerToggles) check.IsChecked = _enabledLayers.Contains(id);
    }

    /// <summary>The per-layer counts.</summary>
    private void RefreshLayerCounts()
    {
        foreach (var (id, label) in _layerCountLabels) label.Text = _countTexts.GetValueOrDefault(id, string.Empty);
    }

    /// <summary>The project's zone: its overlaps, their total and one row each.</summary>
    private void RefreshZoneReport()
    {
        var polygon = _polygon;
        _report.IsVisible = polygon is not null;
        _areaInfo.Children.Clear();
        if (polygon is null)
        {
            _areaTitle.Text = _areaCode.Text = _fullText.Text = string.Empty;
            return;
        }

        _areaTitle.Text = polygon.Name;
        _areaCode.Text = CountText(_overlaps.Count, Strings.AreasOverlapOne, Strings.AreasOverlapMany)
            + cpk.iqh.ah() + _overlapArea.ToString("N2", Culture) + " ha";
        _fullText.Text = _overlapBusy ? Strings.AreasZoneTooLarge : string.Empty;
        foreach (var overlap in _overlaps)
            _areaInfo.Children.Add(new TextBlock { Text = OverlapName(overlap.Feature) + cpk.iqh.ah() + overlap.OverlapHa.ToString("N2", Culture) + " ha", TextWrapping = TextWrapping.Wrap });
    }

    /// <summary>The web map is back to the bare view: query the layers for it.</summary>
    private void OnBareViewRestored()
    {
        _searching = true;
        StartLoad();
        Redraw();
    }

    /// <summary>The web map page is up: query the layers and draw.</summary>
    private void OnWebMapReady()
    {
        StartLoad();
        Redraw();
    }

    /// <summary>The cursor left the web map.</summary>
    private void OnWebMapLeft() => HoverAt(null);

    /// <summary>The browser of the web map could not be made: the bare view is used.</summary>
    private void OnWebMapFailed(string reason)
    {
        AppLog.Warn("areas map: " + reason);
        NativeMap();
    }

    /// <summary>The view rested: query the layers again.</summary>
    private void OnRefreshTick(object? sender, EventArgs e)
    {
        _refreshTimer.Stop();
        StartLoad();
    }

    /// <summary>The bare view moved: query once it rests.</summary>
    private void OnViewChanged()
    {
        _refreshTimer.Stop();
        _refreshTimer.Start();
    }

    /// <summary>A resized bare view is queried again once it rests.</summary>
    private void OnMapPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property != BoundsProperty) return;
        _refreshTimer.Stop();
        _refreshTimer.Start();
    }

    /// <summary>A click on the bare view.</summary>
    private void OnMapClicked(Point p, KeyModifiers modifiers) => _ = BackgroundWork.GuardAsync(ServiceName, () => ClickAt(p, modifiers));

    /// <summary>
    /// The window is shown: the bare view goes to the zone or the drawing and is queried; the web map
    /// does so once its page reports that it is up.
    /// </summary>
    private void OnWindowOpened(object? sender, EventArgs e)
    {
        if (_polygon is not null) StartPolygonLoad();
        if (WebHost is not null) return;
        if (_polygon is { } polygon) FitTo(PolygonFitBox(polygon), 17);
        else if (_start.Drawing is { IsEmpty: false } drawing) FitTo(drawing, 18);
        _searching = true;
        StartLoad();
    }

    /// <summary>The window closed: stop the loads, and let go of the client when it is the window's own.</summary>
    private void OnWindowClosed(object? sender, EventArgs e)
    {
        _refreshTimer.Stop();
        _queryCts?.Cancel();
        _overlapCts?.Cancel();
        if (_ownsClient) _client.Dispose();
    }

    /// <summary>The window's content: the side panel, its divider and the map.</summary>
    private Control BuildLayout()
    {
        var searchRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 4 };
        searchRow.Children.Add(_searchBox);
        searchRow.Children.Add(_searchButton);
        Grid.SetColumn(_searchButton, 1);
        _searchButton.Click += (_, _) => _ = BackgroundWork.GuardAsync(ServiceName, () => Search(_searchBox.Text ?? string.Empty));
        _searchBox.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Enter) return;
            e.Handled = true;
            _ = BackgroundWork.GuardAsync(ServiceName, () => Search(_searchBox.Text ?? string.Empty));
        };

        var layers = new StackPanel { Spacing = 2 };
        foreach (var layer in AreaCatalog.Layers)
        {
            var id = layer.Id;
            var (red, green, blue) = AreaLayer.Rgb(layer.Color);
            var check = new CheckBox { Content = layer.Name, IsChecked = _enabledLayers.Contains(id), MinWidth = 0, VerticalAlignment = VerticalAlignment.Center };
            ToolTip.SetTip(check, layer.Description);
            check.IsCheckedChanged += (_, _) => SetLayer(id, check.IsChecked == true);
            var swatch = new Border { Width = 12, Height = 12, CornerRadius = new CornerRadius(2), Margin = new Thickness(0, 0, 6, 0), Background = new SolidColorBrush(Color.FromRgb(red, green, blue)), VerticalAlignment = VerticalAlignment.Center };
            var count = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Classes = { "Muted" } };
            _layerToggles[id] = check;
            _layerCountLabels[id] = count;
            var row = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
            row.Children.Add(swatch);
            row.Children.Add(check);
            row.Children.Add(count);
            Grid.SetColumn(check, 1);
            Grid.SetColumn(count, 2);
            layers.Children.Add(row);
        }

        var themes = new StackPanel { Spacing = 1 };
        foreach (var theme in AreaCatalog.Themes.Themes)
        {
            var id = theme.Id;
            var check = new CheckBox { Content = theme.Name, IsChecked = _enabledThemes.Contains(id), MinWidth = 0, VerticalAlignment = VerticalAlignment.Center };
            ToolTip.SetTip(check, theme.Description);
            check.IsCheckedChanged += (_, _) => SetTheme(id, check.IsChecked == true);
            var cell = new TextBlock { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Right };
            _layerChecks[id] = check;
            _themeCountLabels[id] = cell;
            var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            row.Children.Add(check);
            row.Children.Add(cell);
            Grid.SetColumn(cell, 1);
            themes.Children.Add(row);
        }

        _dataPanel.Children.Add(themes);
        _dataPanel.Children.Add(_dataSources);

        var datasetsHead = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        datasetsHead.Children.Add(_datasetsTitle);
        datasetsHead.Children.Add(_clearDatasets);
        Grid.SetColumn(_clearDatasets, 1);
        _clearDatasets.Click += (_, _) => ClearSelection();

        var brandText = new StackPanel { Spacing = 1, Children = { _serviceCaption, _address } };
        Grid.SetColumn(brandText, 1);
        _brandHeader.Children.Add(_brandIcon);
        _brandHeader.Children.Add(brandText);
        _brandPanels.Children.Add(_serviceFooter);
        _brandPanels.Children.Add(_addressRow);
        _serviceSection.Children.Add(_panelTitle);
        _serviceSection.Children.Add(_brandHeader);
        _serviceSection.Children.Add(_brandPanels);

        _copyData.Click += async (_, _) =>
        {
            if (TopLevel.GetTopLevel(this)?.Clipboard is { } clipboard)
                await clipboard.SetTextAsync(string.Join(Environment.NewLine, _overlaps.Select(o => OverlapName(o.Feature) + cpk.iqh.ah() + o.OverlapHa.ToString("N2", Culture) + " ha")));
        };
        _report.Children.Add(_areaTitle);
        _report.Children.Add(_areaCode);
        _report.Children.Add(_areaInfo);
        _report.Children.Add(_fullText);
        _report.Children.Add(_copyData);

        var side = new StackPanel { Spacing = 8, Margin = new Thickness(12, 10) };
        side.Children.Add(searchRow);
        side.Children.Add(_resultsHint);
        side.Children.Add(_results);
        side.Children.Add(layers);
        side.Children.Add(_dataPanel);
        side.Children.Add(datasetsHead);
        side.Children.Add(_selectionHint);
        side.Children.Add(_datasets);
        side.Children.Add(_serviceSection);
        side.Children.Add(_report);

        var status = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(12, 4) };
        status.Children.Add(_status);
        status.Children.Add(_searchSummary);
        Grid.SetColumn(_searchSummary, 1);
        var sideDock = new DockPanel();
        DockPanel.SetDock(status, Dock.Bottom);
        sideDock.Children.Add(status);
        sideDock.Children.Add(new ScrollViewer { Content = side, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled });
        _sidePanel.Child = sideDock;

        _mapHost.Children.Add(Map);
        _sideDivider.Width = 1;
        _sideDivider.Bind(Border.BackgroundProperty, _sideDivider.GetResourceObservable("UmbrellaBorderStrong"));

        _rootGrid = new Grid { ColumnDefinitions = new ColumnDefinitions { new ColumnDefinition(GridLength.Auto) { MinWidth = 0 }, new ColumnDefinition(GridLength.Auto), new ColumnDefinition(1, GridUnitType.Star) } };
        _rootGrid.Children.Add(_sidePanel);
        _rootGrid.Children.Add(_sideDivider);
        _rootGrid.Children.Add(_sideSplitter);
        _rootGrid.Children.Add(_mapPresenter);
        Grid.SetColumn(_sideDivider, 1);
        Grid.SetColumn(_sideSplitter, 1);
        Grid.SetColumn(_mapPresenter, 2);
        _sidePanel.MinWidth = SideMin;
        _sidePanel.MaxWidth = SideMax;
        return _rootGrid;
    }
}

/// <summary>Prefetches the tiles a view needs into the tile cache.</summary>
internal static class MapTileServiceCoverage
{
    public static async Task EnsureCoverageAsync(this MapTileService tiles, GeoBox box, int zoom, MapKind kind)
    {
        var (x0, y0) = WebMercator.ToPixel(box.North, box.West, zoom);
        var (x1, y1) = WebMercator.ToPixel(box.South, box.East, zoom);
        foreach (var (x, y) in WebMercator.TilesCovering(x0, y0, x1, y1, zoom))
            await tiles.GetTileAsync(new TileKey(kind, zoom, x, y));
    }
}

public sealed partial class AreasWindow
{
    /// <summary>The title of a layer's data.</summary>
    private static string LayerCaption(string layerId) => AreaImport.Caption(AreaCatalog.Get(layerId));

    /// <summary>The icon of a layer's data.</summary>
    private static string LayerIcon(string layerId) => JalteTia.App.Controls.Icon.Boundary;

    /// <summary>How a switched-on layer's last load went: <see cref="StatusReceiver.Gone"/> when nothing
    /// came back, <see cref="StatusReceiver.Stale"/> when part failed, else empty.</summary>
    private string Statuses(string id, GeoBox view)
        => _layerResults.GetValueOrDefault(id) is not { Failures: > 0 } result ? string.Empty
            : result.Features.Count == 0 ? StatusReceiver.Gone : StatusReceiver.Stale;
}

/// <summary>The states <see cref="AreasWindow"/> reports a layer's load in (hidden texts: each is its own name).</summary>
internal static class StatusReceiver
{
    public static readonly string Stale = nameof(Stale);
    public static readonly string Gone = nameof(Gone);
}

/// <summary>A layer's load result as the Areas window reads it.</summary>
internal static class AreaLayerResultReading
{
    extension(AreaLayerResult result)
    {
        /// <summary>What failed, when a part of the load did.</summary>
        public string? Error => result.Failures > 0 ? result.Message : null;

        /// <summary>The layer was not queried: the view is below its zoom.</summary>
        public bool BelowMinZoom => result.Message == AreaLayerResult.Zoom(result.LayerId).Message;

        /// <summary>The load was cut at the layer's feature limit.</summary>
        public bool Note => result.Clipped;
    }

    extension(AreaLayer layer)
    {
        /// <summary>Notes of the layer itself: the catalog carries none.</summary>
        public IReadOnlyList<string> Status => [];
    }
}
