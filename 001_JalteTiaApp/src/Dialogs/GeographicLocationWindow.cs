/*
 * A two-page Avalonia dialog that collects where a drawing sits on the Earth and returns a
 * GeoLocationDialogResult on OK, or null on Cancel. Page 1 sets a map marker from a search, a map
 * click or typed latitude/longitude. Page 2 picks a coordinate system, units, design point and
 * rotation. The map marker is the central shared state: MarkAt sets it, refreshes the text fields
 * and, until suppressSystemHiding is set, swaps in a suggested coordinate system through
 * FillSystems. Build then reads every field, derives a marker from a projected design point when
 * none exists, and hands everything to DrawingGeoreference.Locate.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using JalteTia.App.Controls;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Geo;
using JalteTia.Geo.Projections;
namespace JalteTia.App.Dialogs;
public sealed class GeographicLocationWindow : UmbrellaWindow
{
    /// <summary>
    /// input is kept for its Current and InsertionUnits checks in MarkAt and
    /// RefreshObjectUnitsNote. userFavorites is a private copy of EPSG codes that ToggleFavorite
    /// edits and Build returns sorted.
    /// </summary>
    private readonly GeoLocationDialogInput input; private readonly System.Func<string, Task<IReadOnlyList<GeocodeResult>>>? geocode; private readonly HashSet<int> userFavorites = [];
    /// <summary>
    /// Once suppressSystemHiding is true, MarkAt stops replacing the chosen system with a
    /// suggestion. The flag is raised by a list selection, by a stored georeference and by
    /// SelectSystem. updating is true only while RefreshLatLongFields writes the boxes, so
    /// OnLatLongTyped ignores that window.
    /// </summary>
    private bool suppressSystemHiding, updating;
    // --- page 1: search + map + placement parameters ---
    private readonly TextBox searchBox = new() { Name = "GeoSearchBox", Watermark = "Search for address, place or landmark", MinWidth = 340 }, latBox = new() { Name = "GeoMapLat", Width = 170 }, lonBox = new() { Name = "GeoMapLong", Width = 170 }, altBox = new() { Name = "GeoAltitude", Width = 100, Text = "0" };
    private readonly Button searchButton = new() { Name = "GeoSearch", Content = "Search" }, useMap = new() { Name = "GeoCityButton", Content = "Use Map Location" };
    private readonly ListBox results = new() { Name = "GeoResults", MaxHeight = 96, IsVisible = false };
    private readonly ComboBox mapKind = new() { Name = "GeoViewType", ItemsSource = new[] { "Road", "Aerial", "Hybrid" }, SelectedIndex = 0, MinWidth = 120 };
    /// <summary>
    /// Built in the constructor because its initial index depends on input.LatLongFormat.
    /// </summary>
    private readonly ComboBox latLongFormat;
    private readonly TextBlock searchMessage = new() { Name = "GeoLatLongNote", TextWrapping = TextWrapping.Wrap, Classes = { "muted" } };
    // --- page 2: coordinate systems + orientation/units ---
    private readonly TextBox filterBox = new() { Name = "CoordSystemFilterInput", Watermark = "Type a name or EPSG code to filter", MinWidth = 340 }, dxBox = new() { Name = "GeoDesignPointX", Width = 120 }, dyBox = new() { Name = "GeoDesignPointY", Width = 120 }, rotationBox = new() { Name = "GeoRotationAngle", Width = 100, Text = "0" };
    private readonly ListBox systemList = new() { Name = "CoordSystemList", Height = 210 };
    private readonly Button favButton = new() { Name = "CoordSystemFavorite", Content = "Favorite" };
    private readonly TextBlock details = new() { Name = "CoordSystemDetails", TextWrapping = TextWrapping.Wrap, Classes = { "muted" } };
    /// <summary>
    /// insertionUnits lists the names of the codes in Names, in the same order, so its
    /// SelectedIndex indexes straight back into Names. coordType is created in the constructor.
    /// </summary>
    private readonly ComboBox designUnits = new() { Name = "GeoDesignUnits", ItemsSource = GeoFormat.TimeZones, MinWidth = 340 }, insertionUnits = new() { Name = "GeoObjectUnits", ItemsSource = Names.Select(DrawingUnits.Name).ToArray(), MinWidth = 190 }, coordType;
    private readonly TextBlock orientationNote = new() { Name = "GeoOrientationNote", TextWrapping = TextWrapping.Wrap };
    // --- footer ---
    private readonly Button backButton = new() { Name = "GeoBack", Content = "Back", MinWidth = 80 }, nextButton = new() { Name = "GeoNext", Content = "Next >>", MinWidth = 80 };
    private readonly Button acceptButton = new() { Name = "GeoAccept", Content = "OK", MinWidth = 80, IsDefault = true };
    private readonly TextBlock pageTitle = new() { Name = "GeoPageTitle", FontWeight = FontWeight.SemiBold, FontSize = 14 };
    private readonly MapView map;
    private readonly Control page1, page2;
    /// <summary>
    /// Unit codes that back the insertionUnits combo, position for position. ApplyInput,
    /// RefreshObjectUnitsNote and Build translate between index and code with this array, and the
    /// code 0 gets special handling in the last two.
    /// </summary>
    private static readonly int[] Names = [6, 4, 5, 7, 1, 2, 21, 14, 10, 0];
    /// <summary>
    /// Opens with no current location, unit code 6, format index 1, no favorites, the default
    /// design point, and no geocoder or tile service.
    /// </summary>
    public GeographicLocationWindow() : this(new GeoLocationDialogInput(null, 6, 1, Array.Empty<int>(), default), null, null) { }
    /// <param name="geocode">Address search used by the Search button; <c>null</c> limits searching to typed coordinates.</param>
    /// <param name="tiles">Tile service for the inset map.</param>
    public GeographicLocationWindow(GeoLocationDialogInput input, Func<string, Task<IReadOnlyList<GeocodeResult>>>? geocode, MapTileService? tiles)
    {
        // Favorites are copied into the set so that toggling them never changes the caller's list.
        this.input = input; this.geocode = geocode; foreach (int code in input.UserFavorites) userFavorites.Add(code);
        Name = "GeographicLocationDialog"; Title = "Geographic Location"; Width = 640; SizeToContent = SizeToContent.Height; CanResize = false; ShowInTaskbar = false; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // map must exist before BuildPage1, which subscribes to map.MarkRequested and wraps map in
        // a frame.
        map = new() { Name = "GeoMap", Height = 300, Service = tiles };
        // Clamping keeps an out-of-range stored format valid; for example, 5 becomes index 1.
        latLongFormat = new() { Name = "GeoLatLongFormat", ItemsSource = new[] { "Degrees, Minutes, Seconds", "Decimal Degrees" }, SelectedIndex = Math.Clamp(input.LatLongFormat, 0, 1), MinWidth = 190 };
        coordType = new() { Name = "GeoCoordType", ItemsSource = new[] { "Local (relative to drawing)", "Global Coordinates" }, SelectedIndex = 0, MinWidth = 340 };
        // Both builders attach handlers to the field controls, so they run after every control
        // above is created.
        page1 = BuildPage1(); page2 = BuildPage2();
        var content = new DockPanel { Margin = new Thickness(14) };
        content.Children.Add(DockTo(pageTitle, Dock.Top));
        var footerButtons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 8, Margin = new Thickness(0, 10, 0, 0) };
        var cancelButton = new Button { Name = "GeoCancel", Content = "Cancel", MinWidth = 80, IsCancel = true };
        cancelButton.Click += (_, _) => Close(null);
        footerButtons.Children.Add(backButton); footerButtons.Children.Add(nextButton); footerButtons.Children.Add(acceptButton);
        footerButtons.Children.Add(cancelButton);
        content.Children.Add(DockTo(footerButtons, Dock.Bottom));
        // Both pages share one Panel cell, and ShowPage switches between them only by visibility.
        var pages = new Panel { Children = { page1, page2 } };
        backButton.Click += (_, _) => ShowPage(1);
        nextButton.Click += (_, _) => ShowPage(2);
        acceptButton.Click += (_, _) =>
        {
            // Build reports its failure through error and a null result. The message goes to both
            // notes because either page may be the one showing. Each note then loses its muted
            // class and binds the danger brush, and it stays that way for the rest of the dialog's
            // life.
            string? error; var result = Build(out error);
            if (result is not null) { Close(result); return; }
            searchMessage.Text = error; details.Text = error;
            foreach (var note in new[] { searchMessage, details }) { note.Classes.Remove("muted"); note.Bind(TextBlock.ForegroundProperty, note.GetResourceObservable("UmbrellaDanger")); }
        };
        content.Children.Add(pages);
        Content = content;
        // ApplyInput runs after all wiring, so the MarkAt and FillSystems calls it makes update
        // live controls. ShowPage(1) then sets the title and the enabled state of Back and Next.
        ApplyInput(input); ShowPage(1);
    }
    public MapView Map => map;
    /// <summary>1 = map placement parameters, 2 = coordinate systems (first invocation opens on 1).</summary>
    public int Page { get; private set; } = 1;
    private static Control DockTo(Control control, Dock edge) { DockPanel.SetDock(control, edge); return control; }
    private Control BuildPage1()
    {
        searchButton.Click += OnSearch; searchBox.KeyDown += OnSearchKey; results.SelectionChanged += OnPickResult; mapKind.SelectionChanged += OnMapKindChanged; useMap.Click += OnUseMap;
        // A map click marks without recentering. A format change only re-renders the marker. Typed
        // coordinates are read when a box loses focus, not on every keystroke.
        map.MarkRequested += (lat, lon) => MarkAt(lat, lon, false); latLongFormat.SelectionChanged += (_, _) => RefreshLatLongFields(); latBox.LostFocus += OnLatLongTyped; lonBox.LostFocus += OnLatLongTyped;
        var inputs = new StackPanel { Spacing = 6, Children =
            {
                PageSetupWindow.Row("Search:", searchBox, searchButton),
                results,
                new DockPanel { Children =
                    {
                        DockTo(useMap, Dock.Right),
                        new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { new TextBlock { Text = "Map Type:", VerticalAlignment = VerticalAlignment.Center }, mapKind } },
                    } },
                MapFrame(),
                new TextBlock { Text = "Set the coordinate orientation by selecting the insertion point on the map or typing the geographic location below.", Classes = { "muted" }, TextWrapping = TextWrapping.Wrap },
                PageSetupWindow.Row("Latitude:", latBox),
                PageSetupWindow.Row("Longitude:", lonBox),
                PageSetupWindow.Row("Altitude:", altBox),
                PageSetupWindow.Row("Lat / Long Format:", latLongFormat),
                searchMessage,
            } };
        return inputs;
    }
    private Border MapFrame()
    {
        var frame = new Border { BorderThickness = new Thickness(1), Child = map };
        // The brush is a resource binding, so it follows theme changes.
        frame.Bind(Border.BorderBrushProperty, frame.GetResourceObservable("UmbrellaBorder"));
        return frame;
    }
    private Control BuildPage2()
    {
        orientationNote.Bind(TextBlock.ForegroundProperty, orientationNote.GetResourceObservable("UmbrellaDanger"));
        // Passing null makes FillSystems keep the currently selected system after the list is
        // filtered.
        filterBox.TextChanged += (_, _) => FillSystems(null);
        // Any selection raised through this handler counts as a user choice from then on, so later
        // marker moves stop suggesting systems. FillSystems saves and restores the flag around its
        // own programmatic changes.
        systemList.SelectionChanged += (_, _) => { if (systemList.SelectedItem is SystemItem selection) { suppressSystemHiding = true; ShowDescription(selection.System); } };
        favButton.Click += (_, _) => { if (systemList.SelectedItem is SystemItem selection) ToggleFavorite(selection.System.Epsg); };
        insertionUnits.SelectionChanged += (_, _) => RefreshObjectUnitsNote();
        var stack = new StackPanel { Spacing = 6, Children =
            {
                PageSetupWindow.Row("Explore:", filterBox, favButton),
                systemList,
                details,
                PageSetupWindow.Row("Web CRS:", coordType),
                PageSetupWindow.Row("Design Point Units (linear, angular, timezone and DMS/grid format):", designUnits),
                PageSetupWindow.Row("Objects Insertion Units:", insertionUnits),
                orientationNote,
                PageSetupWindow.Note("The native object is translated to its design position, rotated by the angle and stored as drawing Lat/Long metadata. Correcting the offset against a survey/GNSS control point replaces reference/design altitude only (no corrective rotate/scale) and is upstream-rejected for a UTM/MGRS coordinate system."),
                PageSetupWindow.Row("Design Point:", dxBox, new TextBlock { Text = "X", VerticalAlignment = VerticalAlignment.Center }, dyBox),
                PageSetupWindow.Row("Rotation Angle:", rotationBox,
                    new TextBlock { Text = "°  (counter-clockwise)", VerticalAlignment = VerticalAlignment.Center, Classes = { "muted" } }),
            } }; return stack;
    }
    private void ApplyInput(GeoLocationDialogInput value)
    {
        // stored is null when there is no current location or when CoordinateSystems cannot
        // resolve it.
        GeoLocation? current = value.Current; CoordinateSystem? stored = current is null ? null : CoordinateSystems.Resolve(current);
        // Unit code chosen in order: the current location's horizontal units, then the input's
        // insertion units if DrawingUnits.Meters knows them, otherwise 6.
        int units = current?.HorizontalUnits ?? (DrawingUnits.Meters(value.InsertionUnits) is null ? 6 : value.InsertionUnits);
        // A code missing from Names gives IndexOf -1, which Math.Max turns into index 0.
        insertionUnits.SelectedIndex = Math.Max(0, Array.IndexOf(Names, units));
        Vector3d design = current?.DesignPoint ?? value.DefaultDesignPoint;
        // The stored north angle is in radians and is shown in degrees; for example, π/2 becomes
        // "90". The Global Coordinates entry is selected only for a Geographic kind. -3000 is the
        // time-zone code used when none is stored.
        dxBox.Text = Inv(design.X); dyBox.Text = Inv(design.Y); rotationBox.Text = Inv((current?.NorthAngle ?? 0) * 180 / Math.PI); coordType.SelectedIndex = current is not null && current.Kind == GeoCoordinateKind.Geographic ? 1 : 0; designUnits.SelectedItem = GeoFormat.TimeZone(current?.TimeZone ?? -3000);
        // A georeference is built only when the stored location also resolved to a known system.
        var georeference = current is not null && stored is not null ? DrawingGeoreference.Create(current) : null;
        if (georeference is not null)
        {
            // Center the map on the stored design point.
            var (lat, lon) = georeference.ToLatLong(current!.DesignPoint);
            altBox.Text = Inv(current.ReferencePoint.Z);
            // Raised before MarkAt so that marking the stored point keeps the stored system
            // instead of a suggestion.
            suppressSystemHiding = true;
            MarkAt(lat, lon, center: true);
        }
        else if (current is not null) searchMessage.Text = "Target drawing and its orientation are recorded (" + current.CoordinateSystem + " — not supported for locate-only georeferencing). Select a coordinate system to continue.";
        // With stored null, FillSystems keeps whatever MarkAt or the list already selected.
        FillSystems(stored); RefreshObjectUnitsNote();
    }
    private async void OnSearch(object? sender, RoutedEventArgs e) => await SearchAsync(searchBox.Text ?? string.Empty);
    /// <summary>
    /// Marking Enter as handled stops the key from routing further once the search starts.
    /// </summary>
    private async void OnSearchKey(object? sender, KeyEventArgs e) { if (e.Key == Key.Enter) { e.Handled = true; await SearchAsync(searchBox.Text ?? string.Empty); } }
    private void OnPickResult(object? sender, SelectionChangedEventArgs e) { if (results.SelectedItem is GeocodeItem item) MarkAt(item.Result.Latitude, item.Result.Longitude, true); }
    /// <summary>
    /// Any index other than 1 or 2, including -1, falls back to Road.
    /// </summary>
    private void OnMapKindChanged(object? sender, SelectionChangedEventArgs e) => map.Kind = mapKind.SelectedIndex switch { 1 => MapKind.Aerial, 2 => MapKind.Hybrid, _ => MapKind.Road };
    /// <summary>
    /// Passing null as the zoom recenters on the marker without changing the zoom.
    /// </summary>
    private void OnUseMap(object? sender, RoutedEventArgs e) { if (map.Marker is { } marker) map.CenterOn(marker.Item1, marker.Item2, null); }
    public async Task SearchAsync(string text)
    {
        // Blank or whitespace-only text does nothing and leaves the message unchanged.
        text = text.Trim(); if (text.Length == 0) return;
        double lat = 0, lon = 0;
        // Text that parses as coordinates is tried first, so it works even with no geocoder.
        if (GeoFormat.TryParseLatLong(text, out lat, out lon))
        {
            // Direct coordinates jump the view without going through the geocoder.
            results.IsVisible = false; MarkAt(lat, lon, true); return;
        }
        if (geocode is null) { searchMessage.Text = "Enter latitude and longitude directly, for example 49:15:6 S 97:54:0 W."; return; }
        searchMessage.Text = "Searching...";
        try
        {
            var matches = await geocode(text);
            // With one match the list stays hidden and its address becomes the message. With three
            // matches the list shows, the message reads "3 matches - ...", and the marker goes to
            // the first match.
            results.ItemsSource = matches.Select(match => new GeocodeItem(match)).ToList();
            results.IsVisible = matches.Count > 1;
            searchMessage.Text = matches.Count switch { 0 => "No locations found.", 1 => matches[0].Address, _ => $"{matches.Count} matches - pick one, or type coordinates." };
            if (matches.Count >= 1) MarkAt(matches[0].Latitude, matches[0].Longitude, center: true);
        }
        catch (GoogleMapsException ex) { searchMessage.Text = "Search failed: " + ex.Message; }
    }
    /// <summary>Places the marker, refreshes the latitude/longitude fields and, unless a coordinate
    /// system was already chosen, selects a suggested one.</summary>
    public void MarkAt(double lat, double lon, bool center)
    {
        map.Marker = (lat, lon);
        // Centering zooms in to at least level 15 but never zooms out.
        if (center) map.CenterOn(lat, lon, Math.Max(map.Zoom, 15));
        RefreshLatLongFields();
        if (!suppressSystemHiding)
        {
            var suggested = SuggestSystem(lat, lon);
            if (suggested is not null) FillSystems(suggested);
        }
        // A time zone is suggested only for a new location; a stored zone from ApplyInput stays.
        if (input.Current is null) designUnits.SelectedItem = GeoFormat.TimeZone(GeoFormat.SuggestTimeZone(lat, lon));
    }
    /// <summary>Suggests the projected system of the location's UTM zone where one is covered,
    /// otherwise a geographic system.</summary>
    public static CoordinateSystem SuggestSystem(double lat, double lon)
    {
        // Six-degree bands counted from 180° W; for example, lon -47 gives floor(133 / 6) + 1 =
        // 23.
        int zone = (int)Math.Floor((lon + 180) / 6) + 1;
        // For lat < 0 and zone 23 the code is 31960 + 23 = 31983; north of the equator the base is
        // 31954.
        int code = lat < 0 ? 31960 + zone : 31954 + zone;
        // Zones 17–25 are covered south and 17–22 north; any other zone falls back to the
        // geographic system.
        return (lat < 0 ? zone is >= 17 and <= 25 : zone is >= 17 and <= 22)
            ? CoordinateSystems.Find(code) : CoordinateSystems.Find(4674);
    }
    private void RefreshLatLongFields()
    {
        // With no marker, the boxes keep whatever text they have.
        if (map.Marker is not var (lat, lon)) return;
        updating = true;
        // An unselected format (-1) is treated as index 0.
        int format = Math.Max(latLongFormat.SelectedIndex, 0);
        latBox.Text = GeoFormat.Latitude(lat, format);
        lonBox.Text = GeoFormat.Longitude(lon, format);
        updating = false;
    }
    private void OnLatLongTyped(object? sender, RoutedEventArgs? e)
    {
        if (updating) return;
        // Both boxes must parse before anything moves. If either box is blank, no error is shown,
        // so clearing a box is silent. Build also calls this method, with null arguments, to
        // commit typed text.
        if (GeoFormat.TryParseAngle(latBox.Text, latitude: true, out double lat) && GeoFormat.TryParseAngle(lonBox.Text, latitude: false, out double lon))
        { MarkAt(lat, lon, true); searchMessage.Text = string.Empty; }
        else if (!string.IsNullOrWhiteSpace(latBox.Text) && !string.IsNullOrWhiteSpace(lonBox.Text))
            searchMessage.Text = "Latitude/longitude could not be read; use degrees, minutes and seconds such as 49:15:6.6 S.";
    }
    /// <summary>Rebuilds the coordinate system list, user favorites first, then built-in favorites, then by code.</summary>
    private void FillSystems(CoordinateSystem? selected = null)
    {
        // The kept system is matched by reference below, so it is reselected only if the catalog
        // hands back the same instance.
        selected ??= (systemList.SelectedItem as SystemItem)?.System;
        string filter = filterBox.Text ?? string.Empty;
        var favorites = CoordinateSystems.FavoriteCodes.Concat(userFavorites).ToHashSet();
        IEnumerable<CoordinateSystem> systems = !string.IsNullOrWhiteSpace(filter) ? CoordinateSystems.Search(filter) : CoordinateSystems.All;
        // The sort puts user favorites first, then built-in favorites, then the rest. Within a
        // group, it orders by position in FavoriteCodes and then by EPSG code; for example, a user
        // favorite not in FavoriteCodes comes before every built-in favorite.
        var items = systems
            .OrderBy(system => userFavorites.Contains(system.Epsg) ? 0 : favorites.Contains(system.Epsg) ? 1 : 2)
            .ThenBy(system => { int index = Array.IndexOf(CoordinateSystems.FavoriteCodes, system.Epsg); return index < 0 ? int.MaxValue : index; })
            .ThenBy(system => system.Epsg)
            .Select(system => new SystemItem(system, favorites.Contains(system.Epsg)))
            .ToList();
        // Setting ItemsSource and SelectedItem raises SelectionChanged, which would set
        // suppressSystemHiding. Restoring the saved value keeps a programmatic rebuild from
        // counting as a user choice.
        bool keep = suppressSystemHiding;
        systemList.ItemsSource = items;
        // If the filter hides the kept system, the list ends up with no selection.
        systemList.SelectedItem = items.FirstOrDefault(item => ReferenceEquals(item.System, selected));
        suppressSystemHiding = keep;
        // The details still describe the kept system even when the filter hides it.
        if (selected is not null) ShowDescription(selected);
    }
    private void ShowDescription(CoordinateSystem chosen)
    {
        favButton.Content = userFavorites.Contains(chosen.Epsg) ? "Unfavorite" : "Favorite";
        string catalog = chosen.CatalogName is null ? "N/A" : "Object " + chosen.CatalogName + " Details...";
        details.Text = $"{chosen.Code} - {chosen.Name}{(chosen.Note is null ? string.Empty : " - " + chosen.Note)} - {catalog} - {chosen.Datum.ShiftDescription}";
        // Local and Global only matter for projected systems, so the choice is locked for
        // geographic ones.
        coordType.IsEnabled = !chosen.IsGeographic;
    }
    /// <summary>Mark/unmark favorite, then rebuild the list so it re-sorts.</summary>
    private void ToggleFavorite(int code) { if (!userFavorites.Remove(code)) userFavorites.Add(code); FillSystems(null); }
    private void RefreshObjectUnitsNote()
    {
        // A note appears when the chosen units differ from a nonzero drawing unit. Otherwise a
        // note appears only when the chosen code is 0. With no message the note is hidden, so it
        // takes no space.
        int objects = Names[Math.Max(insertionUnits.SelectedIndex, 0)];
        orientationNote.Text = input.InsertionUnits != 0 && objects != input.InsertionUnits
            ? $"Inserting {DrawingUnits.Name(objects)} geospatial objects into a drawing with insertion units {DrawingUnits.Name(input.InsertionUnits)}."
            : objects == 0 ? "No source coordinate system defines the object's native units; Scale Insertion Units requires a geolocated object with known units." : string.Empty;
        orientationNote.IsVisible = orientationNote.Text.Length > 0;
    }
    /// <summary>Shows one of the two pages and updates the footer buttons and the title.</summary>
    public void ShowPage(int page) { Page = page; page1.IsVisible = page == 1; page2.IsVisible = page == 2; backButton.IsEnabled = page == 2; nextButton.IsEnabled = page == 1; pageTitle.Text = page == 1 ? "Map" : "Coordinate Systems"; }
    public GeoLocationDialogResult? Build(out string? error)
    {
        // Typed latitude/longitude are committed first, so a value still in a focused box is not
        // lost.
        OnLatLongTyped(null, null); error = string.Empty;
        var coordinateSystem = (systemList.SelectedItem as SystemItem)?.System;
        // The message depends on whether a location exists yet, to point the user at the missing
        // step.
        if (coordinateSystem is null) { error = map.Marker is null ? "Select or enter a geospatial target location." : "Select a coordinate system to continue."; return null; }
        // Every numeric field goes through TryInv, so a comma is read as a decimal point.
        if (!TryInv(dxBox.Text, out double design) || !TryInv(dyBox.Text, out double design2) || !TryInv(rotationBox.Text, out double angle) || !TryInv(altBox.Text, out double z))
        { error = "Design point and rotation are numbers; altitude must be a number."; return null; }
        int prototypeUnits = Names[Math.Max(insertionUnits.SelectedIndex, 0)];
        GeoCoordinateKind kind = coordType.SelectedIndex == 1 ? GeoCoordinateKind.Geographic : GeoCoordinateKind.LocalGrid;
        if (map.Marker is null)
        {
            // With no marker, the design point is scaled to metres by the insertion units, using a
            // factor of 1 when the units are unknown. It is then inverse-projected to find the
            // target. The result is rejected for geographic systems, values that do not look
            // projected, non-finite output, or |latitude| > 84. On success the marker is set and
            // the kind is forced to Geographic.
            double meters = DrawingUnits.Meters(prototypeUnits) ?? 1;
            double latitude, longitude;
            if (!coordinateSystem.IsGeographic) (latitude, longitude) = coordinateSystem.ToLatLong(design * meters, design2 * meters); else (latitude, longitude) = (double.NaN, double.NaN);
            if (coordinateSystem.IsGeographic || !ProjectSystem.LooksProjected(design * meters, design2 * meters) || !double.IsFinite(latitude) || !double.IsFinite(longitude) || Math.Abs(latitude) > 84)
            { error = "Locate has no target georeference. Enter a projected coordinate and source insertion units, or provide different latitude/longitude."; return null; }
            map.Marker = (latitude, longitude); kind = GeoCoordinateKind.Geographic;
        }
        var (lat, lon) = map.Marker.Value;
        // -3000 is also the default zone when nothing is selected.
        int zone = (designUnits.SelectedItem as GeoTimeZone)?.Code ?? -3000;
        // The rotation goes from degrees to radians. Unit code 0 is replaced by 6 when calling
        // Locate.
        var result = DrawingGeoreference.Locate(coordinateSystem, new Vector3d(design, design2, 0), lat, lon, angle * Math.PI / 180, kind, prototypeUnits == 0 ? 6 : prototypeUnits, z, zone);
        // Favorites are returned in ascending order whatever order they were toggled in.
        return new(result, Math.Max(latLongFormat.SelectedIndex, 0), [.. userFavorites.Order()]);
    }
    /// <summary>
    /// Clearing the filter already rebuilds the list through TextChanged. The flag is raised last,
    /// so later marker moves keep this system.
    /// </summary>
    public void SelectSystem(int epsg) { filterBox.Text = string.Empty; FillSystems(CoordinateSystems.Find(epsg)); suppressSystemHiding = true; }
    /// <summary>
    /// Invariant culture, up to 15 decimals, with no trailing zeros; for example, 1.50 gives "1.5"
    /// and 90.0 gives "90".
    /// </summary>
    private static string Inv(double value) => value.ToString("0.###############", System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>
    /// A comma becomes a dot, so "1,5" reads as 1.5, while "1,000.5" becomes "1.000.5" and fails.
    /// </summary>
    private static bool TryInv(string? text, out double value) => double.TryParse((text ?? string.Empty).Trim().Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value);
    /// <summary>
    /// ListBox shows the item's ToString, which here is the address.
    /// </summary>
    private sealed record GeocodeItem(GeocodeResult Result) { public override string ToString() => Result.Address; }
    /// <summary>
    /// The list text puts "* " before favorites, then the EPSG code and name, a deprecated flag,
    /// and the note for non-geographic systems.
    /// </summary>
    private sealed record SystemItem(CoordinateSystem System, bool Favorite) { public override string ToString() => (Favorite ? "* " : "  ") + System.Epsg + " - " + System.Name + (System.Deprecated ? " (deprecated)" : string.Empty) + (System.Note is not null && !System.IsGeographic ? " - " + System.Note : string.Empty); }
}
