/*
 * Exposes one write tool that dispatches on the "operation" argument to VirtualVertices routines.
 * These build parallel vertices along a polyline, line intersections, a polar traverse, a point
 * aligned at a distance, or a bulk metadata value on every vertex of a border. Each case first
 * computes its vertices without touching the drawing. When dry_run is true it returns that preview
 * as JSON. Otherwise it opens a transaction named by context.UndoName, creates or places the
 * vertices, builds the "pieces" lines inside that same transaction, commits, and reports
 * coordinates in meters. Only InvalidOperationException is turned into an error outcome; other
 * exceptions leave Execute.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Schemas;
using JalteTia.Assistant.Engineering;
using JalteTia.Assistant.Engineering.Division;
using JalteTia.Assistant.Mcp;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Editor;
using JalteTia.Editor.Scripting;
using JalteTia.Geo.Points;

namespace AreaTracing;

/// <summary>Pontos virtuais de cálculo: qualquer vértice atual ou criado pode virar referência fixa.</summary>
internal static class VertexToolHandlers
{
    /// <summary>
    /// Handles are formatted as hex with the invariant culture so that comparisons with
    /// user-supplied handles do not depend on the machine's culture.
    /// </summary>
    private static readonly CultureInfo Cwt = CultureInfo.InvariantCulture;
    /// <summary>
    /// Serves both as the schema enum for "operation" and as the list printed by the
    /// unknown-operation error, so the case labels in Execute must stay in step with it.
    /// </summary>
    private static readonly string[] OperationNames = ["divide_midpoint", "divide_ratio", "divide_meters", "divide_by_count", "alignment"];

    /// <summary>
    /// A non-empty description gets the label-or-coordinates hint appended; an empty one gets a
    /// generic sentence. Every call in this class passes an empty string, so all reference
    /// properties currently show the generic text.
    /// </summary>
    private static JsonObject ReferenceSchema(string description)
    {
        return new JsonObject { ["description"] = description.Length > 0 ? description + " (rotulo ou [x, y])" : "Rotulo de vertice ou [x, y]." };
    }

    /// <summary>
    /// Yields a single definition. The title selector maps the operation to a label and falls back
    /// to "Atributos do limite" for "alignment", for a missing operation and for any other value.
    /// The DryRun predicate uses the same test as Execute: only a JSON boolean true counts, so a
    /// string "true" or a missing key means a real write.
    /// </summary>
    public static IEnumerable<ToolDefinition> GetToolDefinitions()
    {
        yield return new ToolDefinition(
            "division.virtual.point", "Ponto virtual por referencia geometrica",
            "Cria um ponto de calculo de referencia NEPSB. operation: midpoint, ratio (fraction), distance_from_start (distance_m), points_of_division (count), alignment/project (point+edge_start+edge_end; retorna erro de projecao e grava AZIMUTE_MAGNETICO no metadado do vertice projetado).",
            SchemaHelpers.BuildObject([
                ("operation", SchemaHelpers.EnumProperty("", OperationNames), true),
                ("property", SchemaHelpers.ObjectProperty("handle | label"), false),
                ("vertices", new JsonObject { ["type"] = "array", ["description"] = "Rotulos dos vertices de referencia.", ["items"] = new JsonObject { ["type"] = "string" } }, false),
                ("offset", SchemaHelpers.StringProperty(""), false),
                ("fraction", SchemaHelpers.StringProperty(""), false),
                ("create_projecao", SchemaHelpers.BooleanProperty("padrao: true"), false),
                ("accept_out_of_edge", SchemaHelpers.BooleanProperty(""), false),
                ("metadata", SchemaHelpers.ObjectProperty(""), false),
                ("signal", SchemaHelpers.ObjectProperty(""), false),
                ("label", SchemaHelpers.ObjectProperty("lado ou nome do limite"), false),
                ("p1", ReferenceSchema(""), false),
                ("p2", ReferenceSchema(""), false),
                ("p3", ReferenceSchema(""), false),
                ("p4", ReferenceSchema(""), false),
                ("edge_end", SchemaHelpers.ObjectProperty("handle do limite; vazio usa a gleba cruzada"), false),
                ("edge_start", ReferenceSchema(""), false),
                ("legs", new JsonObject { ["type"] = "array", ["description"] = "Trechos [{azimute, distance}].", ["items"] = new JsonObject { ["type"] = "object" } }, false),
                ("projection_method", SchemaHelpers.ObjectProperty(""), false),
                ("replace", SchemaHelpers.BooleanProperty(""), false),
                ("reference", ReferenceSchema(""), false),
                ("point_to_align", ReferenceSchema(""), false),
                ("distance", SchemaHelpers.StringProperty(""), false),
                ("type", SchemaHelpers.EnumProperty("", ["boundary_vertex", "common_vertex"]), false),
                ("dry_run", SchemaHelpers.BooleanProperty("apenas calcula, sem gravar no desenho"), false)]),
            ToolKind.Write, Execute,
            args => args.OptionalString("operation") switch
            {
                "divide_midpoint" => "Vertices virtuais paralelos",
                "divide_ratio" => "Interseccao virtual",
                "divide_meters" => "Projecao virtual",
                "divide_by_count" => "Alinhamento virtual",
                _ => "Atributos do limite"
            })
        { DryRun = args => args.Raw["dry_run"] is JsonValue value && value.TryGetValue<bool>(out var dryRun) && dryRun };
    }

    /// <summary>
    /// A JSON array with at least two items is read as [x, y] at z = 0, and any extra items are
    /// ignored. A string that is not blank after trimming is passed untrimmed as a vertex label.
    /// Null, numbers, blank strings and one-item arrays all throw with the property name in the
    /// message. The (double) casts throw if the first two array items are not numeric.
    /// </summary>
    private static VirtualRef Ref(Document document, System.Text.Json.Nodes.JsonNode? node, string property)
    {
        return node is JsonArray pair && pair.Count >= 2
            ? VirtualVertices.At(document, new Vector3d((double)pair[0]!, (double)pair[1]!, 0))
            : node is JsonValue value && value.TryGetValue<string>(out var label) && label.Trim().Length > 0
                ? VirtualVertices.Named(document, label)
                : throw new ToolArgumentException($"{property} deve ser texto ou [x, y].");
    }

    /// <summary>
    /// Null or empty input throws "&lt;property&gt;_handle obrigatorio". Otherwise the input is
    /// trimmed and compared case-insensitively with each model-space polyline handle written in
    /// hex, and the first match wins. For example, "2A " finds the polyline whose handle is 0x2a.
    /// No match throws.
    /// </summary>
    private static Polyline Polyline(Document document, string? handle, string property)
    {
        if (handle is null or { Length: 0 }) throw new ToolArgumentException($"{property}_handle obrigatorio.");
        return document.ModelSpace.Entities.OfType<Polyline>()
            .FirstOrDefault(e => string.Equals(e.Handle.ToString("x", Cwt), handle.Trim(), StringComparison.OrdinalIgnoreCase))
            ?? throw new ToolArgumentException($"Polilinha {handle} nao encontrada.");
    }

    /// <summary>
    /// Coordinates are scaled by meters-per-unit and rounded to 3 decimals; with a factor of 1.0,
    /// an X of 1234.56789 is reported as 1234.568. Height is only rounded, not scaled. An empty
    /// reference list or an empty note becomes null, and the sigma values are passed through
    /// unchanged.
    /// </summary>
    private static JsonObject Json(VirtualCreated created, double meters)
    {
        return new JsonObject { ["name"] = created.Name, ["type"] = SigefCatalog.Code(created.Vertex.Type), ["method"] = created.Vertex.Method,
            ["x_m"] = Math.Round(created.Vertex.Position.X * meters, 3), ["y_m"] = Math.Round(created.Vertex.Position.Y * meters, 3),
            ["height_m"] = created.Vertex.Height is { } height ? Math.Round(height, 3) : null,
            ["sigma_e"] = created.Vertex.SigmaE, ["sigma_n"] = created.Vertex.SigmaN, ["sigma_h"] = created.Vertex.SigmaH,
            ["references"] = created.Vertex.References.Count > 0 ? string.Join(", ", created.Vertex.References) : null,
            ["note"] = created.Vertex.Note.Length > 0 ? created.Vertex.Note : null };
    }

    /// <summary>
    /// Wraps a bare computed vertex under the name "virtual" so that dry-run previews have the same
    /// JSON shape as created vertices.
    /// </summary>
    private static JsonObject Json(VirtualVertex vertex, double meters) => Json(new VirtualCreated("virtual", vertex, null), meters);

    /// <summary>
    /// Place writes the created vertices through the open transaction, and PlacedLines then
    /// describes the lines built from them. The chained flag is passed through to PlacedLines. The
    /// method must run before Commit because it writes inside tx. It returns null when there are no
    /// lines, so the caller stores a null "pieces" value.
    /// </summary>
    private static JsonArray? Json(EditorSession session, Transaction tx, IReadOnlyList<VirtualCreated> created, bool chained)
    {
        var lines = VirtualVertices.PlacedLines(session.Document, VirtualVertices.Place(session, tx, created), created, chained);
        return lines.Count != 0 ? new JsonArray([.. lines.Select(line => JsonValue.Create(line))]) : null;
    }

    /// <summary>
    /// Considers only glebas not marked Internal. It takes the first one whose polygon is
    /// intersected by the open line through the reference positions. If none is, it takes the one
    /// whose polyline is the same object as the active gleba. If that also fails it returns null,
    /// and callers decide whether that is an error. A found gleba is returned as position-based
    /// refs of its vertices.
    /// </summary>
    internal static List<VirtualRef>? ResolveGlebaRefs(Document document, IReadOnlyList<VirtualRef> refs)
    {
        var external = GeoGlebas.All(document).Where(gleba => !gleba.Internal).ToList();
        var points = refs.Select(value => value.Position).ToList();
        var gleba = external.FirstOrDefault(candidate => IntersectsLine(candidate, points))
            ?? external.FirstOrDefault(candidate => ReferenceEquals(candidate.Polyline, GeoGlebas.Active(document)));
        return gleba?.State.Vertices.Select(vertex => VirtualVertices.At(document, vertex.Position)).ToList();
    }

    /// <summary>
    /// The gleba vertices form the outer ring of a polygon with null as the second argument. The
    /// open line through the given points is then tested for intersection with that polygon.
    /// </summary>
    private static bool IntersectsLine(GeoGleba gleba, List<Vector3d> points)
    {
        var ring = new List<Vector3d>();
        ring.AddRange(gleba.State.Vertices.Select(vertex => vertex.Position));
        var polygon = GeometryOps.Polygon(ring, null);
        return GeometryOps.Line(points).Intersects(polygon);
    }

    /// <summary>
    /// The Portuguese key "azimute" takes precedence over "azimuth", and either is passed to
    /// ParseBearing as text. A missing distance throws. The (double?) cast also throws when
    /// distance is present but not a JSON number.
    /// </summary>
    private static (double Azimuth, double Distance) ParsePolarLeg(JsonObject leg)
    {
        var bearing = leg["azimute"]?.ToString() ?? leg["azimuth"]?.ToString() ?? throw new ToolArgumentException("Cada trecho precisa de azimute.");
        var azimuth = VirtualVertices.ParseBearing(bearing);
        var distance = (double?)leg["distance"];
        if (distance is null) throw new ToolArgumentException("Cada trecho precisa de distance.");
        return (azimuth, distance.Value);
    }

    /// <summary>
    /// There are no real awaits; the completed task only satisfies the async signature, and the
    /// whole body runs synchronously.
    /// </summary>
    private static async Task<ToolOutcome> Execute(ToolContext context)
    {
        await Task.CompletedTask;
        var document = context.Document;
        var args = context.Args;
        var meters = PaperUnits.MetersPerUnit(document);
        // Uses the same strict boolean test as the DryRun predicate in the definition.
        var dry = args.Raw["dry_run"] is JsonValue dryValue && dryValue.TryGetValue<bool>(out var isDry) && isDry;
        try
        {
            // The entity-defaults scope stays in force for the rest of the call, including the
            // transaction, and is disposed when Execute returns.
            var session = context.Session(new ScriptEditorUi());
            using var defaults = session.UseEntityDefaults();

            switch (args.OptionalString("operation"))
            {
                case "divide_midpoint":
                {
                    List<VirtualRef> vertices;
                    var closed = false;
                    var signal = string.Empty;
                    // An explicit "vertices" array with at least two items takes precedence.
                    // Non-string items become empty labels, and the closed flag and signal stay at
                    // false and empty. With fewer than two items, the "property" polyline is
                    // required.
                    if (args.Raw["vertices"] is JsonArray explicitVertices && explicitVertices.Count >= 2)
                        vertices = explicitVertices.Select(node => VirtualVertices.Named(document, (string?)node ?? string.Empty)).ToList();
                    else
                    {
                        var line = Polyline(document, args.OptionalString("property"), "property");
                        vertices = line.Vertices.Select(v => VirtualVertices.At(document, v.Location)).ToList();
                        // When the vertices come from a polyline, its closed flag and its hex
                        // handle are kept. That handle is later passed to Apply, separately from
                        // the "signal" argument given to Parallel.
                        closed = line.IsClosed;
                        signal = line.Handle.ToString("x", Cwt);
                    }
                    // create_projecao defaults to true. Even then, projections can be null when no
                    // gleba is crossed and no active gleba matches.
                    var projections = args.Bool("create_projecao", true) ? ResolveGlebaRefs(document, vertices) : null;
                    var result = VirtualVertices.Parallel(document, vertices, closed,
                        GeoDivision.Number(args.Raw["offset"]),
                        GeoDivision.Number(args.Raw["fraction"]),
                        projections,
                        args.Bool("accept_out_of_edge", false),
                        4.0,
                        args.OptionalString("metadata") ?? string.Empty,
                        args.OptionalString("signal") ?? string.Empty);
                    // Warnings are serialized as null rather than an empty array when there are
                    // none.
                    var result0 = new JsonObject { ["warnings"] = result.Warnings.Count > 0 ? new JsonArray([.. result.Warnings.Select(value => JsonValue.Create(value))]) : null };
                    if (dry)
                    {
                        // The preview flattens every piece of every border into one vertex list
                        // per border and includes the computed distance_m.
                        result0["polylines"] = new JsonArray([.. result.Borders.Select(border => new JsonObject
                        {
                            ["side"] = border.Side,
                            ["azimuth"] = border.Cardinal,
                            ["distance_m"] = border.DistanceM,
                            ["vertices"] = new JsonArray([.. border.Pieces.SelectMany(piece => piece).Select(vertex => Json(vertex, meters))])
                        })]);
                        return ToolOutcome.Json(result0);
                    }
                    // Apply and the pieces lines run in the same transaction so that both are
                    // committed, or dropped, together.
                    using var tx = document.StartTransaction(context.UndoName);
                    var applied = VirtualVertices.Apply(session, tx, result, signal);
                    result0["pieces"] = Json(session, tx, applied.Created, false);
                    tx.Commit();
                    // After commit, borders are re-read from the drawing and filtered to the
                    // polylines Apply touched. Their vertex names (Item4) are joined into one
                    // string.
                    result0["polylines"] = new JsonArray([.. VirtualVertices.Borders(document).Where(x => applied.Polylines.Contains(x.Item1)).Select(x => new JsonObject
                    {
                        ["side"] = x.Item2,
                        ["azimuth"] = x.Item3,
                        ["handle"] = x.Item1.Handle.ToString("x", Cwt),
                        ["vertices"] = string.Join(", ", x.Item4)
                    })]);
                    result0["vertices"] = new JsonArray([.. applied.Created.DistinctBy(value => value.Name).Select(value => Json(value, meters))]);
                    // Counts are taken by method string, so created vertices with any other method
                    // are left out of both numbers.
                    result0["message"] = $"{applied.Created.Count(value => value.Vertex.Method == "virtual_vertex_parallel")} vertice(s) paralelo(s) e {applied.Created.Count(value => value.Vertex.Method == "virtual_vertex_projection")} projecao(oes) criado(s) nos limites.";
                    return ToolOutcome.Json(result0);
                }
                case "divide_ratio":
                {
                    List<VirtualVertex> vertices;
                    var warnings = new List<string>();
                    // The presence of p1 selects the four-point mode, and p2 to p4 must then all
                    // be valid refs. The vertex comes from the two lines p1-p2 and p3-p4.
                    if (args.Raw["p1"] is not null)
                    {
                        var (vertex, angle) = VirtualVertices.Intersection(document,
                            Ref(document, args.Raw["p1"], "p1"), Ref(document, args.Raw["p2"], "p2"),
                            Ref(document, args.Raw["p3"], "p3"), Ref(document, args.Raw["p4"], "p4"));
                        vertices = [vertex];
                        // The angle is formatted with pt-BR rules. An angle of 12.34 gives "12,3
                        // graus - interseccao rasante, confira o ponto." because it is below 15.
                        // An angle of 40 gives "40,0 graus.".
                        warnings.Add("Angulo entre as linhas: " + angle.ToString("0.0", CultureInfo.GetCultureInfo("pt-BR")) + " graus" + (angle < 15 ? " - interseccao rasante, confira o ponto." : "."));
                    }
                    else
                    {
                        // Without p1, the "property" polyline is intersected with a boundary. The
                        // message names "line" because that is the property argument passed here.
                        var line = Polyline(document, args.OptionalString("property"), "line");
                        var points = line.Vertices.Select(vertex => VirtualVertices.At(document, vertex.Location)).ToList();
                        IReadOnlyList<VirtualRef> boundary;
                        var boundaryClosed = true;
                        var edgeEnd = args.OptionalString("edge_end");
                        // A non-empty edge_end other than "pieces" (ignoring case) is a boundary
                        // polyline handle, and that polyline's own closed flag is used. Otherwise
                        // the crossed gleba is used and treated as closed, and it is an error if
                        // none is found.
                        if (edgeEnd is not null && edgeEnd.Length > 0 && !string.Equals(edgeEnd, "pieces", StringComparison.OrdinalIgnoreCase))
                        {
                            var target = Polyline(document, edgeEnd, "property2");
                            var targetRefs = new List<VirtualRef>();
                            targetRefs.AddRange(target.Vertices.Select(v => VirtualVertices.At(document, v.Location)));
                            boundary = targetRefs;
                            boundaryClosed = target.IsClosed;
                        }
                        else
                        {
                            boundary = ResolveGlebaRefs(document, points) ?? throw new ToolArgumentException("Nenhuma gleba cruzada pela linha; informe edge_end.");
                        }
                        vertices = VirtualVertices.IntersectAll(document, points, line.IsClosed, boundary, boundaryClosed);
                    }
                    var result0 = new JsonObject { ["warnings"] = warnings.Count > 0 ? new JsonArray([.. warnings.Select(value => JsonValue.Create(value))]) : null };
                    if (dry)
                    {
                        result0["vertices"] = new JsonArray([.. vertices.Select(value => Json(value, meters))]);
                        return ToolOutcome.Json(result0);
                    }
                    using var tx = document.StartTransaction(context.UndoName);
                    var names = VirtualVertices.Create(session, tx, vertices);
                    // Lines are chained only in four-point mode. Results from IntersectAll are
                    // placed unchained.
                    result0["pieces"] = Json(session, tx, names, args.Raw["p1"] is not null);
                    tx.Commit();
                    result0["vertices"] = new JsonArray([.. names.Select(value => Json(value, meters))]);
                    return ToolOutcome.Json(result0);
                }
                case "divide_meters":
                {
                    // The traverse starts at edge_start. Items in "legs" that are not objects are
                    // skipped silently. A missing "legs", or one that is not an array, throws.
                    var origin = Ref(document, args.Raw["edge_start"], "edge_start");
                    var legs = (args.Raw["legs"] as JsonArray ?? throw new ToolArgumentException("legs obrigatorio."))
                        .OfType<JsonObject>().Select(ParsePolarLeg).ToList();
                    var projection = VirtualVertices.Projection(document, origin, legs, args.OptionalString("projection_method") ?? string.Empty, args.Bool("replace", false));
                    var result0 = new JsonObject
                    {
                        ["linear_error_m"] = projection.LinearErrorM is { } linear ? Math.Round(linear, 3) : null,
                        ["angular_error_s"] = projection.AngularErrorSeconds,
                        ["precision"] = projection.LinearErrorM is { } error && error > 0 ? $"1:{Math.Round(projection.PerimeterM / error):0}" : null
                    };
                    if (dry)
                    {
                        result0["vertices"] = new JsonArray([.. projection.Vertices.Select(value => Json(value, meters))]);
                        return ToolOutcome.Json(result0);
                    }
                    using var tx = document.StartTransaction(context.UndoName);
                    var names = VirtualVertices.Create(session, tx, projection.Vertices);
                    // With replace set, no pieces lines are placed and "pieces" is null. Replace
                    // is also passed into Projection, which receives the same flag.
                    result0["pieces"] = args.Bool("replace", false) ? null : Json(session, tx, names, true);
                    tx.Commit();
                    result0["vertices"] = new JsonArray([.. names.Select(value => Json(value, meters))]);
                    result0["message"] = "Projecao criada.";
                    return ToolOutcome.Json(result0);
                }
                case "divide_by_count":
                {
                    // Only "boundary_vertex" (ignoring case) selects Monument. "common_vertex", an
                    // absent value or anything else selects Point.
                    var type = string.Equals(args.OptionalString("type"), "boundary_vertex", StringComparison.OrdinalIgnoreCase) ? SigefVertexType.Monument : SigefVertexType.Point;
                    var reference = Ref(document, args.Raw["reference"], "reference");
                    var target = Ref(document, args.Raw["point_to_align"], "point_to_align");
                    // distance is read through GeoDivision.Number, and a null result throws. The
                    // point is built from reference toward point_to_align.
                    var distance = GeoDivision.Number(args.Raw["distance"]) ?? throw new ToolArgumentException("distance obrigatorio para o alinhamento.");
                    var created = VirtualVertices.Alignment(document, reference, target, distance, type, 0);
                    // The preview wraps the single computed vertex in a one-item array.
                    if (dry) return ToolOutcome.Json(new JsonObject { ["vertices"] = new JsonArray(Json(created, meters)) });
                    using var tx = document.StartTransaction(context.UndoName);
                    // The pieces lines are built before Commit and reported after it, next to the
                    // created vertices.
                    var names = VirtualVertices.Create(session, tx, [created]); var names0 = Json(session, tx, names, true); tx.Commit();
                    return ToolOutcome.Json(new JsonObject { ["vertices"] = new JsonArray([.. names.Select(value => Json(value, meters))]), ["pieces"] = names0 });
                }
                case "alignment":
                {
                    var borders = VirtualVertices.Borders(document);
                    var targetName = args.OptionalString("label");
                    var targetHandle = args.OptionalString("property");
                    // A non-empty "property" handle wins and takes the first border with that hex
                    // handle. Otherwise the last border whose Item3 or Item2 equals "label"
                    // (ignoring case) is used. An empty label matches nothing.
                    var border = targetHandle is { Length: > 0 }
                        ? borders.FirstOrDefault(x => string.Equals(x.Item1.Handle.ToString("x", Cwt), targetHandle, StringComparison.OrdinalIgnoreCase))
                        : borders.LastOrDefault(x => targetName is { Length: > 0 } && (string.Equals(x.Item3, targetName, StringComparison.OrdinalIgnoreCase) || string.Equals(x.Item2, targetName, StringComparison.OrdinalIgnoreCase)));
                    // The default tuple has a null Item1, which signals no match. The error then
                    // lists every border as "Item2 / Item3 #handle" so the caller can retry.
                    if (border.Item1 is null)
                        return ToolOutcome.Error($"Limite '{targetName}' nao encontrado. Limites: {string.Join("; ", borders.Select(x => $"{x.Item2} / {x.Item3} #{x.Item1.Handle.ToString("x", Cwt)}"))}.");
                    // metadata is required as the value to set, and signal defaults to "padrao".
                    // The dry run only echoes the border and its vertex names.
                    var value = args.OptionalString("metadata") ?? throw new ToolArgumentException("metadata obrigatorio.");
                    var signal = args.OptionalString("signal") ?? "padrao";
                    if (dry) return ToolOutcome.Json(new JsonObject { ["border"] = border.Item2 + " / " + border.Item3, ["vertices"] = string.Join(", ", border.Item4) });
                    using var tx = document.StartTransaction(context.UndoName);
                    // SetLimit writes to every vertex of the chosen border polyline and returns
                    // how many were updated; that count feeds the message.
                    var count = VirtualVertices.SetLimit(session, tx, border.Item1, value, signal);
                    tx.Commit();
                    return ToolOutcome.Json(new JsonObject
                    {
                        ["border"] = border.Item2 + " / " + border.Item3,
                        ["message"] = $"{count} vertice(s) do limite atualizado(s): {value} = {args.OptionalString("signal") ?? "padrao"}."
                    });
                }
                // An absent or unknown operation throws with the full list of accepted names.
                default: throw new ToolArgumentException($"Operacao desconhecida: {string.Join(", ", OperationNames)}.");
            }
        }
        catch (InvalidOperationException exception) { return ToolOutcome.Error(exception.Message); }
    }
}
