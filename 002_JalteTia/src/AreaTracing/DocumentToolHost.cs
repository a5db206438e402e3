/*
 * Builds a private scratch document that holds copies of a project outline and its related
 * polylines and lines, then runs assistant tools against that copy instead of the real drawing.
 * CreateAsync copies the drawing's units and clones the outline. It also clones the layer
 * polylines whose interior point falls inside the outline, plus any explicitly listed handles, and
 * records a source-to-clone handle map. It can then replay stored lot parameters through a tool.
 * ListOptionsAsync and ProcessOptionAsync rewrite argument handles into scratch handles, call
 * PolylineTools and hand the results back. A one-slot semaphore lets only one of these runs use
 * the scratch document at a time.
 */
using System.Text.Json.Nodes;
using Localization;
using NetTopologySuite.Geometries;
using Schemas;
using Subdivision2;
using JalteTia.Assistant.Mcp;
using JalteTia.Assistant.Mcp.Tools;
using JalteTia.Core.Entities;
using JalteTia.Core.Model;
using JalteTia.Editor;
using JalteTia.Editor.Scripting;

namespace AreaTracing;

/// <summary>
/// Instances come only from CreateAsync, because the constructor is private.
/// </summary>
internal sealed class DocumentToolHost
{
    private readonly EditorSession _session;
    private readonly Document _scratch = new();
    /// <summary>
    /// Keys are source handles and values are clone handles, both stored as invariant strings. Case
    /// is ignored so that hex handles written in either case still match.
    /// </summary>
    private readonly Dictionary<string, string> _scratchHandleMap = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Both ListOptionsAsync and ProcessOptionAsync wait on this before working, so concurrent
    /// callers cannot interleave tool runs on the shared scratch document.
    /// </summary>
    private readonly SemaphoreSlim _moveGate = new(1, 1);

    private DocumentToolHost()
    {
        // The session wraps the scratch document, so tools run through it edit the copies and
        // never the caller's document.
        _session = new EditorSession(_scratch, new ScriptEditorUi(), () => null, null);
    }

    public static async Task<DocumentToolHost> CreateAsync(Document d, JsonObject project)
    {
        var engine = new DocumentToolHost();
        // Measurement and insertion units are copied so that areas and lengths computed in scratch
        // agree with the source drawing.
        engine._scratch.Settings.Measurement = d.Settings.Measurement;
        engine._scratch.Settings.InsertionUnits = d.Settings.InsertionUnits;

        var handle = (string?)project[StringTable.GetString1031()] ?? throw new ToolArgumentException("project.handle is required.");
        var src = FindEntityByHandle(d, handle) ?? throw new ToolArgumentException("project entity not found.");
        // This polygon is the project outline; it is used below to decide which layer polylines
        // belong to the project.
        var poly = BlockSubdivisionTool.BuildValidPolygon(BlockSubdivisionTool.ReadClosedVertices(src));

        // Membership in the reserves group is tested by reference, not by equality. A missing
        // group yields an empty set, so no polyline is skipped for that reason.
        var reserves = d.Groups.FirstOrDefault(g => g.Name == Zone.Reserves)
            ?.Entities.ToHashSet<object>(ReferenceEqualityComparer.Instance) ?? new HashSet<object>();

        List<(Entity Source, Entity Clone)> pairs = new() { (src, CloneForScratch(engine._scratch, src)) };
        foreach (var name in BlockSubdivisionTool.LayerNames.Values)
        {
            foreach (var pl in BlockSubdivisionTool.PolylinesOnLayer(d, name))
            {
                if (reserves.Contains(pl))
                {
                    continue;
                }
                // Polylines carrying any non-empty role app data are left out.
                if (pl.GetAppData(ToolAppData.Role) is { Length: > 0 })
                {
                    continue;
                }
                // A polyline is taken only when an interior point of its own polygon lies in the
                // outline, so a shape that overlaps the outline but has that point outside is
                // excluded.
                if (!poly.Intersects(BlockSubdivisionTool.BuildValidPolygon(BlockSubdivisionTool.ReadClosedVertices(pl)).InteriorPoint))
                {
                    continue;
                }

                var clone = CloneForScratch(engine._scratch, pl);
                if (clone is not null)
                {
                    pairs.Add((pl, clone));
                }
            }
        }

        // This is an optional list of extra entities, and a missing array counts as empty. Entries
        // with no handle, or whose handle is not in the current space, are skipped without error.
        var habitation = project[ToolArgs.Handles] as JsonArray ?? new JsonArray();
        foreach (var item in habitation.OfType<JsonObject>())
        {
            var itemHandle = (string?)item[StringTable.GetString1046()];
            if (itemHandle is null)
            {
                continue;
            }
            var entity = FindEntityByHandle(d, itemHandle);
            if (entity is null)
            {
                continue;
            }
            var clone = CloneForScratch(engine._scratch, entity);
            if (clone is not null)
            {
                pairs.Add((entity, clone));
            }
        }

        // All clones go into a single transaction so that they receive handles, and the handle map
        // is filled before the commit.
        var tx = engine._scratch.StartTransaction("Umbrella: SIL snapshot");
        try
        {
            foreach (var (_, clone) in pairs)
            {
                tx.Add(clone, null);
            }

            foreach (var (source, clone) in pairs)
            {
                // Clone handles are read after tx.Add. If the same source appears twice, the later
                // pair overwrites the earlier entry.
                engine._scratchHandleMap[JsonExtensions.ToInvariantString(source.Handle)] = JsonExtensions.ToInvariantString(clone.Handle);
            }

            tx.Commit();
        }
        finally
        {
            tx.Dispose();
        }

        // When the drawing has stored lot parameters, they are passed as JSON arguments to a tool
        // on the scratch document, so later option runs use the same regime.
        var regime = BlockSubdivisionTool.ReadLotParameters(d);
        if (regime is not null)
        {
            var regimeJson = new JsonObject
            {
                [ToolArgs.Font] = regime.FrontMin, [ToolArgs.Area] = regime.AreaMin, [ToolArgs.Depth] = regime.Depth,
                [ToolArgs.Road] = regime.StreetWidth, [ToolArgs.Block] = regime.BlockLength,
                [ToolArgs.CornerRadius] = regime.CornerRadius, [ToolArgs.RegimeStyle] = regime.CornerStyle,
                [ToolArgs.SidewalkEnabled] = regime.Sidewalk, [ToolArgs.PublicMin] = regime.PublicMinPct,
                [ToolArgs.GreenMin] = regime.GreenMinPct, [ToolArgs.InstitutionalMin] = regime.InstitutionalMinPct,
                [ToolArgs.GreenAppMax] = regime.GreenAppMaxPct,
            };
            // The preset is passed only when it names an entry in ParameterTable.
            if (BlockSubdivisionTool.ParameterTable.ContainsKey(regime.Preset))
            {
                regimeJson[ToolArgs.Regime] = regime.Preset;
            }
            if (BlockSubdivisionTool.ReadNumericAttribute(d) is double capVal)
            {
                regimeJson[ToolArgs.AreaCapHa] = capVal;
            }

            // A tool failure throws through RunToolAsync, so CreateAsync fails rather than
            // returning a partly set up host.
            await engine.RunToolAsync(StringTable.GetString746(), regimeJson).ConfigureAwait(false);
        }

        return engine;
    }

    private static Entity? FindEntityByHandle(Document d, string handle)
    {
        // Only the current space is searched, comparing parsed handles; the result is the first
        // match or null.
        var want = ToolArgs.ParseHandle(handle);
        return d.CurrentSpace.Entities.FirstOrDefault(e =>
            e.Handle == want);
    }

    /// <summary>
    /// Only geometry is copied. A polyline keeps its closure and each vertex's location and bulge,
    /// with the other two vertex values set to zero, and a line keeps its endpoints. Any other
    /// entity yields null, and the target layer is created by name if needed.
    /// </summary>
    private static Entity? CloneForScratch(Document d, Entity clone)
    {
        var l = d.GetOrAddLayer(clone.Layer.Name);
        if (clone is Polyline poly)
        {
            var c = new Polyline(l, PolylineKind.Lightweight) { IsClosed = poly.IsClosed };
            c.Vertices.AddRange(poly.Vertices.Select(v => new PolylineVertex(v.Location, v.Bulge, 0, 0)));
            return c;
        }

        if (clone is Line ln)
        {
            return new Line(l, ln.Start, ln.End);
        }

        return null;
    }

    private ToolContext CreateContext(JsonObject o)
    {
        // Each call gets a fresh context with a five-minute call timeout and a deadline five
        // minutes from now.
        return new ToolContext(new EditorAssistantHost(_session, null), _scratch, new ToolArgs(o),
            new AssistantLimits { CallTimeout = TimeSpan.FromMinutes(5) },
            System.DateTime.UtcNow.AddMinutes(5), string.Empty);
    }

    private async Task RunToolAsync(string tool, JsonObject a)
    {
        var def = ToolRunner.GetTool(tool) ?? throw new ToolArgumentException("unknown tool " + tool + StringTable.GetString165());
        var outcome = await def.Run(CreateContext(a)).ConfigureAwait(false);
        // An error outcome becomes an exception carrying its summary, or its text when the summary
        // is null.
        if (outcome.IsError)
        {
            throw new ToolArgumentException(outcome.Summary ?? outcome.Text);
        }
    }

    private JsonObject MapToScratch(JsonObject a)
    {
        // The arguments are deep-cloned so the caller's JSON stays untouched, and handles missing
        // from the map pass through unchanged.
        var r = (JsonObject)a.DeepClone();
        if ((string?)r[StringTable.GetString1031()] is { } h && _scratchHandleMap.TryGetValue(h, out var nh))
        {
            r[StringTable.GetString1031()] = nh;
        }
        if (r[ToolArgs.Handles] is JsonArray arr)
        {
            foreach (var x in arr.OfType<JsonObject>())
            {
                if ((string?)x[StringTable.GetString1046()] is { } hh && _scratchHandleMap.TryGetValue(hh, out var nhh))
                {
                    x[StringTable.GetString1046()] = nhh;
                }
            }
        }
        return r;
    }

    private JsonObject MapFromScratch(JsonObject a)
    {
        // The inverse map is rebuilt from the current map on every call.
        var inv = _scratchHandleMap.ToDictionary(kv => kv.Value, kv => kv.Key, StringComparer.OrdinalIgnoreCase);
        var r = (JsonObject)a.DeepClone();
        if ((string?)r[StringTable.GetString1031()] is { } h && inv.TryGetValue(h, out var nh))
        {
            r[StringTable.GetString1031()] = nh;
        }
        if (r[ToolArgs.Handles] is JsonArray arr)
        {
            foreach (var x in arr.OfType<JsonObject>())
            {
                if ((string?)x[StringTable.GetString1046()] is { } hh && inv.TryGetValue(hh, out var nhh))
                {
                    x[StringTable.GetString1046()] = nhh;
                }
            }
        }
        return r;
    }

    public Task<List<LoteamentoOption>> ListOptionsAsync(JsonObject project)
    {
        return Task.Run(async () =>
        {
            await _moveGate.WaitAsync().ConfigureAwait(false);
            try
            {
                var raw = await PolylineTools.GenerateOptionsAsync(
                    CreateContext(new JsonObject()), ToolRunner.GetTool, MapToScratch(project), null).ConfigureAwait(false);
                // Each option's arguments are translated back, so the caller sees source handles
                // rather than scratch ones.
                return raw.Select(x => x with { Args = MapFromScratch(x.Args) }).ToList();
            }
            finally
            {
                _moveGate.Release();
            }
        });
    }

    /// <summary>
    /// Exposes ProcessOptionAsync as a delegate with the same signature.
    /// </summary>
    public Func<LoteamentoOption, JsonObject, Task<LoteamentoOption>> Measure => ProcessOptionAsync;

    public Task<LoteamentoOption> ProcessOptionAsync(LoteamentoOption c, JsonObject p)
    {
        return Task.Run(async () =>
        {
            await _moveGate.WaitAsync().ConfigureAwait(false);
            try
            {
                var context = CreateContext(new JsonObject());
                var refined = await PolylineTools.RefineOptionAsync(context, ToolRunner.GetTool, c, MapToScratch(p))
                    .ConfigureAwait(false);
                // The returned arguments are a copy of the caller's p, not the scratch-mapped
                // arguments passed to the refinement.
                return refined with { Args = (JsonObject)p.DeepClone() };
            }
            finally
            {
                _moveGate.Release();
            }
        });
    }
}
