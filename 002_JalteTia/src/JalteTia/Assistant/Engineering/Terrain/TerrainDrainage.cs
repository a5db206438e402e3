using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using JalteTia.Core.Colors;
using JalteTia.Core.Entities;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Core.Terrain;
using JalteTia.Editor;

namespace JalteTia.Assistant.Engineering.Terrain;

/// <summary>
/// The drawing side of surface drainage: the study settings kept on the surface insert, the
/// drainage routes kept as polylines carrying a <see cref="DrainageRouteData"/> record, the ditches
/// they cut into the "after drainage" surface and the colours of their flow states.
/// </summary>
public static partial class TerrainDrainage
{
    /// <summary>App-data record of a drainage route polyline (its <see cref="DrainageRouteData"/> JSON).</summary>
    public const string RouteRecord = "UMB_DRENAGEM";

    /// <summary>App-data record of a surface insert with its <see cref="TerrainDrainageSettings"/> JSON.</summary>
    public const string SettingsRecord = "UMB_SUPERFICIE_DRENAGEM";

    /// <summary>Suffix of the surface that shows the terrain after the ditches are cut.</summary>
    public const string AfterSuffix = "-DRENADO";

    /// <summary>Which routes a new network replaces.</summary>
    public enum NetworkReplace
    {
        /// <summary>Every route generated before (drawn routes stay).</summary>
        Generated,
        /// <summary>Only the routes that drain the same accumulations.</summary>
        SamePonds,
    }

    static readonly JsonSerializerOptions Json = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() },
        NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
    };

    /// <summary>A number for messages, with the given decimals in the current culture.</summary>
    public static string FormatNumber(double value, int decimals) =>
        value.ToString("N" + decimals.ToString(CultureInfo.InvariantCulture), CultureInfo.CurrentCulture);

    /// <summary>Name of the surface carved by the ditches of <paramref name="surface"/>.</summary>
    public static string AfterName(string surface) => surface + AfterSuffix;

    /// <summary>Label of a route by its number (RD-n).</summary>
    public static string LabelOf(int number) => "RD-" + number.ToString(CultureInfo.InvariantCulture);

    /// <summary>The drainage settings stored on the surface; defaults when none are stored.</summary>
    public static TerrainDrainageSettings Settings(Document d, string surface)
    {
        string json = TerrainSurfaces.Find(d, surface)?.Insert.GetAppData(SettingsRecord);
        if (string.IsNullOrWhiteSpace(json)) return new TerrainDrainageSettings();
        try { return JsonSerializer.Deserialize<TerrainDrainageSettings>(json, Json) ?? new TerrainDrainageSettings(); }
        catch (JsonException) { return new TerrainDrainageSettings(); }
    }

    /// <summary>Stores the drainage settings on the surface insert, undoably.</summary>
    public static void SaveSettings(EditorSession s, Transaction tr, TerrainSurface surface, TerrainDrainageSettings settings)
    {
        tr.Modify(surface.Insert, s.Document.ModelSpace);
        surface.Insert.SetAppData(SettingsRecord, JsonSerializer.Serialize(settings, Json));
    }

    /// <summary>The route data a polyline carries; null when it is not a drainage route.</summary>
    public static DrainageRouteData ReadRoute(Entity e) =>
        e is Polyline p && p.GetAppData(RouteRecord) is { } json ? DrainageRouteData.FromJson(json) : null;

    /// <summary>The drainage routes of the model space, of one surface or (null) of all.</summary>
    public static IReadOnlyList<DrainageRouteEntity> Routes(Document d, string surface = null) =>
        [.. d.ModelSpace.Entities.OfType<Polyline>()
            .Select(p => (Polyline: p, Data: ReadRoute(p)))
            .Where(r => r.Data is not null && (surface is null || string.Equals(r.Data.Surface, surface, StringComparison.OrdinalIgnoreCase)))
            .OrderBy(r => r.Data.Number)
            .Select(r => new DrainageRouteEntity(r.Polyline, r.Data))];

    /// <summary>
    /// The ditches the routes of <paramref name="surface"/> cut: each route polyline's vertices
    /// give the plan and, in Z, the ditch bottom.
    /// </summary>
    public static IReadOnlyList<DitchShape> Ditches(Document d, string surface) =>
        [.. Routes(d, surface).Where(r => r.Polyline.Vertices.Count >= 2).Select(r => new DitchShape
        {
            Points = [.. r.Polyline.GetVerticesWcs().Select(v => (v.X, v.Y, v.Z))],
            Options = r.Data.Ditch,
            MaxDepth = Math.Max(r.Data.MaxDepth, r.Data.Ditch.MinDepth),
        })];

    /// <summary>
    /// A key that changes whenever the ditches of <paramref name="surface"/> change, for the
    /// build cache of the surface carved from it.
    /// </summary>
    public static string DitchesKey(Document d, string surface) =>
        string.Join("|", Routes(d, surface).Select(r =>
            r.Polyline.Handle.ToString("x", CultureInfo.InvariantCulture) + ":" + r.Polyline.GetAppData(RouteRecord) + ":" +
            string.Join(";", r.Polyline.GetVerticesWcs().Select(v => FormattableString.Invariant($"{v.X:R},{v.Y:R},{v.Z:R}")))));

    /// <summary>
    /// The flow-state stretches stored with a route (<see cref="DrainageRouteData.States"/> holds
    /// from, to and state per stretch).
    /// </summary>
    public static IReadOnlyList<DitchStretch> StateRuns(DrainageRouteData route)
    {
        if (route.States is not { Length: >= 3 } s) return [];
        var runs = new List<DitchStretch>(s.Length / 3);
        for (int i = 0; i + 2 < s.Length; i += 3)
            runs.Add(new DitchStretch(s[i], s[i + 1], (DitchState)(int)s[i + 2]));
        return runs;
    }

    /// <summary>The flow state at a station: the stretch holding it, else the nearest one; flows when none.</summary>
    public static DitchState StateAt(IReadOnlyList<DitchStretch> runs, double station)
    {
        if (runs is null || runs.Count == 0) return DitchState.Flows;
        foreach (var run in runs)
            if (station >= run.From && station <= run.To) return run.State;
        return runs.MinBy(r => Math.Min(Math.Abs(station - r.From), Math.Abs(station - r.To))).State;
    }

    /// <summary>The drawing colour of a flow state (the colours of the 3D ditch mesh).</summary>
    public static CadColor StateColor(DitchState state)
    {
        var (r, g, b) = DitchMesh.StateColor(state);
        return CadColor.FromRgb(ToByte(r), ToByte(g), ToByte(b));
    }

    /// <summary>The flow state a drawn colour stands for; null when it is none of them.</summary>
    public static DitchState? StateOf(CadColor color)
    {
        foreach (var state in new[] { DitchState.Flows, DitchState.Slow, DitchState.Rising })
            if (StateColor(state) == color) return state;
        return null;
    }

    /// <summary>Short text of a route's flow check.</summary>
    public static string FlowLabel(DrainageFlowStatus flow) => flow switch
    {
        DrainageFlowStatus.Ok => "escoa",
        DrainageFlowStatus.Attention => "atenção",
        _ => "não escoa",
    };

    /// <summary>A station as text (20 m stations).</summary>
    public static string Station(double station) => Stationing.Format(station);

    /// <summary>The surface carved by the ditches of <paramref name="surface"/>; created when missing.</summary>
    public static TerrainSurface EnsureAfter(EditorSession s, Transaction tr, TerrainSurface surface)
    {
        string name = AfterName(surface.Name);
        if (TerrainSurfaces.Find(s.Document, name) is { } after) return after;
        var insert = TerrainSurfaces.Create(s, tr, new TerrainDefinition { Name = name, Kind = surface.Definition.Kind, CarvedFrom = surface.Name });
        return new TerrainSurface(insert, TerrainSurfaces.Read(insert));
    }

    /// <summary>
    /// After a commit that added, changed or erased drainage routes, rebuilds the carved
    /// surfaces of their surfaces so the ditches shown follow the routes.
    /// </summary>
    public static void Follow(Transaction tr, EditorSession s)
    {
        var names = tr.AddedEntities.Concat(tr.TouchedEntities).Select(ReadRoute).Where(r => r is not null)
            .Select(r => r.Surface).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        foreach (string name in names)
            if (TerrainSurfaces.Find(s.Document, AfterName(name)) is { } after && !tr.AddedEntities.Contains<Entity>(after.Insert))
                TerrainSurfaces.Regenerate(s, tr, after.Insert);
    }

    static byte ToByte(float v) => (byte)Math.Clamp((int)Math.Round(v * 255), 0, 255);
}
