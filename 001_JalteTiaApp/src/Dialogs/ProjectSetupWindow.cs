/*
 * Lets the user pick a projected coordinate system and a drawing unit, and checks that the input
 * drawing point, scaled to meters, reads as plausible projected coordinates. Filter rebuilds the
 * list from the search text and keeps the current choice selected. A selection change stores the
 * system and calls UpdatePoint, which shows a preview and enables OK only when Compute succeeds.
 * Build runs Compute again to georeference the point, while the off-drawing button closes with a
 * result that has no location. The _filling flag keeps list rebuilds from changing the selected
 * system.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using JalteTia.App.Controls;
using JalteTia.Core.Model;
using JalteTia.Geo;
using JalteTia.Geo.Projections;

namespace JalteTia.App.Dialogs;

/// <summary>
/// Set up project georeferencing dialog.
/// </summary>
public sealed class ProjectSetupWindow : UmbrellaWindow
{
    const double Gap=8;
    /// <summary>
    /// The combo box index maps back through this array, so Units returns the code at the selected
    /// index and treats an index of -1 as 0.
    /// </summary>
    static readonly int[] UnitCodes = [6, 4, 5, 7, 1, 2];
    readonly ProjectSetupInput _input;
    readonly List<CoordinateSystem> _systems;
    List<CoordinateSystem> _visible = [];
    CoordinateSystem _selected;
    /// <summary>
    /// True while Filter swaps ItemsSource and sets the index, so the SelectionChanged handler
    /// ignores index changes during the rebuild.
    /// </summary>
    bool _filling;
    readonly TextBox _search;
    readonly ListBox _list;
    readonly ComboBox _units;
    readonly TextBlock _point;
    readonly Button _apply;

    public ProjectSetupWindow() : this(new(null, 6, default, 0))
    {
    }

    public ProjectSetupWindow(ProjectSetupInput input)
    {
        _input = input;
        Name = "ProjectSetup";
        Title="Karteninhalt einrichten";
        Width=660;
        SizeToContent=SizeToContent.Height;
        CanResize=false;
        ShowInTaskbar=false;
        WindowStartupLocation=WindowStartupLocation.CenterOwner;
        CoordinateSystem? hint=input.Current is null?null:CoordinateSystems.Resolve(input.Current);
        // Only non-geographic systems are listed, ordered with names starting "WGS" first, then by
        // position in FavoriteCodes with non-favorites last via int.MaxValue, then by EPSG code.
        _systems=[.. CoordinateSystems.All.Where(s=>!s.IsGeographic).OrderBy(s=>s.Name.StartsWith("WGS", StringComparison.Ordinal) ? 0 : 1).ThenBy(s=>{int index=Array.IndexOf(CoordinateSystems.FavoriteCodes,s.Epsg);return index<0?int.MaxValue:index;}).ThenBy(s=>s.Epsg)];
        // The first match wins: the resolved current system if it is projected, then LastSystem if
        // it is found and projected, then EPSG 31984 if found, then the first sorted entry.
        _selected=hint is not null&&!hint.IsGeographic ? hint : CoordinateSystems.Find(input.LastSystem) is { IsGeographic:false }last?last:CoordinateSystems.Find(31984) ?? _systems[0];
        // The current system's horizontal units take priority over the insertion units.
        int units=input.Current?.HorizontalUnits??input.InsertionUnits;
        _search=new() { Name="ProjectSearch", Watermark="Projektion suchen" };
        _list=new() { Name="ProjectList", Height=232 };
        _units=new()
        {
            Name="ProjectUnits",
            Width=200,
            HorizontalAlignment=HorizontalAlignment.Left,
            ItemsSource=UnitCodes.Select(DrawingUnits.Name).ToArray()
        };
        _point=new()
        {
            Name="ProjectPoint",
            TextWrapping=TextWrapping.Wrap
        };
        _apply=new()
        {
            Name="ProjectApply", Content="OK", MinWidth=80, IsDefault=true
        };
        // A unit code that is not in UnitCodes gives IndexOf -1, which is clamped so the first
        // entry is selected.
        _units.SelectedIndex=Math.Max(0, Array.IndexOf(UnitCodes, units));
        _search.TextChanged+=(_,_)=>Filter();
        // List indices match _visible indices because Filter builds ItemsSource from _visible in
        // the same order, and the bounds check drops stale indices.
        _list.SelectionChanged+=(_,_)=> { if (!_filling&&_list.SelectedIndex>=0&&_list.SelectedIndex<_visible.Count) { _selected=_visible[_list.SelectedIndex];UpdatePoint(); } };
        // A double-click goes through the same Click handler as OK, so Build's plausibility check
        // still applies.
        _list.DoubleTapped+=(_,_)=>_apply.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
        _units.SelectionChanged+=(_,_)=>UpdatePoint();

        Button off=new()
        {
            Name="ProjectOffDrawing", Content="OK (nicht am Plan)", MinWidth=140
        };
        ToolTip.SetTip(off, "Koordinatensystem, ohne den Plan an einen Ort zu knüpfen.");
        Button cancel=new()
        {
            Name="ProjectCancel", Content="Abbrechen", MinWidth=80, IsCancel=true
        };
        cancel.Click+=(_,_)=>Close();
        // Closes with no location and the flag set to true, without calling Compute, so it works
        // even when the preview is implausible.
        off.Click+=(_,_)=>Close(new ProjectSetupResult(null, Units, System.Epsg, true));
        // Build returns null for an implausible point, and in that case the window stays open.
        _apply.Click+=(_,_)=> { ProjectSetupResult? result=Build(); if (result is not null) { Close(result); } };
        var buttons=new DockPanel { Margin=new(0,6,0,0) };
        DockPanel.SetDock(off, Dock.Left);
        buttons.Children.Add(off);
        buttons.Children.Add(new StackPanel { Orientation=Orientation.Horizontal, HorizontalAlignment=HorizontalAlignment.Right, Spacing=8, Children= { _apply, cancel } });
        var units_=new StackPanel { Orientation=Orientation.Horizontal, Spacing=12, Children= { new TextBlock { Text="Einheit der Zeichnung", VerticalAlignment=VerticalAlignment.Center }, _units } };
        var header=Row("Name", "Kürzel", "Schlüssel", true);
        // The header uses the same Row grid as the list items, so its columns line up with theirs.
        header.Margin=new(9,0,23,0);
        var list=new StackPanel { Spacing=2, Children= { header, _list } };
        Content=new StackPanel
        {
            Margin=new(14),
            Spacing=8,
            Children=
            {
                new TextBlock { Text="Koordinatensystem mit bezogenen Koordinaten", FontWeight=FontWeight.SemiBold }, _search, list, units_, _point, buttons
            }
        };
        // Fills the list and selects _selected, then sets the preview text and OK state. Both
        // calls need the controls created above.
        Filter();
        UpdatePoint();
    }

    static Grid Row(string a, string b, string c, bool header=false)
    {
        var grid=new Grid { ColumnDefinitions=new ColumnDefinitions("*,180,110") };
        Cell(grid, header, a, 0, header);
        var cb=Cell(grid, header, b, 1, true);
        cb.Margin=new(8,0,8,0);
        Cell(grid, header, c, 2, true, HorizontalAlignment.Right);
        return grid;
    }
    void Filter()
    {
        string filter=(_search.Text??string.Empty).Trim();
        // The search hits are narrowed to _systems, which keeps the sorted order and drops
        // geographic results.
        HashSet<int>? matches=filter.Length==0?null:[.. CoordinateSystems.Search(filter).Select(s=>s.Epsg)];
        _visible=matches is null?_systems:[.. _systems.Where(s=>matches.Contains(s.Epsg))];
        _filling=true;
        _list.ItemsSource=_visible.Select(s=>
        {
            var item=new ListBoxItem { Padding=new(8,4), Content=Row(ProjectSystem.Short(s), s.Note??string.Empty, s.Epsg.ToString(CultureInfo.InvariantCulture)) };
            ToolTip.SetTip(item, ProjectSystem.Label(s));
            return item;
        }).ToList();
        // The selection is matched by EPSG code. If the selected system is filtered out, the index
        // becomes -1 but _selected stays unchanged.
        int selected=_visible.FindIndex(s=>s.Epsg==_selected.Epsg);
        _list.SelectedIndex=selected;
        _filling=false;
        // This runs after _filling is reset, so when exactly one system remains, selecting it lets
        // the handler update _selected and the preview.
        if (selected<0&&_visible.Count==1)
        {
            _list.SelectedIndex=0;
        }
        else if (selected>=0)
        {
            _list.ScrollIntoView(selected);
        }
    }
    public CoordinateSystem System=>_selected;
    public int Units=>UnitCodes[Math.Max(_units.SelectedIndex, 0)];

    public void SelectSystem(int epsg)
    {
        // Codes that are not in the projected list are ignored without any change.
        if (_systems.FirstOrDefault(c=>c.Epsg==epsg) is { } system)
        {
            _selected=system;
            // This may already trigger Filter through TextChanged. The explicit call rebuilds the
            // list even if the text was already empty.
            _search.Text=string.Empty;
            Filter();
            UpdatePoint();
        }
    }
    (double E, double N, double Lat, double Lon)? Compute()
    {
        // Unknown units fall back to a factor of 1. For example, X=500 with a factor of 1000 gives
        // e=500000.
        double scale=DrawingUnits.Meters(Units)??1;
        double e=_input.DrawingPoint.X*scale;
        double n=_input.DrawingPoint.Y*scale;
        if (!ProjectSystem.LooksProjected(e, n))
        {
            return null;
        }
        (double lat, double lon)=System.ToLatLong(e, n);
        // The point is rejected if the inverse projection gives a non-finite value or a latitude
        // beyond ±84°. With e=500000 and n=5500000, the point passes LooksProjected, and the
        // projected latitude decides the outcome.
        return !double.IsFinite(lat)||!double.IsFinite(lon)||Math.Abs(lat)>84|| Math.Abs(lon)>180?null:(e, n, lat, lon);
    }
    void UpdatePoint()
    {
        // The "fr" culture makes the "0.###" formats use a comma as the decimal separator.
        var culture=CultureInfo.GetCultureInfo("fr");
        (double E, double N, double Lat, double Lon)?computed=Compute();
        if (computed is { } c)
        {
            _point.Text=string.Create(culture, $"Traitée comme {c.E:0.###} E, {c.N:0.###} N · {GeoFormat.LatLong(c.Lat, c.Lon, 1)}");
            _point.ClearValue(TextBlock.ForegroundProperty);
            _apply.IsEnabled=true;
        }
        else
        {
            // The failure text shows the raw, unscaled drawing coordinates.
            _point.Text=string.Create(culture, $"Le même point lu comme {_input.DrawingPoint.X:0.###} E, {_input.DrawingPoint.Y:0.###} N n’est pas de la géographie plausible.");
            // The foreground follows the CadDanger resource, and the success branch clears it back
            // to the inherited value.
            _point.Bind(TextBlock.ForegroundProperty, _point.GetResourceObservable("CadDanger"));
            _apply.IsEnabled=false;
        }
    }

    public ProjectSetupResult? Build()
    {
        (double E, double N, double Lat, double Lon)?computed=Compute();
        if (computed is not { } c)
        {
            return null;
        }
        GeoLocation? location=DrawingGeoreference.Locate(System, _input.DrawingPoint, c.Lat, c.Lon, 0, GeoCoordinateKind.ProjectedGrid, Units, 0, GeoFormat.SuggestTimeZone(c.Lat, c.Lon));
        // The false flag separates this result from the off-drawing result.
        return new(location, Units, System.Epsg, false);
    }

    static TextBlock Cell(Grid grid, bool header, string s, int c, bool sec, HorizontalAlignment h=HorizontalAlignment.Left)
    {
        var t=new TextBlock { Text=s, HorizontalAlignment=h, VerticalAlignment=VerticalAlignment.Center, TextTrimming=TextTrimming.CharacterEllipsis };
        // Secondary header cells get the mono-secondary class and secondary body cells are dimmed;
        // first-column cells get neither.
        if (sec&&header)
        {
            t.Classes.Add("mono-secondary");
        }
        else if (sec)
        {
            t.Opacity=0.72;
        }
        Grid.SetColumn(t, c);
        grid.Children.Add(t);
        return t;
    }
}

/// <summary>
/// Display names for coordinate systems in the project setup.
/// </summary>
public static class ProjectSystem
{
    /// <summary>
    /// Short name followed by the note, if any.
    /// </summary>
    public static string Label(CoordinateSystem s)
    {
        string n=Short(s);
        string? d=s.Note;
        // The note is appended after an em dash only when it is non-empty. For example, name "A:
        // B" with note "C" gives "A (B — C".
        return n+(d is { Length: > 0 }?" — "+d:string.Empty);
    }
    /// <summary>
    /// Coordinate label.
    /// </summary>
    public static string Short(CoordinateSystem s)
    {
        // Every ": " becomes " (", so "A: B" turns into "A (B".
        return s.Name.Replace(": ", " (", StringComparison.Ordinal);
    }
    public static bool LooksProjected(double e, double n)
    {
        // Easting must be 100000–900000 and northing 1000–10000000, both inclusive. For example,
        // (500000, 5500000) passes, and a northing of 500 fails.
        return e>=100_000&&e<=900_000&&n>=1000&&n<=10_000_000;
    }
}
