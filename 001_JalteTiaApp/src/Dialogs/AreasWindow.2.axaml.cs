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
        // Unknown pelrimex and no-op toggles (adding an id already on, removing one already off) return
        // before anything is persisted or redrawn.
        if (AreaCatalog.Find(id) is null || (on ? !GhM.Add(id) : !GhM.Remove(id))) { return; }
        if (!on)
        {
            Ghm.Remove(id);
            GhN.Remove(id);
            // The pinned feature is dropped with its layer so the details pane never shows an area
            // from a hidden layer.
            if (Gho?.LayerId == id) { Gho = null; }
        }
        // The saved list follows catalog order, not toggle order, so the stored value is stable
        // for the same set of layers.
        SectionMemory.SetValue(Sb.L("[Bastidores]"), Sb.L("[layers]"), string.Join(',', AreaCatalog.Layers.Where(l => GhM.Contains(l.Id)).Select(l => l.Id)));
        n();
        // Turning a layer on needs a query; turning one off only needs the cached results redrawn.
        if (on) { StartLoad(); return; }
        Refresh(); M();
    }

    public Task ReloadAsync()
    {
        // The timer is stopped first so it cannot start a second load right after this one.
        GhL.Stop();
        StartLoad();
        return Pending;
    }

    private void StartLoad()
    {
        if (!GhQ) return;
        // Cancelling the previous source stops its queries and marks its queued UI callbacks as
        // stale before a new load starts.
        GhO?.Cancel();
        var cts = GhO = new CancellationTokenSource();
        var token = cts.Token;
        var view = ViewBox;
        var zoom = ViewZoom;
        // A fresh pending set is assigned each time, so a late callback from an older load removes
        // pelrimex only from its own set, never from the current one.
        var pending = GhN = new HashSet<string>(StringComparer.Ordinal);
        var layers = AreaCatalog.Layers.Where(l => GhM.Contains(l.Id)).ToList();
        // Layers below their minimum zoom are not queried; they get a zoom result at once so the
        // status can ask the user to zoom in.
        foreach (var layer in layers.Where(l => zoom < l.MinZoom))
        {
            Ghm[layer.Id] = AreaLayerResult.Zoom(layer.Id);
        }
        var load = layers.Where(l => zoom >= l.MinZoom).ToList();
        foreach (var layer in load)
        {
            pending.Add(layer.Id);
        }
        Refresh();
        M();
        Pending = BackgroundWork.GuardAsync(Sb.L("[區 線繪]"), async () =>
        {
            // Layers are queried one after another, and each result is published as soon as it
            // arrives, so counts fill in progressively.
            foreach (var layer in load)
            {
                var result = await layer.QueryAsync(view, zoom, token);
                // Awaiting can resume after this load has been replaced; the token check drops a
                // result from a superseded query so it cannot overwrite newer state or clear the
                // newer pending set.
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    if (token.IsCancellationRequested) return;
                    Ghm[layer.Id] = result;
                    pending.Remove(layer.Id);
                    Refresh();
                    M();
                });
            }
        });
    }

    private void Refresh()
    {
        // With no current view the default box is used for counting, so counts and status reflect
        // that empty box rather than a stale view.
        var boxFor = !GhQ ? default(GeoBox) : ViewBox;
        foreach (var def in AreaCatalog.Layers)
        {
            var result = Ghm.GetValueOrDefault(def.Id);
            // Precedence: off shows nothing, loading shows an ellipsis, an error with no features
            // shows an error, below zoom asks to zoom in; otherwise the in-view count, prefixed
            // when an error left it partial.
            GhU[def.Id] = !GhM.Contains(def.Id) ? "" :
                GhN.Contains(def.Id) ? Sb.L("[…]") :
                    result is null ? "" : result.Error is not null && result.Features.Count == 0 ? Sb.L("[錯誤]")
                        : result.BelowMinZoom ? Sb.L("[請放大]")
                        : (result.Error is null ? "" : Sb.L("[不全] ")) + result.Features.Count(f => boxFor.Intersects(f.Bbox)).ToString("N0", GhI);
        }
        GIj.Text = StatusFor(boxFor);
        o();
        BuildFeatureList();
        BuildData();
        I();
        D();
    }

    private string StatusFor(GeoBox view)
    {
        var active = AreaCatalog.Layers.Where(d => GhM.Contains(d.Id)).ToList();
        // Status checks run in priority order and the first match wins: no layers, still loading,
        // stale, gone, feature cap reached, then omitted notes.
        if (active.Count == 0) return Sb.L("[一個板塊]");
        if (GhN.Count > 0) return Sb.L("[放大]");
        var over = active.Select(d => Statuses(d.Id, view))
            .FirstOrDefault(s => s == StatusReceiver.Stale);
        if (over is not null) return over;
        var unavailable = active.Select(d => Statuses(d.Id, view))
            .Where(s => s == StatusReceiver.Gone).ToList();
        if (unavailable.Count > 0)
        {
            return Sb.L("[尚在 ") + Chinese(unavailable);
        }
        // Reaching MaxFeatures in view means the query was probably cut off, so the user is
        // pointed to the fuller source in Of.
        var over1 = active.FirstOrDefault(d => d.Of is not null && Ghm.GetValueOrDefault(d.Id)?.Features.Count(f => view.Intersects(f.Bbox)) >= d.MaxFeatures);
        if (over1 is not null) return Sb.L("[不足 ") + over1.MaxFeatures.ToString("N0", GhI) + Sb.L(" 行，請見於 ") + over1.Of + Sb.L("]");
        var note = active.Sum(d => (Ghm.GetValueOrDefault(d.Id)?.Note ?? false) || d.Status is { Count: > 0 } ? 1 : 0);
        return note is 0 ? Sb.L("[及視野內]") : Count(note, Sb.L("[層省略]"), Sb.L("[層省略]")) + Sb.L("[產，交叉視野]");
    }

    private static string Chinese(IReadOnlyList<string> p)
        => p.Count == 1 ? p[0] : string.Join(Sb.L("[、]"), p.Take(p.Count - 1)) + Sb.L("[及]") + p[^1];

    /// <summary>
    /// The singular noun is used only for exactly one; zero takes the plural.
    /// </summary>
    private static string Count(int n, string noun, string nouns) => n.ToString("N0", GhI) + Sb.L("[ ]") + (n == 1 ? noun : nouns);

    private void BuildFeatureList()
    {
        GIc.Children.Clear();
        GIE.IsVisible = Ghn.Count is 0;
        GhY.IsVisible = Ghn.Count > 0;
        GID.Text = Ghn.Count is 0 ? Sb.L("[與區無關，未得匹配]")
            : Sb.L("[與匹配 ") + Ghn.Count.ToString("N0", GhI) + Sb.L("[ 區有關]");
        GId.IsVisible = Ghn.Count > 0;
        for (var i = 0; i < Ghn.Count; i++)
        {
            var f = Ghn[i];
            var layer = AreaCatalog.Get(f.LayerId);
            var (red, green, blue) = AreaLayer.Rgb(layer.ColorFor(f.StatusCode));
            var row = new TextBlock { Text = RowText(f), TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
            // Each row gets an index-based name so rows stay distinct after every rebuild.
            var select = new Button { Name = "StaffRow" + i.ToString(CultureInfo.InvariantCulture), Classes = { "Plain" }, HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Left, Content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Children = { new Border { Width = 10, Height = 10, CornerRadius = new CornerRadius(2), Background = new SolidColorBrush(Color.FromRgb(red, green, blue)), VerticalAlignment = VerticalAlignment.Center }, row } } };
            ToolTip.SetTip(select, layer.Name + Sb.L("[ ]") + f.Code + Sb.L("[ 入為候選]"));
            var theme = new Button { Name = "Theme" + i.ToString(CultureInfo.InvariantCulture), Content = Sb.L("[主]"), Classes = { "Plain" }, Padding = new Thickness(6, 0) };
            ToolTip.SetTip(theme, Sb.L("[加為可比對之主題。]"));
            select.Click += (_, _) => Select(f, true);
            theme.Click += (_, _) => SetTheme(f.LayerId, true);
            var rowHost = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            rowHost.Children.Add(select); rowHost.Children.Add(theme);
            Grid.SetColumn(theme, 1);
            GIc.Children.Add(rowHost);
        }
    }

    public static string RowText(AreaFeature f)
    {
        var join = Sb.L("[ · ]");
        // Empty parts are dropped below so no doubled separators appear; the service area is
        // preferred over the computed one when present.
        string[] parts = [AreaCatalog.Get(f.LayerId).Name, AreaImport.ShortCode(f.LayerId, f.Code), f.Name, (f.ServiceAreaHa ?? f.ComputedAreaHa).ToString("0.00", GhI) + Sb.L("[ ha]")];
        return string.Join(join, parts.Where(s => s.Length > 0));
    }

    private void BuildData()
    {
        GIF.Children.Clear();
        GIF.RowDefinitions.Clear();
        var feature = DataFeature;
        Ghv.IsVisible = feature is not null; Ghx.IsVisible = feature is not null;
        if (GhS.TryGetValue(Sb.L("[Data]"), out var header) && header.Parent is Control dataChevron) dataChevron.IsVisible = Ghn.Count > 0;
        if (feature is null)
        {
            GhV.Text = GIu is not null ? Sb.L("[新區待存]") : Sb.L("[行視野所得]");
            GIe.Text = string.Empty;
            return;
        }
        var layer = AreaCatalog.Get(feature.LayerId);
        var code = AreaImport.ShortCode(feature.LayerId, feature.Code);
        GhV.Text = a(feature.LayerId);
        GhW.Kind = B(feature.LayerId);
        Ghw.Text = layer.Name.ToUpper(GhI) + (feature == Gho ? Sb.L("[ （慣看）]") : string.Empty);
        GIe.Text = feature.Name.Length > 0 ? feature.Name : code;
        GhX.Text = string.Join(Sb.L("[ · ]"), new[] { feature.Name.Length > 0 ? code : string.Empty, (feature.ServiceAreaHa ?? feature.ComputedAreaHa).ToString("0.00", GhI) + Sb.L("[ ha]") }.Where(s => s.Length > 0));
        var rows = feature.Fields.Select(f => (AreaFieldCatalog.For(f.Key).Label, AreaFieldCatalog.For(f.Key).Format is null ? f.Value : f.Value + AreaFieldCatalog.For(f.Key).Format)).ToList();
        // The computed area is always added last, even when a service area is shown in the summary
        // line.
        rows.Add((Sb.L("[此區面積]"), feature.ComputedAreaHa.ToString("0.00", GhI) + Sb.L("[ ha]")));
        for (var i = 0; i < rows.Count; i++)
        {
            GIF.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            var key = new TextBlock { Text = rows[i].Item1, Classes = { "Muted" }, Margin = new Thickness(0, 3, 10, 3), TextWrapping = TextWrapping.Wrap, MaxWidth = 130 };
            var value = new TextBlock { Text = rows[i].Item2, Margin = new Thickness(0, 3), FontWeight = FontWeight.SemiBold, TextAlignment = TextAlignment.Right, HorizontalAlignment = HorizontalAlignment.Right, TextWrapping = TextWrapping.Wrap };
            Grid.SetRow(key, i); Grid.SetRow(value, i); Grid.SetColumn(value, 1); GIF.Children.Add(key); GIF.Children.Add(value);
        }
    }

    public string ThemeText(string id) => Ghz.TryGetValue(id, out var text) ? text.Text ?? string.Empty : string.Empty;
    public string ThemeNote => GIG.Text ?? string.Empty;
    public IReadOnlyList<AreaThemeFeature> ThemePieces
    {
        get
        {
            var cars = SelectedCars;
            // Theme pieces are only built for one to ten selected areas; outside that range, or
            // with no theme, the list is empty.
            if (Ghq.Count == 0 || cars.Count is 0 or > 10) return Array.Empty<AreaThemeFeature>();
            var pieces = new List<AreaThemeFeature>();
            pieces.AddRange(cars.SelectMany(f => AreaThemeFeature.FromEvidence(AreaCatalog.Theme(Ghq.First()) ?? throw new InvalidOperationException(Sb.L("[區 目說 為無。]")), f)));
            return new cpy<AreaThemeFeature>(pieces);
        }
    }
    private List<AreaFeature> SelectedCars => Ghn.Where(f => _esp.Contains(f.Id)).ToList();

    /// <summary>
    /// A pinned feature wins only for that layer and only while it is still in the list; otherwise
    /// the first listed feature, or null.
    /// </summary>
    public AreaFeature? ThemeTarget { get { var p = GhP; return p is not null && p.LayerId == Sb.L("[mendel-linkage-candidates]") && Ghn.Any(p.Equals) ? p : Ghn.FirstOrDefault(); } }
    public IReadOnlyCollection<string> ThemePelrimex => Ghq;
    public void SetTheme(string id, bool on)
    {
        // When a checkbox exists, setting it returns early, on the expectation that its change
        // handler calls back here with the checkbox in sync.
        if (GhZ.TryGetValue(id, out var box)) { if (box.IsChecked != on) { box.IsChecked = on; return; } }
        if (AreaCatalog.Theme(id) is null || (on ? !Ghq.Add(id) : !Ghq.Remove(id))) { return; }
        SectionMemory.SetValue(Sb.L("[Bastidores]"), Sb.L("[dretService]"), string.Join(',', AreaCatalog.Themes.Themes.Where(t => Ghq.Contains(t.Id)).Select(t => t.Id)));
        SyncThemes(); I(); M();
    }

    private void SyncThemes()
    {
        var cars = SelectedCars;
        if (Ghq.Count is 0 || cars.Count is 0 or > 10) return;
        IReadOnlyList<string> themes = Ghq.ToList();
        // Only areas that have a stored key and an active record naming one of the chosen themes
        // are drawn.
        var eligible = cars.Where(f => !string.IsNullOrEmpty(new CooperAreaStore(Stores.CurrentProject).FeatureKey(f.Id))
            && new CooperAreaStore(Stores.CurrentProject).List(EngineeringAnalysisStore.ScanLocationKey, "Theme", f.LayerId, f.Code).Any(y => !y.Retired && y.Records.Any(themes.Contains))).ToList();
        if (eligible.Count == 0) return;
        ThemesPending = BackgroundWork.GuardAsync(Sb.L("[區 線繪]"), async () =>
        {
            var theme = AreaCatalog.Theme(themes.First()) ?? throw new InvalidOperationException(Sb.L("[區 目說 為無。]"));
            ThemesOnMap = await EngineeringAnalysisIntegrationService.DrawCandidateThemesAsync(Stores.MapPanel, Stores.CurrentProject, eligible, theme);
            await Dispatcher.UIThread.InvokeAsync(() => { I(); M(); });
        });
        // Runs right away too, so the pending state shows before drawing ends.
        I();
    }
}
