using System.Text.Json.Nodes;
using NetTopologySuite.Geometries;
using JalteTia.Assistant.Engineering;
using JalteTia.Assistant.Engineering.Imagery;

namespace JalteTia.App;

/// <summary>One image-area trace in progress: the raster, the limit and the options the user
/// is adjusting, together with the last traced result.</summary>
internal sealed class ImageTraceSession
{
    private GeoToLatLong _toGeo;

    public ImageTraceSession(GeoGleba gleba, Geometry? limit, GeoRaster raster, double metersPerUnit, GeoToLatLong toGeo)
    {
        _toGeo = toGeo;
        Gleba = gleba;
        Limit = limit;
        Raster = raster;
        MetersPerUnit = metersPerUnit;
        Options = new TraceOptions();
        Name = ImageAreas.DefaultName(default(TraceKind));
    }

    public GeoGleba Gleba { get; }
    public Geometry? Limit { get; }
    public GeoRaster Raster { get; }

    /// <summary>The drawing's length unit in metres.</summary>
    public double MetersPerUnit { get; }

    public TraceOptions Options { get; set; }
    public string Name { get; set; }
    public bool Hatch { get; set; }

    /// <summary>The outcome of the last <see cref="TraceAsync"/> run.</summary>
    public TraceResult? Result { get; private set; }

    /// <summary>The traced area in hectares and whether it was computed geodetically; zero when
    /// nothing has been traced yet.</summary>
    public (double Hectares, bool Geodetic) Area =>
        Result is { } result
            ? ImageAreas.Hectares(result.Area, _toGeo, MetersPerUnit)
            : (0, false);

    /// <summary>Adds one click sample, marked as inside or outside the wanted area.</summary>
    public void AddSample(double x, double y, bool inside)
    {
        // Options is an immutable record replaced as a whole, so a TraceAsync already running
        // keeps the snapshot it captured.
        Options = Options with
        {
            Samples = [.. Options.Samples, new TraceSample(Raster.Grid.ToDrawing(x, y), inside)],
        };
    }

    public void ClearSamples() => Options = Options with { Samples = [] };

    /// <summary>Runs the trace off the calling thread with the options as they are now, and keeps
    /// the outcome in <see cref="Result"/>.</summary>
    public async Task<TraceResult> TraceAsync(CancellationToken ct = default)
    {
        // Captured before Task.Run so later edits to Options during the trace do not change this
        // run.
        var options = Options;
        // Result is overwritten only when the trace completes; a cancelled or failed run throws
        // and leaves the previous Result intact.
        Result = await Task.Run(() => AreaTracer.Trace(Raster, Limit, options, MetersPerUnit, ct), ct);
        return Result;
    }

    /// <summary>The options in the shape <see cref="ImageTraceOptionsStore"/> reads back.</summary>
    public JsonObject ToJson()
    {
        string kind = Options.Kind switch
        {
            TraceKind.Vegetation => cpw.A(8309),
            TraceKind.Water => cpw.A(8317),
            TraceKind.Soil => cpw.A(8325),
            _ => cpw.A(8339),
        };

        var json = new JsonObject
        {
            [cpw.A(8353)] = kind,
            [cpw.A(8364)] = Options.MinPatchM2,
            [cpw.A(8376)] = Options.MaxHoleM2,
            [cpw.A(8402)] = Options.SimplifyM,
            [cpw.A(8413)] = Options.Smooth,
        };
        // The threshold key is written only when a threshold is set, so its absence means none.
        if (Options.Threshold is { } threshold)
        {
            json[cpw.A(8438)] = threshold;
        }
        // Sample keys are omitted entirely when there are no samples; when present, both inside
        // and outside arrays are written, either possibly empty.
        if (Options.Samples.Count > 0)
        {
            // Each sample becomes a two-element [x, y] array in drawing coordinates.
            static JsonArray side(bool inside, ImageTraceSession s) => new(s.Options.Samples
                .Where(t => t.Inside == inside)
                .Select(t => (JsonNode)new JsonArray(t.Point.X, t.Point.Y)).ToArray());

            json[cpw.A(8464)] = side(true, this);
            json[cpw.A(8484)] = side(false, this);
        }
        return json;
    }
}
