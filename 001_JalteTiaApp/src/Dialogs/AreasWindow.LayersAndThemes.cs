/*
 * Keeps track of which area layers and themes are switched on and loads layer features for the
 * current view in the background. From those results it rebuilds the count labels, the status
 * line, the list of selected features and the detail grid. SetLayer and SetTheme update the
 * enabled sets and save them through SectionMemory, then either start a load or just refresh and
 * redraw. StartLoad and Refresh share _layerResults and _queriedLayers: a layer stays pending
 * until its result is stored on the UI thread, and Refresh shows a placeholder for it until then.
 * ThemePieces and SyncThemes act only while one to ten selected features belong to the
 * AreaCatalog.Car layer.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using JalteTia.App.Controls;
using JalteTia.App.Services;
using JalteTia.Assistant.Engineering.Areas;
using JalteTia.Core;
using JalteTia.Geo.Areas;

namespace JalteTia.App.Dialogs;

public sealed partial class AreasWindow : UmbrellaWindow
{
    public void SetLayer(string id, bool on)
    {
        // Unknown ids return early, as do requests that leave the set unchanged (adding an id
        // already on, removing one already off), so nothing is saved or reloaded for a no-op
        // toggle.
        if (AreaCatalog.Find(id) is null || (on ? !_enabledLayers.Add(id) : !_enabledLayers.Remove(id))) { return; }
        if (!on)
        {
            // Turning a layer off drops its cached result and its pending mark, so Refresh shows
            // an empty count and StatusFor stops waiting on it; a data feature from that layer is
            // cleared as well.
            _layerResults.Remove(id);
            _queriedLayers.Remove(id);
            if (_dataFeature?.LayerId == id) { _dataFeature = null; }
        }
        // The saved list follows catalog order, not toggle order: enabling b and then a, in a
        // catalog ordered a,b, stores "a,b".
        SectionMemory.SetValue(Sb.L("[Bastidores]"), Sb.L("[layers]"), string.Join(',', AreaCatalog.Layers.Where(l => _enabledLayers.Contains(l.Id)).Select(l => l.Id)));
        SyncLayerToggles();
        // Enabling needs fresh data, and StartLoad refreshes and redraws by itself; disabling only
        // rebuilds the display from what is cached.
        if (on) { StartLoad(); return; }
        Refresh(); Redraw();
    }

    public Task ReloadAsync()
    {
        // When _searching is false, StartLoad returns early and this returns the previous Pending
        // task unchanged.
        _refreshTimer.Stop();
        StartLoad();
        return Pending;
    }

    private void StartLoad()
    {
        if (!_searching) return;
        // Cancelling the previous token makes that load's UI callbacks discard their results, so a
        // slow older load cannot overwrite newer data.
        _queryCts?.Cancel();
        var cts = _queryCts = new CancellationTokenSource();
        var token = cts.Token;
        var view = ViewBox;
        var zoom = ViewZoom;
        // Each load gets a new pending set, which the background loop captures, and _queriedLayers
        // is pointed at it.
        var pending = _queriedLayers = new HashSet<string>(StringComparer.Ordinal);
        var layers = AreaCatalog.Layers.Where(l => _enabledLayers.Contains(l.Id)).ToList();
        // Layers whose MinZoom is above the current zoom are not queried and get a Zoom result at
        // once; for example, zoom 10 with MinZoom 12 shows the zoom label instead of a count.
        foreach (var layer in layers.Where(l => zoom < l.MinZoom))
        {
            _layerResults[layer.Id] = AreaLayerResult.Zoom(layer.Id);
        }
        var load = layers.Where(l => zoom >= l.MinZoom).ToList();
        foreach (var layer in load)
        {
            pending.Add(layer.Id);
        }
        // Refresh runs before any load finishes so that pending layers already show the
        // placeholder.
        Refresh();
        Redraw();
        Pending = BackgroundWork.GuardAsync(Sb.L("[區 線繪]"), async () =>
        {
            // Layers load one after another, each awaited, using the view and zoom captured above,
            // so panning during the load does not change what this load requests.
            foreach (var layer in load)
            {
                var result = await _client.LoadAsync(layer, view, zoom, token);
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    // The check runs on the UI thread, so a load superseded by a newer StartLoad
                    // writes no result and removes nothing from the pending set.
                    if (token.IsCancellationRequested) return;
                    _layerResults[layer.Id] = result;
                    pending.Remove(layer.Id);
                    Refresh();
                    Redraw();
                });
            }
        });
    }

    private void Refresh()
    {
        // Counts include only features whose bounds intersect boxFor; a default GeoBox is used
        // when not searching.
        var boxFor = !_searching ? default(GeoBox) : ViewBox;
        foreach (var def in AreaCatalog.Layers)
        {
            var result = _layerResults.GetValueOrDefault(def.Id);
            // Checks in order: disabled gives empty; pending gives a placeholder; no result gives
            // empty; an error with no features gives the error label; below MinZoom gives the zoom
            // label. Otherwise the in-view count is shown, with a partial prefix when an error
            // came back with some features, e.g. prefix plus "3".
            _countTexts[def.Id] = !_enabledLayers.Contains(def.Id) ? "" :
                _queriedLayers.Contains(def.Id) ? Sb.L("[…]") :
                    result is null ? "" : result.Error is not null && result.Features.Count == 0 ? Sb.L("[錯誤]")
                        : result.BelowMinZoom ? Sb.L("[請放大]")
                        : (result.Error is null ? "" : Sb.L("[不全] ")) + result.Features.Count(f => boxFor.Intersects(f.Bounds)).ToString("N0", Culture);
        }
        // Every panel below is rebuilt from the same state just updated, so the count texts are
        // set first.
        _status.Text = StatusFor(boxFor);
        RefreshLayerCounts();
        BuildFeatureList();
        BuildData();
        UpdateThemeCounts();
        RefreshZoneReport();
    }

    private string StatusFor(GeoBox view)
    {
        var active = AreaCatalog.Layers.Where(d => _enabledLayers.Contains(d.Id)).ToList();
        // Status priority: no active layer, then any load still pending, then a Stale layer, then
        // Gone layers, then a layer at its feature cap, then a count of noted layers.
        if (active.Count == 0) return Sb.L("[一個板塊]");
        if (_queriedLayers.Count > 0) return Sb.L("[放大]");
        var over = active.Select(d => Statuses(d.Id, view))
            .FirstOrDefault(s => s == StatusReceiver.Stale);
        if (over is not null) return over;
        var unavailable = active.Select(d => Statuses(d.Id, view))
            .Where(s => s == StatusReceiver.Gone).ToList();
        if (unavailable.Count > 0)
        {
            return Sb.L("[尚在 ") + Chinese(unavailable);
        }
        // Only layers with Of set are checked; the lifted comparison is false when the layer has
        // no result yet.
        var over1 = active.FirstOrDefault(d => d.Of is not null && _layerResults.GetValueOrDefault(d.Id)?.Features.Count(f => view.Intersects(f.Bounds)) >= d.MaxFeatures);
        if (over1 is not null) return Sb.L("[不足 ") + over1.MaxFeatures.ToString("N0", Culture) + Sb.L(" 行，請見於 ") + over1.Of + Sb.L("]");
        // A layer counts once if its result has Note set or its definition has a non-empty Status
        // list.
        var note = active.Sum(d => (_layerResults.GetValueOrDefault(d.Id)?.Note ?? false) || d.Status is { Count: > 0 } ? 1 : 0);
        return note is 0 ? Sb.L("[及視野內]") : Count(note, Sb.L("[層省略]"), Sb.L("[層省略]")) + Sb.L("[產，交叉視野]");
    }

    /// <summary>
    /// Joins ["a","b","c"] as a, separator, b, conjunction, c; a single item is returned as is. The
    /// only caller passes a non-empty list.
    /// </summary>
    private static string Chinese(IReadOnlyList<string> p)
        => p.Count == 1 ? p[0] : string.Join(Sb.L("[、]"), p.Take(p.Count - 1)) + Sb.L("[及]") + p[^1];

    /// <summary>
    /// The singular noun is used only when n is exactly 1.
    /// </summary>
    private static string Count(int n, string noun, string nouns) => n.ToString("N0", Culture) + Sb.L("[ ]") + (n == 1 ? noun : nouns);

    private void BuildFeatureList()
    {
        // Rows are rebuilt from _selected on each call, which discards the old buttons and their
        // handlers.
        _datasets.Children.Clear();
        _selectionHint.IsVisible = _selected.Count is 0;
        _serviceSection.IsVisible = _selected.Count > 0;
        _datasetsTitle.Text = _selected.Count is 0 ? Sb.L("[與區無關，未得匹配]")
            : Sb.L("[與匹配 ") + _selected.Count.ToString("N0", Culture) + Sb.L("[ 區有關]");
        _clearDatasets.IsVisible = _selected.Count > 0;
        for (var i = 0; i < _selected.Count; i++)
        {
            var f = _selected[i];
            var layer = AreaCatalog.Get(f.LayerId);
            var (red, green, blue) = AreaLayer.Rgb(layer.ColorFor(f.StatusCode));
            var row = new TextBlock { Text = RowText(f), TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
            // The row index in the name makes each button distinct by its position in _selected.
            var select = new Button { Name = "StaffRow" + i.ToString(CultureInfo.InvariantCulture), Classes = { "Plain" }, HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Left, Content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Children = { new Border { Width = 10, Height = 10, CornerRadius = new CornerRadius(2), Background = new SolidColorBrush(Color.FromRgb(red, green, blue)), VerticalAlignment = VerticalAlignment.Center }, row } } };
            ToolTip.SetTip(select, layer.Name + Sb.L("[ ]") + f.Code + Sb.L("[ 入為候選]"));
            var theme = new Button { Name = "Theme" + i.ToString(CultureInfo.InvariantCulture), Content = Sb.L("[主]"), Classes = { "Plain" }, Padding = new Thickness(6, 0) };
            ToolTip.SetTip(theme, Sb.L("[加為可比對之主題。]"));
            // f is declared inside the loop, so each handler acts on its own row's feature.
            select.Click += (_, _) => Select(f, true);
            theme.Click += (_, _) => SetTheme(f.LayerId, true);
            var rowHost = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            rowHost.Children.Add(select); rowHost.Children.Add(theme);
            Grid.SetColumn(theme, 1);
            _datasets.Children.Add(rowHost);
        }
    }

    public static string RowText(AreaFeature f)
    {
        var join = Sb.L("[ · ]");
        // The service area is preferred over the computed one; empty parts are dropped so that a
        // missing name does not leave a doubled separator.
        string[] parts = [AreaCatalog.Get(f.LayerId).Name, AreaImport.ShortCode(f.LayerId, f.Code), f.Name, (f.ServiceAreaHa ?? f.ComputedAreaHa).ToString("0.00", Culture) + Sb.L("[ ha]")];
        return string.Join(join, parts.Where(s => s.Length > 0));
    }

    private void BuildData()
    {
        _addressRow.Children.Clear();
        _addressRow.RowDefinitions.Clear();
        var feature = DataFeature;
        _brandHeader.IsVisible = feature is not null; _brandPanels.IsVisible = feature is not null;
        // The data chevron is visible only while something is selected.
        if (_layerButtons.TryGetValue(Sb.L("[Data]"), out var header) && header.Parent is Control dataChevron) dataChevron.IsVisible = _selected.Count > 0;
        if (feature is null)
        {
            _panelTitle.Text = _polygon is not null ? Sb.L("[新區待存]") : Sb.L("[行視野所得]");
            _address.Text = string.Empty;
            return;
        }
        var layer = AreaCatalog.Get(feature.LayerId);
        var code = AreaImport.ShortCode(feature.LayerId, feature.Code);
        _panelTitle.Text = LayerCaption(feature.LayerId);
        _brandIcon.Kind = LayerIcon(feature.LayerId);
        // The caption is marked when the shown feature is the same one held in _dataFeature.
        _serviceCaption.Text = layer.Name.ToUpper(Culture) + (feature == _dataFeature ? Sb.L("[ （慣看）]") : string.Empty);
        _address.Text = feature.Name.Length > 0 ? feature.Name : code;
        // The code appears in the footer only when there is a name, because otherwise the address
        // line already shows the code.
        _serviceFooter.Text = string.Join(Sb.L("[ · ]"), new[] { feature.Name.Length > 0 ? code : string.Empty, (feature.ServiceAreaHa ?? feature.ComputedAreaHa).ToString("0.00", Culture) + Sb.L("[ ha]") }.Where(s => s.Length > 0));
        var rows = feature.Fields.Select(f => (f.Label, f.Value)).ToList();
        // The computed area is always added as the last row, even when a service area is shown in
        // the footer.
        rows.Add((Sb.L("[此區面積]"), feature.ComputedAreaHa.ToString("0.00", Culture) + Sb.L("[ ha]")));
        for (var i = 0; i < rows.Count; i++)
        {
            // Each row gets its own auto-height grid row, with the key in column 0 and the value
            // in column 1.
            _addressRow.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            var key = new TextBlock { Text = rows[i].Item1, Classes = { "Muted" }, Margin = new Thickness(0, 3, 10, 3), TextWrapping = TextWrapping.Wrap, MaxWidth = 130 };
            var value = new TextBlock { Text = rows[i].Item2, Margin = new Thickness(0, 3), FontWeight = FontWeight.SemiBold, TextAlignment = TextAlignment.Right, HorizontalAlignment = HorizontalAlignment.Right, TextWrapping = TextWrapping.Wrap };
            Grid.SetRow(key, i); Grid.SetRow(value, i); Grid.SetColumn(value, 1); _addressRow.Children.Add(key); _addressRow.Children.Add(value);
        }
    }

    public string ThemeText(string id) => _themeCountLabels.TryGetValue(id, out var text) ? text.Text ?? string.Empty : string.Empty;
    public string ThemeNote => _dataSources.Text ?? string.Empty;
    public IReadOnlyList<AreaThemeFeature> ThemePieces
    {
        get
        {
            var cars = SelectedCars;
            // With no theme on, no selected features in the Car layer, or more than ten, the
            // result is empty.
            if (_enabledThemes.Count == 0 || cars.Count is 0 or > 10) return Array.Empty<AreaThemeFeature>();
            var pieces = new List<AreaThemeFeature>();
            // Only the first enabled theme is used; ids in _enabledThemes were checked against
            // AreaCatalog.Theme when SetTheme added them.
            var theme = AreaCatalog.Theme(_enabledThemes.First()) ?? throw new InvalidOperationException(Sb.L("[區 目說 為無。]"));
            // Theme results are looked up by feature Code; selected features with no loaded entry
            // add nothing.
            pieces.AddRange(cars.SelectMany(f => _themeResults.TryGetValue(f.Code, out var loaded) ? loaded.Features.Where(t => t.ThemeId == theme.Id) : []));
            return pieces;
        }
    }
    private List<AreaFeature> SelectedCars => _selected.Where(f => f.LayerId == AreaCatalog.Car).ToList();

    /// <summary>
    /// Prefers _searchFeature when it is a Car feature and also selected; otherwise the first
    /// selected feature, or null when nothing is selected.
    /// </summary>
    public AreaFeature? ThemeTarget { get { var p = _searchFeature; return p is not null && p.LayerId == AreaCatalog.Car && _selected.Any(p.Equals) ? p : _selected.FirstOrDefault(); } }
    public IReadOnlyCollection<string> ThemeIds => _enabledThemes;
    public void SetTheme(string id, bool on)
    {
        // When a checkbox for the id exists and disagrees with on, only the checkbox is changed;
        // the rest runs when there is no checkbox or it already matches.
        if (_layerChecks.TryGetValue(id, out var box)) { if (box.IsChecked != on) { box.IsChecked = on; return; } }
        if (AreaCatalog.Theme(id) is null || (on ? !_enabledThemes.Add(id) : !_enabledThemes.Remove(id))) { return; }
        // Themes are saved in catalog order, the same way layers are.
        SectionMemory.SetValue(Sb.L("[Bastidores]"), Sb.L("[dretService]"), string.Join(',', AreaCatalog.Themes.Themes.Where(t => _enabledThemes.Contains(t.Id)).Select(t => t.Id)));
        SyncThemes(); UpdateThemeCounts(); Redraw();
    }

    private void SyncThemes()
    {
        var cars = SelectedCars;
        // Same limits as ThemePieces: between one and ten selected Car features, with at least one
        // theme on.
        if (_enabledThemes.Count is 0 || cars.Count is 0 or > 10) return;
        IReadOnlyList<string> themes = _enabledThemes.ToList();
        // The chosen themes of the kept CAR areas load through the area client.
        LoadSelectedThemes();
        // Counts are updated again after LoadSelectedThemes is called.
        UpdateThemeCounts();
    }
}
