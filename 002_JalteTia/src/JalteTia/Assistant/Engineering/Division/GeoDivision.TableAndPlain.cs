/*
 * Builds the parcel table for a division record tree, draws it as a line grid with MText beside
 * the matrix polyline, and manages plain divisions, where one closed straight-edged polyline is
 * cut into piece polylines. Root walks the record tree into rows, and DrawTable erases any earlier
 * table or plain drawing tagged with the same root uuid before drawing a new one. ApplyPlain adds
 * the pieces, moves the source to the matrix layer, and writes a JSON record onto the source.
 * RestorePlain later reads that record back to erase the pieces and label and return the source to
 * its stored layer. App-data keys holding a uuid are what tie the drawn entities to their record.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using JalteTia.Assistant.Mcp;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Editor;
using JalteTia.Geo.Sgl;

namespace JalteTia.Assistant.Engineering.Division;

/// <summary>Matrix, divided table, and plain-division bookkeeping plus drawing.</summary>
public static partial class GeoDivision
{
    /// <summary>
    /// Collects rows depth-first from the top record: each nested record adds its own matrix row
    /// and then its leaves, while the top record adds only its leaves. Every row is built by Row
    /// against the top record's matrix area and the fmp value.
    /// </summary>
    public static ParcelTable Root(Document d, DivisionRecord r)
    {
        var root = Top(d, r);
        var settings = All(d);
        var tolerance = GeoGlebas.All(d);
        var parameters = root.Params;
        var fiscal = (string?)(parameters["FISCAL"] as JsonObject)?["signature"] ?? string.Empty;
        var area = ReadAreaHectares(parameters["AREA"]);
        // A missing or unreadable parameter gives 0 here, so Row always receives a number.
        var fmp = ReadAreaHectares(parameters[Localization.StringTable.GetCachedString12526()]) ?? 0d;
        var rows = new List<ParcelRow>();
        void AddRows(DivisionRecord node, int level)
        {
            // Level 0 is the top record, whose matrix is reported in the totals block rather than
            // as a parcel row.
            if (level > 0)
                rows.Add(Row(node.MatrixName, node.MatrixAreaM2, node.Matrix, root.MatrixAreaM2, fmp));
            foreach (var child in Leaves(node, settings, tolerance)) rows.Add(Row(child.Name, child.Area, child.Polyline, root.MatrixAreaM2, fmp));
            // Child records are found by Parent id, so a record whose parent is absent from the
            // settings list is never reached.
            foreach (var child in settings.Where(x => x.Parent == node.Id)) AddRows(child, level + 1);
        }
        AddRows(root, 0);
        return new ParcelTable(root, rows, root.MatrixAreaM2, root.Sgl, fiscal);
    }

    /// <summary>Replaces the drawing owned by this division record.</summary>
    public static List<Entity> DrawTable(EditorSession s, Transaction tr, ParcelTable table)
    {
        var d = s.Document;
        var rootId = table.Root.Id;
        var tr0 = tr;
        var stale = new List<Entity>();
        // Selects table MText carrying the table key, and any entity carrying the plain-division
        // key, but only where the stored uuid equals this root's id. Because && binds tighter than
        // ||, each key is checked with its own uuid test.
        stale.AddRange(d.ModelSpace.Entities.Where(e =>
            (e is MText t && t.GetAppData("uc-assistant.division.table.v1") is { } tx
                && (string?)System.Text.Json.Nodes.JsonNode.Parse(tx)?["uuid"] == rootId)
            || e.GetAppData("uc-assistant.plain-division.v1") is { } pl
                && (string?)System.Text.Json.Nodes.JsonNode.Parse(pl)?["uuid"] == rootId));
        tr0.Erase(new System.Collections.ObjectModel.ReadOnlyCollection<Entity>(stale));

        var layer = PointSurvey.EnsureLayer(d, tr, AreaLayerService.Name, 7);
        // Text height in drawing units is the paper size in millimetres times the default insert
        // scale times units per millimetre.
        var text = TextMm * Subdivision2.BlockTools.GetDefaultInsertScale(d) * PaperUnits.UnitsPerMm(d);
        var box = BoundingBox3d.FromPoints(table.Root.Matrix.Vertices.Select(v => v.Location));
        // The table starts eight text heights to the right of the matrix bounding box, with its
        // top edge level with the box's top.
        var left = box.Max.X + text * 8d;
        var top = box.Max.Y;
        // Column widths are in text heights. They sum to 81, so the table is 81 text heights wide.
        var columns = new[] { 18d, 16d, 15d, 11d, 13d, 8d };
        var header = new[]
        {
            "PARCELA",
            "ÁREA (" + (table.Sgl ? "SGL" : "SGR") + ")",
            "%",
            "% MATRIZ",
            table.Access.Length > 0 ? "POSICIONAMENTO NA MATRIZ" : "PRINCIPAL",
            "NÍVEL"
        };
        var data = new List<string[]>();
        // Each parcel fills the six columns; the frontage cell stays empty when the value is not
        // positive, which suppresses its MText later.
        data.AddRange(table.Rows.Select(r => new[]
        {
            r.Name, MetersNumber(r.AreaM2), FormatHaNumber(r.AreaM2), r.Percent.ToString("F2", numericCulture) + " %",
            r.FrontageM > 0d ? MetersNumber(r.FrontageM) : string.Empty, LevelOf(d, r.Name).ToString()
        }));
        // The percentage is guarded against a zero matrix area, which would otherwise divide by
        // zero; in that case it shows 0.00 %.
        data.Add(new[]
        {
            "TOTAL DAS PARCELAS", FormatHaNumber(table.Sum), string.Empty,
            (table.MatrixAreaM2 > 0d ? table.Sum / table.MatrixAreaM2 * 100d : 0d).ToString("F2", numericCulture) + " %",
            string.Empty, string.Empty
        });
        data.Add(new[]
        {
            table.Root.MatrixName.ToUpper(numericCulture) + " (MATRIZ)", FormatHaNumber(table.MatrixAreaM2), string.Empty,
            MatrixRestoreService.HintText, string.Empty, string.Empty
        });
        data.Add(new[] { "DIFERENÇA", table.Difference.ToString("F2", numericCulture) + " m²", string.Empty, string.Empty, string.Empty, string.Empty });
        var appValue = new JsonObject { ["uuid"] = rootId }.ToJsonString();
        var created = new List<Entity>();
        var rowHeight = text * 2d;
        var tableWidth = columns.Sum() * text;
        // The header plus the data rows need one more horizontal line than text rows. For example,
        // 3 parcels give 6 data rows and 7 text rows, so 8 lines.
        var rows = data.Count + 2;
        void StoreAndAdd(Entity e)
        {
            tr.Add(e, d.ModelSpace);
            created.Add(e);
        }
        // The title is centred over the table, half a row above the top line, at 1.2 times the
        // text height.
        StoreAndAdd(new MText(layer, "TABELA DAS DIVISÕES NOMINAIS", new Vector3d(left + tableWidth / 2d, top + rowHeight / 2d, 0), text * 1.2)
        {
            Attachment = MTextAttachment.BottomCenter
        });
        for (var r = 0; r < rows; r++)
        {
            var height = top - r * rowHeight;
            StoreAndAdd(new Line(layer, new Vector3d(left, height, 0), new Vector3d(left + tableWidth, height, 0)));
        }
        var ax = left;
        // Draws one more vertical line than there are columns, each running down (rows − 1) row
        // heights to the bottom horizontal line.
        for (var c = 0; c <= columns.Length; c++)
        {
            StoreAndAdd(new Line(layer, new Vector3d(ax, top, 0), new Vector3d(ax, top - (rows - 1) * rowHeight, 0)));
            if (c < columns.Length) ax += columns[c] * text;
        }

        var matrix = new List<string[]> { header };
        matrix.AddRange(data);
        for (var r = 0; r < matrix.Count; r++)
        {
            var x = left;
            for (var c = 0; c < columns.Length; c++)
            {
                var value = matrix[r][c];
                // Empty cells get no MText entity at all.
                if (value.Length > 0)
                    StoreAndAdd(new MText(layer, value, new Vector3d(x + columns[c] * text / 2d, top - r * rowHeight - rowHeight / 2d, 0), text)
                    { Attachment = MTextAttachment.MiddleCenter });
                x += columns[c] * text;
            }
        }
        // Only the new entities are returned; the stale ones were erased in the same transaction.
        return created;
    }

    public static string FormatHa(double m2) => FormatHaNumber(m2) + " ha";

    /// <summary>
    /// Converts m² to hectares before rounding, so 12345 m² becomes 1.2345 and is then printed with
    /// four decimals in numericCulture.
    /// </summary>
    public static string FormatHaNumber(double m2) => SglMath.RoundHectares(m2 / 10000d).ToString("F4", numericCulture);

    /// <summary>
    /// Projects the point onto the segment with t clamped to [0, 1], and uses the start point for a
    /// zero-length segment; Z is ignored. For example, point (1,1) and segment (0,0)–(2,0) give t =
    /// 0.5, closest point (1,0), distance 1.
    /// </summary>
    private static double DistanceToSegment(Vector3d point, Vector3d start, Vector3d end)
    { var direction = end - start; var lengthSquared = direction.X * direction.X + direction.Y * direction.Y; var t = lengthSquared <= 0d ? 0d : Math.Clamp(((point.X - start.X) * direction.X + (point.Y - start.Y) * direction.Y) / lengthSquared, 0d, 1d); var closest = start + direction * t; return Math.Sqrt((point.X - closest.X) * (point.X - closest.X) + (point.Y - closest.Y) * (point.Y - closest.Y)); }

    /// <summary>
    /// A candidate is closed, has at least three vertices and no arcs, carries none of the three
    /// assistant tags, and is not on the matrix layer.
    /// </summary>
    public static bool IsPlainCandidate(Document d, Entity e)
        => e is Polyline p && p.IsClosed && p.Vertices.Count >= 3 && p.Vertices.All(v => v.Bulge == 0)
           && p.GetAppData("uc-assistant.geo-perimeter.v1") is null
           && p.GetAppData("uc-assistant.plain-division.v1") is null
           && p.GetAppData("uc-assistant.division.v1") is null
           && !string.Equals(p.Layer.Name, Localization.StringTable.GetMatrixLayerName(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The perimeter settings are written onto the clone, not onto the source, and
    /// GeoPerimeter.Read then parses that clone. Without a given name, the name is AREA followed by
    /// the source handle in hex.
    /// </summary>
    public static GeoGleba? PlainGleba(Document d, Polyline source, string? name = null)
    {
        if (!IsPlainCandidate(d, source)) return null;
        var copy = (Polyline)source.Clone();
        copy.SetAppData("uc-assistant.geo-perimeter.v1", GeoPerimeter.BuildBlankSettings(source.Vertices.Count));
        var state = GeoPerimeter.Read(d, copy);
        return state is null ? null : new GeoGleba(state, 1, string.Empty, false, null,
            name ?? "AREA" + source.Handle.ToString("X", formatCulture));
    }

    /// <summary>
    /// Matches polylines with a vertex within 0.01 units of the point in XY. When several share
    /// that vertex, the one with the smallest absolute area wins; otherwise the result is null.
    /// </summary>
    public static Polyline? PlainAt(Document d, Vector3d at) => d.ModelSpace.Entities.OfType<Polyline>()
        .Where(p => IsPlainCandidate(d, p))
        .Where(p => p.Vertices.Any(v => (new Vector3d(v.Location.X, v.Location.Y, 0) - new Vector3d(at.X, at.Y, 0)).Length <= 0.01))
        .OrderBy(p => Math.Abs(GeometryOps.SignedArea(p.Vertices.Select(v => v.Location).ToList()))).FirstOrDefault();

    /// <summary>
    /// Mutates the object passed in and returns that same object, so it can be used inline.
    /// </summary>
    public static JsonObject AsPlain(JsonObject p) { p["plain"] = true; return p; }

    /// <summary>
    /// Polylines whose plain-division data does not parse to a JSON object are dropped.
    /// </summary>
    public static List<PlainDivision> AllPlain(Document d)
        => d.ModelSpace.Entities.OfType<Polyline>().Select(p => p.GetAppData("uc-assistant.plain-division.v1") is { } j && JsonNode.Parse(j) is JsonObject o ? new PlainDivision(p, o) : null).OfType<PlainDivision>().ToList();

    /// <summary>
    /// Every piece shares one 12-character uuid, which is also stored on the source record and on
    /// the summary label.
    /// </summary>
    public static PlainApplied ApplyPlain(EditorSession s, Transaction tr, DivisionSetup setup,
        DivisionSolution solution, Polyline source, string? layerName = null)
    {
        var d = s.Document;
        var target = layerName is { Length: > 0 } ? PointSurvey.EnsureLayer(d, tr, layerName, 7) : source.Layer;
        var uuid = Guid.NewGuid().ToString("N")[..12];
        var scale = setup.Request.MetersPerUnit;
        var metric = setup.Request.Measure;
        var created = new List<Polyline>();
        var rows = new List<(string Name, double Meters, double Ha)>();
        foreach (var parcel in solution.Parcels)
            for (var piece = 0; piece < parcel.Pieces.Count; piece++)
            {
                // Only parcels split into several pieces get the .PARTE suffix with a 1-based
                // index.
                var name = parcel.Pieces.Count > 1
                    ? parcel.Name + ".PARTE" + (piece + 1) + Resources.StringTable.GetString922()
                    : parcel.Name;
                var part = new Polyline(target, PolylineKind.Lightweight) { IsClosed = true, Color = source.Color,
                    LineTypeName = source.LineTypeName, LineWeight = source.LineWeight, Elevation = source.Elevation };
                part.Vertices.AddRange(parcel.Pieces[piece].Select(v => new PolylineVertex(new Vector3d(v.X, v.Y, 0))));
                part.SetAppData("uc-assistant.plain-piece.v1", new JsonObject
                {
                    ["uuid"] = uuid,
                    ["name"] = name
                }.ToJsonString());
                tr.Add(part, d.ModelSpace);
                created.Add(part);
                // With no Measure function, area is the shoelace area in drawing units scaled by
                // MetersPerUnit squared. For example, 100 unit² at 0.5 m per unit gives 25 m².
                var meters = metric is null
                    ? Math.Abs(CutAdjuster.SignedArea(parcel.Pieces[piece])) * scale * scale
                    : metric(parcel.Pieces[piece]);
                // Sums every edge, including the closing edge back to vertex 0 via the modulo, and
                // scales to metres. This perimeter fills the third tuple field.
                var metersPerPieceUnit = parcel.Pieces[piece].Select((v, i) =>
                    (v - parcel.Pieces[piece][(i + 1) % parcel.Pieces[piece].Count]).Length).Sum() * scale;
                rows.Add((name, meters, metersPerPieceUnit));
            }
        // Modify is registered before the layer and app data change.
        tr.Modify(source);
        // The original layer name is saved so that RestorePlain can return the source to it.
        var matrixLayer = source.Layer.Name;
        source.Layer = PointSurvey.EnsureLayer(d, tr, Localization.StringTable.GetMatrixLayerName(), 8);
        ShowMatrix(tr, d, false);
        // The perimeter key holds the boundary area, computed the same way as the piece areas and
        // rounded to 6 decimals. The parts key lists the piece handles as hex strings.
        var json = new JsonObject
        {
            ["success"] = 1, ["uuid"] = uuid, ["name"] = setup.Matrix.Name,
            ["matrixLayer"] = matrixLayer,
            ["perimeter"] = Math.Round(metric is null
                ? Math.Abs(CutAdjuster.SignedArea(setup.Request.Boundary)) * scale * scale
                : metric(setup.Request.Boundary), 6),
            ["useSkippedPieces"] = metric is not null,
            ["params"] = (JsonObject)setup.Params.DeepClone(),
            ["parts"] = new JsonArray([.. created.Select(p => (JsonNode)p.Handle.ToString("X", CultureInfo.InvariantCulture))]),
            ["applied"] = DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss", formatCulture)
        };
        // The summary label is drawn only when the FINAL parameter is true. Its handle is stored
        // as bin so that restoring erases it too.
        if ((bool?)setup.Params["FINAL"] == true)
            json["bin"] = AddSummaryLabel(d, tr, source, rows, uuid).Handle.ToString("X", formatCulture);
        source.SetAppData("uc-assistant.division.v1", json.ToJsonString(AssistantJson.Options));
        return new PlainApplied(new PlainDivision(source, json), created, rows);
    }

    /// <summary>
    /// Text height is the larger side of the source's extent divided by 120, floored at 1e-6. For a
    /// 600-unit-wide source that is 5 units. The label's top-left corner sits 5% of the extent to
    /// the right of the source's maximum X, level with its top.
    /// </summary>
    private static MText AddSummaryLabel(Document d, Transaction tr, Polyline source, List<(string Name, double Meters, double Ha)> rows, string uuid)
    {
        var xs = source.Vertices.Select(v => v.Location.X).ToList();
        var ys = source.Vertices.Select(v => v.Location.Y).ToList();
        var extent = Math.Max(xs.Max() - xs.Min(), ys.Max() - ys.Min());
        var height = Math.Max(extent / 120d, 1e-6);
        var total = rows.Sum(r => r.Meters);
        var lines = new List<string> { "LEGENDA DAS ÁREAS", "PARCELA ÁREA" };
        lines.AddRange(rows.Select(r => r.Name + " = " + r.Meters.ToString("F2", numericCulture) + " m² (" + FormatHaNumber(r.Meters) + " ha)"));
        lines.Add("TOTAL CORTADO = " + total.ToString("F2", numericCulture) + " m² (" + FormatHaNumber(total) + ")");
        var layer = PointSurvey.EnsureLayer(d, tr, AreaLayerService.Name, 7);
        var label = new MText(layer, string.Join("\n", lines),
            new Vector3d(xs.Max() + extent * 0.05, ys.Max(), 0), height) { Attachment = MTextAttachment.TopLeft };
        label.SetAppData("uc-assistant.mtext.v1", new JsonObject
        {
            ["uuid"] = uuid,
            ["area-legend"] = true
        }.ToJsonString());
        tr.Add(label, d.ModelSpace);
        return label;
    }

    public static Polyline? RestorePlain(Transaction tr, Document d, PlainDivision r)
    {
        // Handles are compared case-insensitively, so hex written in either case matches.
        var handles = r.Parts.ToHashSet(StringComparer.OrdinalIgnoreCase);
        if ((string?)r.Json["bin"] is { } bin) handles.Add(bin);
        tr.Erase(new System.Collections.ObjectModel.ReadOnlyCollection<Entity>([.. d.ModelSpace.Entities.Where(e =>
            handles.Contains(e.Handle.ToString("X", formatCulture)))]));
        tr.Modify(r.Source);
        r.Source.SetAppData("uc-assistant.division.v1", null);
        // Falls back to the standard layer when no layer name was stored or when the stored layer
        // no longer exists.
        r.Source.Layer = d.Layers[(string?)r.Json["matrixLayer"] ?? Layer.StandardLayerName] ?? d.Layers[Layer.StandardLayerName];
        return r.Source;
    }
}
