using System;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using NetTopologySuite.Geometries;
using JalteTia.App.Dialogs;
using JalteTia.Assistant.Engineering;
using JalteTia.Assistant.Engineering.Imagery;
using JalteTia.Core.Text;
using JalteTia.Editor;
using JalteTia.Editor.Spelling;
using JalteTia.Geo;

namespace JalteTia.App;

public partial class MainWindow
{
    /// <summary>Tests a maps key (the given one, else the configured one) against the tile and
    /// geocoding services and echoes the outcome on the command line; null when there is no key.</summary>
    internal async Task<MapsKeyTest?> TestMapsKeyAsync(string? key)
    {
        // An explicit key wins over the configured one, so a key can be tested before it is saved.
        string? effectiveKey = key ?? GoogleMapsKey;
        if (string.IsNullOrEmpty(effectiveKey)) return null;

        MapsKeyTest test = await GoogleMapsClientFactory(effectiveKey).TestAsync(default);

        // The built-in label is shown only when neither an explicit nor a user key is in play;
        // otherwise only the key's tail is echoed, never the whole key.
        string source = key is null && UserMapsKey is null
            ? UiText.MapsKeyBuiltIn()
            : UiText.MapsKeyUserPrefix() + ApiKeyProtector.Tail(effectiveKey) + UiText.ClosingSuffix();

        WriteLine($"{UiText.MapsTestHeader()}{source}{UiText.MapsTestTiles()}{(test.TilesOk ? UiText.StatusOk() : UiText.StatusFailed())}{UiText.MapsTestGeocoding()}{(test.GeocodingOk ? UiText.StatusOk() : UiText.StatusFailed())}{UiText.LineEnd()}");
        return test;
    }

    /// <summary>Rebuilds the parcel perimeters of the session behind a busy window, echoes the
    /// report and refreshes the scene and the geo panel.</summary>
    private async Task RebuildPerimetersAsync(EditorSession session)
    {
        BusyWindow busy = ShowBusy(UiText.PerimeterBusyTitle(), false);
        try
        {
            // The reactor has to exist before the busy task builds the report from it.
            GeoPerimeter.EnsureReactor();
            string report = await RunBusyAsync(busy, new WorkProgress(UiText.PerimeterProgress(), 0, 0), BusyCancellation(),
                () => BuildPerimeterReport(session));
            WriteLine(report);
        }
        finally
        {
            CloseBusy(busy);
        }

        // Runs after the busy window is closed, so the scene and the geo panel refresh even once
        // the report has been written.
        GaW.InvalidateScene();
        _geoPanel?.Reload();
    }

    /// <summary>Expands an assistant mention into the tool's text, cut to
    /// <see cref="MentionMaxChars"/> characters.</summary>
    private async Task<string> ResolveMentionAsync(string mention)
    {
        var outcome = await AssistantEngine.QueryAsync(mention, (JsonObject?)null);
        string text = outcome.Text;
        // A cut text ends with a marker naming the mention, so the reader can see it was
        // shortened. For example, a 5000-character answer keeps its first MentionMaxChars
        // characters and then gets that marker.
        return text.Length <= MentionMaxChars
            ? text
            : text.Substring(0, MentionMaxChars) + UiText.MentionTruncated() + mention + UiText.ClosingSuffix();
    }

    /// <summary>Renders aerial imagery over the active parcel, lets the user trace areas on it and
    /// writes the accepted areas into the drawing in one transaction.</summary>
    private async Task TraceImageAreasAsync()
    {
        // The document is required to be editable because the traced areas are written into it in
        // a transaction further down.
        if (!TryGetEditableDocument(out var doc, out _, true)) return;

        var glebas = GeoGlebas.All(doc);
        var active = GeoGlebas.Active(doc);
        // Prefer the active parcel, but only when it is one of the listed parcels; otherwise fall
        // back to the first closed one, since an open perimeter cannot bound an area.
        GeoGleba? gleba = glebas.FirstOrDefault(g => ReferenceEquals(g, active))
                          ?? glebas.FirstOrDefault(g => g.Polyline.IsClosed);
        if (gleba is null)
        {
            WriteLine(UiText.TraceNoGleba());
            return;
        }

        IImagerySource? source = ImagerySource(MapKind.Aerial, out string? error);
        // Copied to a local so the null check and the later use see the same georeference.
        var georeference = geoRef;
        if (source is null || georeference is null)
        {
            WriteLine(UiText.TraceNoImagery() + (error ?? UiText.TraceNoImageryReason())
                      + (error?.Contains(UiText.TraceKeyHint(), StringComparison.Ordinal) == true ? UiText.TraceKeyAdvice() : string.Empty));
            return;
        }

        double metersPerUnit = PaperUnits.MetersPerUnit(doc);
        Geometry limit = ImageAreas.Limit(gleba);

        GeoRaster raster;
        BusyWindow busy = ShowBusy(UiText.TraceBusyTitle(), false);
        try
        {
            // The analysis grid is capped at 2400 (as passed to AnalysisGrid) to bound the render
            // size for large parcels.
            raster = await source.RenderAsync(new GeoToLatLong(georeference.ToLatLong),
                ImageAreas.AnalysisGrid(limit, metersPerUnit, 2400), default);
        }
        finally
        {
            CloseBusy(busy);
        }

        // Zero coverage means the provider returned no usable pixels, so there is nothing to
        // trace; the provider's own error is shown when it gave one.
        if (raster.Coverage <= 0d)
        {
            WriteLine(UiText.TraceNoCoveragePrefix() + (raster.Error ?? UiText.TraceNoCoverageReason()) + UiText.TraceNoCoverageSuffix());
            return;
        }

        var session = new ImageTraceSession(gleba, limit, raster, metersPerUnit, GeoSgl.Converter(doc));
        var window = new ImageTraceWindow(session);
        LastImageTraceWindow = window;

        // A test hook can replace the modal dialog; otherwise the window is shown modally over
        // this one.
        bool accepted = ImageTraceDialog is { } dialog
            ? await dialog(window)
            : await window.ShowDialog<bool>(this);

        // Focus goes back to the command line whether the dialog was accepted or not.
        GBO.Focus();

        // An empty area is treated like a cancel so no empty entities get written.
        var result = accepted ? session.Result : null;
        if (result is null || result.Area.IsEmpty)
        {
            WriteLine(UiText.TraceCancelled());
            return;
        }

        var (layer, color, _) = ImageAreas.Defaults(session.Options.Kind);
        double textHeight = AnnotationHeights.From(_options.AnnotationHeights).PublicArea
                            * ProjectScale.Current(doc) * PaperUnits.UnitsPerMm(doc);
        double hectares = 0d;
        bool clipped = false;
        int parts = result.Parts;

        // All entities for the area go into one transaction, so a single undo removes them
        // together.
        using (var transaction = doc.StartTransaction(UiText.TraceTransactionName()))
        {
            (_, _, hectares, clipped) = ImageAreas.Write(doc, transaction, result.Area, session.Name, layer, color,
                session.Hatch, textHeight, GeoSgl.Converter(doc), metersPerUnit, session.ToJson());
            transaction.Commit();
        }

        WriteLine($"{UiText.TraceDonePrefix()}{session.Name}{UiText.TraceDoneArea()}{ImageAreas.FormatHa(hectares)}{(clipped ? UiText.TraceClipped() : string.Empty)}{UiText.TraceDoneParts()}{parts}{UiText.TraceDoneLayer()}{layer}{UiText.TraceDoneSuffix()}");
    }

    /// <summary>Shows the update dialog; with <paramref name="autoCheck"/> the check starts as soon
    /// as the dialog opens. Runs the update when the user asks for it.</summary>
    internal async Task ShowUpdatesAsync(bool autoCheck)
    {
        // Without a checker the dialog gets no check callback.
        var window = new UpdateWindow(PendingUpdateInfo(),
            _updateChecker is null ? null : () => _updateChecker!.CheckAsync());

        if (autoCheck && _updateChecker is { } checker)
            window.Opened += (_, _) => window.StartCheck(checker);

        await window.ShowDialog(this);

        if (window.ActionRequested)
            await InstallUpdateAsync();
    }

    /// <summary>Switches the spelling dictionary, saves the setting and reloads the checker; warns
    /// when the dictionary is not available.</summary>
    internal async Task<SpellChecker> SetSpellDictionaryAsync(string dictionary)
    {
        // The setting is saved before the reload, so the choice persists even when the dictionary
        // turns out to be missing.
        _settings.Editing.SpellDictionary = dictionary;
        SaveOptions();

        SpellChecker checker = await Spelling.ReloadAsync();
        if (!checker.HasDictionary)
            WriteLine(UiText.SpellMissingPrefix() + dictionary + UiText.SpellMissingSuffix());
        return checker;
    }
}
