/*
 * Edits existing grid divisions in place, plus lock, rename and tree helpers over the same
 * records. Edit captures the nested tree of absorbed parcels first, then restores the parent
 * outline and re-solves it with commit forced off. It applies the first solution and walks that
 * tree, re-dividing each absorbed parcel under its new parent. Each parcel's previous pieces are
 * reused when they still fit, otherwise it is solved afresh. Failures on absorbed parcels become
 * (code, reason) pairs stored under "pending" in the owning record's JSON instead of aborting the
 * edit.
 */
using System.Text.Json.Nodes;
using AreaTracing;
using Localization;
using NetTopologySuite.Operation.Overlay;
using JalteTia.Assistant.Mcp;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Editor;
using Geometry = NetTopologySuite.Geometries.Geometry;
using GeometryCollection = NetTopologySuite.Geometries.GeometryCollection;
using MultiPolygon = NetTopologySuite.Geometries.MultiPolygon;
using Polygon = NetTopologySuite.Geometries.Polygon;
using Coordinate = NetTopologySuite.Geometries.Coordinate;

namespace JalteTia.Assistant.Engineering.Division;

public static partial class GeoDivision
{
    /// <summary>方案 A——<b>就地编辑</b>既有分割：还原父记录后整体重算一遍，
    /// 再对吸收宗地逐一重算。</summary>
    public static DivisionEdited Edit(EditorSession s, Transaction tr, DivisionRecord record,
                                      JsonObject parameters,
                                      IReadOnlyDictionary<string, Vector3d>? known = null)
    {
        Document doc = s.Document;
        // When the caller passes no map, a Snapshot of the document is taken once, and that same
        // map feeds every Setup and Apply down the tree.
        known ??= Snapshot(doc);
        List<ParcelNode> candidates = CollectParcelNodes(doc, record);   // 重切前：旧"谁在网格里"
        // Parent id and lock flag are read before Restore so Apply can reattach the rebuilt record
        // under the same parent with the same lock state.
        string parentId = record.Parent;
        bool parentLocked = record.Locked;

        Polyline parent = Restore(s, tr, record);

        // The parameters are deep-cloned so forcing commit to false never mutates the caller's
        // JsonObject.
        JsonObject p = (JsonObject)parameters.DeepClone();
        p["commit"] = false;
        DivisionSetup setup = Setup(doc, p, parent, known);
        DivisionPlan plan = Plan(setup);
        // At the top level any plan error or invalid first solution throws and the whole edit
        // fails, unlike absorbed parcels, whose failures only go to pending.
        if (plan.Error.Length > 0) throw new InvalidOperationException(plan.Error);
        DivisionSolution solution = plan.Solutions.FirstOrDefault()
            ?? throw new InvalidOperationException("网格切分无候选方案");
        if (!solution.Valid)
            throw new InvalidOperationException(string.Join("；",
                solution.Issues.Where(i => i.Level == DivisionIssueLevel.Error).Select(i => i.Text)));

        DivisionApplied applied = Apply(s, tr, setup, solution, parentId, known, parentLocked);

        // 重算吸收宗地（候选在重切之前捕获）；失败 → pending、不致命。
        var pending = new List<(string, string)>();
        int divided = 0;
        // divided is shared by reference through every recursion level and counts parcels whose
        // old pieces were reused directly.
        ApplyChildNodes(s, tr, applied, candidates, known, pending, ref divided);
        if (pending.Count > 0)
            WritePendingErrors(tr, applied.Record, pending);
        return new DivisionEdited(applied, pending, divided);
    }

    /// <summary>
    /// Only codes that name another division record become nodes; plain parcel codes are skipped.
    /// Each node stores a deep copy of the params, the lock flag, and each child parcel's vertex
    /// positions (an empty list if that parcel is gone). It also stores the nodes of the nested
    /// records.
    /// </summary>
    internal static List<ParcelNode> CollectParcelNodes(Document doc, DivisionRecord record)
    {
        List<DivisionRecord> all = All(doc);
        var plots = GeoGlebas.All(doc);
        var result = new List<ParcelNode>();
        foreach (string code in record.Parcels)
        {
            DivisionRecord? rec = all.FirstOrDefault(r => r.MatrixName == code);
            if (rec == null) continue;
            result.Add(new ParcelNode(rec.MatrixName,
                       (JsonObject)rec.Params.DeepClone(), rec.Locked, [.. rec.Parcels.Select(
                       pc => (pc, plots.FirstOrDefault(g => g.Name == pc)?.State.Vertices
                                      .Select(v => v.Position).ToList() ?? new List<Vector3d>()))],
                       CollectParcelNodes(doc, rec)));
        }
        return result;
    }

    /// <summary>
    /// Each candidate is rebuilt on the parcel of the same name as it now exists after the parent's
    /// Apply. The grandchild is applied under applied.Record.Id, then its own children recurse with
    /// a separate pending list. That list is written onto the grandchild record and also copied
    /// upward.
    /// </summary>
    static void ApplyChildNodes(EditorSession s, Transaction tr, DivisionApplied applied,
                                IReadOnlyList<ParcelNode> candidates,
                                IReadOnlyDictionary<string, Vector3d> known,
                                List<(string, string)> pending, ref int divided)
    {
        Document doc = s.Document;
        foreach (ParcelNode c in candidates)
        {
            // The parcel list is re-queried for every candidate, so it reflects records applied
            // earlier in this loop.
            GeoGleba? gleba = GeoGlebas.All(doc).FirstOrDefault(g => g.Name == c.Parcel);   // 直读在库态
            if (gleba == null) { pending.Add((c.Parcel, "吸收宗地不再是网格生成的宗地")); continue; }

            DivisionSetup setup;
            try                          // 内部记录损坏只隔离到本宗地
            {
                JsonObject cj = (JsonObject)c.Params.DeepClone();
                cj["commit"] = false;
                // A corrupt stored record only throws InvalidOperationException here, which is
                // caught and confines the failure to this parcel.
                setup = Setup(doc, cj, gleba.Polyline, known);
            }
            catch (InvalidOperationException ex) { pending.Add((c.Parcel, ex.Message)); continue; }

            // A null result means the old pieces could not be mapped one-to-one onto the current
            // boundary.
            List<IReadOnlyList<Vector3d>>? kept = CutParcelPieces(gleba, c.Pieces);
            DivisionSolution? solution = null;
            if (kept != null)
            {
                DivisionSolution? direct = AreaDivider.FromPieces(setup.Request, kept,
                                                                  StringTable.GetCachedString12505());
                if (direct != null && direct.Valid) { solution = direct; divided++; }
            }
            if (solution == null)
            {
                DivisionPlan plan = Plan(setup);
                // Unlike Edit, which takes only the first solution, this takes the first one that
                // is Valid.
                solution = plan.Solutions.FirstOrDefault(so => so.Valid);
                if (solution == null)
                {
                    // The reason recorded is the plan error if present, otherwise the Error-level
                    // issue texts of the first solution, otherwise a fixed fallback text.
                    pending.Add((c.Parcel, plan.Error.Length > 0 ? plan.Error
                        : string.Join("；", plan.Solutions.FirstOrDefault()?.Issues
                            .Where(i => i.Level == DivisionIssueLevel.Error).Select(i => i.Text) ?? ["无有效切分"])));
                    continue;
                }
            }

            DivisionApplied grand = Apply(s, tr, setup, solution, applied.Record.Id, known, c.Locked);
            var childPending = new List<(string, string)>();
            ApplyChildNodes(s, tr, grand, c.Children, known, childPending, ref divided);
            if (childPending.Count > 0)
            {
                WritePendingErrors(tr, grand.Record, childPending);
                pending.AddRange(childPending);
            }
        }
    }

    /// <summary>吸收宗地上一方案的有效分割识别；任一碎片异常均走完整切分求解。</summary>
    static List<IReadOnlyList<Vector3d>>? CutParcelPieces(GeoGleba gleba,
        IReadOnlyList<(string Code, List<Vector3d> Points)> pieces)
    {
        // Fewer than two pieces, or any piece with under three points, cannot be reused.
        if (pieces.Count < 2 || pieces.Any(p => p.Points.Count < 3)) return null;
        var boundary = new List<Vector3d>();
        boundary.AddRange(gleba.State.Vertices.Select(v => v.Position));
        var source = GeometryOps.Valid(GeometryOps.Polygon(boundary, null));
        // The tolerance is one millimetre in drawing units: with MetersPerUnit 1 it is 0.001, with
        // 0.001 it is 1.
        double tolerance = 0.001 / gleba.State.MetersPerUnit;
        Geometry cover = source.Buffer(tolerance);
        var kept = pieces.Select(p => GeometryOps.Polygon(p.Points)).ToList<Geometry>();
        var rings = new List<Geometry>();
        for (int i = 0; i < kept.Count; i++)
            rings.Add(cover.Covers(kept[i]) ? kept[i] :
                      ToPolygonal(GeometryOps.Cut(kept[i], source, SpatialFunction.Intersection)));
        // joined is the part of the current boundary not covered by any old piece, such as area
        // gained when the boundary grew.
        var joined = ToPolygonal(GeometryOps.Cut(source, ToPolygonal(GeometryOps.Union(kept)), SpatialFunction.Difference));
        for (int j = 0; j < joined.NumGeometries; j++)
        {
            // Gaps no larger than 100·tolerance² are ignored; for tolerance 0.001 that is 0.0001
            // square units.
            if (joined.GetGeometryN(j) is not Polygon k || k.Area <= tolerance * tolerance * 100) continue;
            Geometry overshoot = k.Buffer(tolerance * 10);
            // Each gap goes to the piece overlapping most with the gap buffered by ten tolerances,
            // i.e. its neighbour, and is unioned into it.
            int owner = Enumerable.Range(0, rings.Count).MaxBy(i => rings[i].Intersection(overshoot).Area);
            rings[owner] = ToPolygonal(GeometryOps.Cut(rings[owner], k, SpatialFunction.Union));
        }
        var result = new List<IReadOnlyList<Vector3d>>();
        foreach (Geometry ring in rings)
        {
            List<Polygon> arealRings = Enumerable.Range(0, ring.NumGeometries)
                .Select(ring.GetGeometryN).OfType<Polygon>()
                .Where(k => k.Area >= 1e-9).ToList();
            // Every piece must end as exactly one hole-free polygon of area at least 1e-9, or the
            // whole reuse is abandoned for a full solve.
            if (arealRings.Count != 1 || arealRings[0].NumInteriorRings > 0) return null;
            Coordinate[] coords = arealRings[0].ExteriorRing.Coordinates;
            // The closing coordinate is dropped and only X and Y are carried over.
            result.Add([.. coords.Take(coords.Length - 1).Select(c => new Vector3d(c.X, c.Y))]);
        }
        return result;
    }

    /// <summary>
    /// Polygonal input is returned unchanged. Other input is flattened one level into its parts,
    /// keeping polygons of area at least 1e-9. One survivor is returned alone; zero or several
    /// become a MultiPolygon.
    /// </summary>
    static Geometry ToPolygonal(Geometry g)
    {
        if (g is Polygon or MultiPolygon) return g;
        Polygon[] kept = Enumerable.Range(0, g.NumGeometries).Select(g.GetGeometryN)
            .SelectMany(p => p switch
            {
                GeometryCollection c => Enumerable.Range(0, c.NumGeometries).Select(c.GetGeometryN),
                _ => new[] { p }
            })
            .OfType<Polygon>().Where(p => p.Area >= 1e-9).ToArray();
        return kept.Length == 1 ? kept[0] : GeometryOps.Factory.CreateMultiPolygon(kept);
    }

    static void WritePendingErrors(Transaction tr, DivisionRecord record, IReadOnlyList<(string, string)> pending)
    {
        // The matrix is registered with the transaction before its app data changes. The new
        // pending array replaces any earlier one.
        tr.Modify(record.Matrix, null);
        record.Json["pending"] = new JsonArray([.. pending.Select(p =>
            (JsonNode)new JsonObject { ["code"] = p.Item1, ["why"] = p.Item2 })]);
        record.Matrix.SetAppData("assistant", record.Json.ToJsonString(AssistantJson.Options));
    }

    /// <summary>锁定状态的事务写入口：父矩阵 + json 同事务。</summary>
    public static void SetLocked(Transaction tr, DivisionRecord record, bool locked)
    {
        tr.Modify(record.Matrix, null);
        // The lock value is written into the record JSON, which is then serialized back onto the
        // matrix in the same transaction.
        record.Json[StringTable.GetCachedString12581()] = locked;
        record.Matrix.SetAppData("assistant", record.Json.ToJsonString(AssistantJson.Options));
    }

    /// <summary>原名 → 新名（重名拒绝）。相邻宗地的边、网格文字块与分割网格 json 跟改。</summary>
    public static void Rename(EditorSession s, Transaction tr, GeoGleba gleba, string name)
    {
        Document doc = s.Document;
        string old = gleba.Name;
        name = name.Trim();
        // A blank or ordinally identical name is a no-op.
        if (name.Length == 0 || string.Equals(old, name, StringComparison.Ordinal)) return;
        // The duplicate check compares against every parcel name in the document, including the
        // renamed parcel itself.
        if (GeoGlebas.All(doc).Any(g => g.Name == name))
            throw new InvalidOperationException("名称已被使用：" + name + "（权属唯一名会在导出时追加编号后缀）");

        GeoPerimeter.SetProperty(tr, gleba.State,
                                 (gleba.State.Settings.Property ?? SigefProperty.Empty) with { Gleba = name });

        // 其他宗地上以旧名登记的边改为新名。
        foreach (GeoGleba plot in GeoGlebas.All(doc).Where(g => !ReferenceEquals(g, gleba)))
        {
            // Sides are indexed by vertex index; only sides naming the old parcel exactly are
            // rewritten.
            List<(int, GeoSide)> sides = Enumerable.Range(0, plot.State.Vertices.Count)
                .Where(i => string.Equals(plot.State.Sides[i].Name, old, StringComparison.Ordinal))
                .Select(i => (i, plot.State.Sides[i] with { Name = name }))
                .ToList();
            if (sides.Count > 0)
                GeoPerimeter.Assign(s, tr, plot.State, sides);
        }

        // 网格生成的文字块内嵌了名称——字符串替换跟改。
        foreach (MText t in doc.ModelSpace.Entities.OfType<MText>()
                              .Where(t => t.GetAppData(DivisionJson.KindKey) is "table" or "label"
                                          && t.Value.Contains(old.ToUpper(System.Globalization.CultureInfo.GetCultureInfo("pt-BR")), StringComparison.Ordinal)).ToList())
        {
            tr.Modify(t, null);
            t.Value = t.Value.Replace(old.ToUpper(System.Globalization.CultureInfo.GetCultureInfo("pt-BR")),
                                      name.ToUpper(System.Globalization.CultureInfo.GetCultureInfo("pt-BR")),
                                      StringComparison.Ordinal);
        }

        // The owner is the first record listing the old code ordinally, but its parameter array is
        // rewritten case-insensitively. After the rewrite the owner's JSON is saved and the table
        // is redrawn from its root.
        DivisionRecord? owner = All(doc).FirstOrDefault(r => r.Parcels.Contains(old, StringComparer.Ordinal));
        if (owner != null && owner.Params[StringTable.GetString275()] is JsonArray codes)
        {
            tr.Modify(owner.Matrix, null);
            for (int i = 0; i < codes.Count; i++)
                if (string.Equals((string?)codes[i], old, StringComparison.OrdinalIgnoreCase))
                    codes[i] = name;
            owner.Matrix.SetAppData("assistant", owner.Json.ToJsonString(AssistantJson.Options));
            DrawTable(s, tr, Root(doc, owner));
        }
    }

    /// <summary>当前文档的完整<b>分割网格树</b>。</summary>
    public static List<DivisionNode> Tree(Document d)
    {
        var all  = All(d);
        var glebas = GeoGlebas.All(d);
        var roots = new List<DivisionNode>();
        // The result is a flat list built depth-first. Each node carries its depth and its record,
        // and roots are the records whose parent is Host.RootId.
        foreach (var r in all.Where(r => r.Parent == Host.RootId))
            Add(r, 0);

        void Add(DivisionRecord r, int depth)
        {
            // The display name prefers a parcel matching the matrix name, then Label, then the
            // method.
            var name = glebas.FirstOrDefault(g => g.Name == r.MatrixName)?.Name ?? Label(r) ?? r.Method;
            roots.Add(new DivisionNode(name, r.MatrixAreaM2, depth, r,
                glebas.FirstOrDefault(g => g.Name == r.MatrixName)));
            // Children are visited in the order All returns them, directly after their parent.
            foreach (var child in all.Where(x => x.Parent == r.Id))
                Add(child, depth + 1);
        }
        return roots;
    }
}
