/*
 * Applies a valid division solution to a perimeter polyline inside the caller's transaction. It
 * first creates virtual survey points at new positions that are not original perimeter vertices.
 * It then clears the perimeter's drawn state and builds one new perimeter per parcel piece,
 * assigning each edge either an original side or the neighbouring piece. It also splits the other
 * non-internal glebas, labels each piece, moves points that are no longer vertices to a layer, and
 * stores a JSON record in the polyline's app data. Finally it draws a table and makes the first
 * piece active.
 */
using System.Text.Json.Nodes;
using Localization;
using JalteTia.Assistant.Mcp;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Editor;
using JalteTia.Geo.Points;
using NtsPolygon = NetTopologySuite.Geometries.Polygon;

namespace JalteTia.Assistant.Engineering.Division;

public static partial class GeoDivision
{
    /// <summary>
    /// Throws when the perimeter cannot be read or the solution is invalid. `reuse` maps existing
    /// names to positions, so a point name can be kept when its position matches a new one within
    /// tolerance.
    /// </summary>
    public static DivisionApplied Apply(
        EditorSession s, Transaction tr, DivisionSetup setup, DivisionSolution solution,
        string? parent = null, IReadOnlyDictionary<string, Vector3d>? reuse = null, bool locked = true)
    {
        Document doc = s.Document;
        GeoState perimeter = GeoPerimeter.Read(doc, setup.Matrix.Polyline)
                             ?? throw new InvalidOperationException(StringTable.GetCachedString12567());
        // The exception message joins only the texts of error-level issues; warnings in
        // `solution.Issues` are left out.
        if (!solution.Valid)
            throw new InvalidOperationException(StringTable.GetCachedString12568()
                                                + string.Join(StringTable.GetString170(),
                                                    solution.Issues.Where(i => i.Level == DivisionIssueLevel.Error).Select(i => i.Text)));

        List<string> warnings = [];
        double mpu = perimeter.MetersPerUnit;
        // The merge tolerance is 0.001 metres in drawing units. With mpu = 1 it is 0.001 units;
        // with mpu = 0.001 it is 1 unit.
        double merge = 0.001 / mpu;
        string matricula = perimeter.Polyline.GetAppData(StringTable.GetCachedString6538());
        string livro = perimeter.Polyline.Layer.Name;

        // These positions are copied before the polyline is altered, so later shared-edge and
        // point matching still sees the original outline.
        List<Vector3d> verticesOriginais = [.. perimeter.Vertices.Select(v => v.Position)];
        double area = setup.Matrix.Area;

        // The other glebas are gathered before the new perimeters exist, so the pieces created
        // below are not split against themselves.
        List<GeoGleba> outras = [.. GeoGlebas.All(doc).Where(g => g.State.Polyline != perimeter.Polyline)];
        // The parent falls back to the first division record whose Parcels contains this
        // perimeter's id, and stays null if there is none.
        parent ??= All(doc).FirstOrDefault(r => r.Parcels.Contains(perimeter.Settings.Id))?.Id;

        VertexRenumberOptions numeracao = VertexRenumber.For(doc, perimeter, null, null, null);
        string credencial = numeracao.Credential.Trim().ToUpperInvariant();
        // When the credential is rejected, a warning is recorded and new names are composed with
        // an empty credential.
        if (!SigefCatalog.IsCredential(credencial))
        {
            warnings.Add(StringTable.GetCachedString12569());
            credencial = "";
        }

        HashSet<string> usados = PointSurvey.Names(doc);
        // These are the sequence numbers of existing virtual points that carry the same
        // credential, and they are used to continue numbering.
        List<int> existentes = [.. PointSurvey.Points(doc)
            .Select(p => SigefCatalog.ParseId(p.Item2.Name))
            .Where(id => id is { } v && v.Item1 == credencial && v.Item2 == SigefVertexType.Virtual)
            .Select(id => id!.Value.Item3)];
        // With existing numbers 3 and 7 the next is 8. With none, the preset start from the
        // numbering options is used, then the catalog preset.
        int proximoSequencial = existentes.Count > 0
            ? existentes.Max() + 1
            : numeracao.Start.TryGetValue(SigefVertexType.Virtual, out int inicioPresetV) ? inicioPresetV
            : SigefCatalog.PresetStarts[SigefVertexType.Virtual];

        // The worst (largest) precision among the perimeter vertices is used, or 0 if no vertex
        // has a value.
        double precisaoHorizontal = perimeter.Vertices.Select(v => v.Point?.HorizontalPrecision).OfType<double>().DefaultIfEmpty(0).Max();
        double precisaoVertical = perimeter.Vertices.Select(v => v.Point?.SigmaZ).OfType<double>().DefaultIfEmpty(0).Max();
        HeightInterpolator alturas = new(perimeter);
        GeoToLatLong? paraGeo = perimeter.ToGeo;
        List<string> vertices = [];
        List<Vector3d> limites = CollectCutVertices(solution, setup.Request, verticesOriginais, merge);

        // Only cut and piece points farther than `merge` from every original vertex get new survey
        // points. Distinct drops exact duplicates only.
        List<Vector3d> positions = [.. solution.Cuts.SelectMany(c => c.Points)
                                        .Concat(solution.Parcels.SelectMany(p => p.Pieces.SelectMany(x => x)))
                                        .Where(p => !verticesOriginais.Exists(v => v.DistanceTo(p) <= merge))
                                        .Distinct()];

        foreach (Vector3d posicao in positions)
        {
            // This takes the first reusable name that is not yet used and lies within `merge` of
            // the position; otherwise it is empty and a new name is composed.
            string nome = reuse?.Where(kv => !usados.Contains(kv.Key) && kv.Value.DistanceTo(posicao) <= merge)
                              .Select(kv => kv.Key).FirstOrDefault() ?? "";
            if (nome.Length == 0)
            {
                // The counter advances on every attempt. If 8 is taken, 9 is used and the next
                // position starts at 10; names reserved in `reuse` are skipped too.
                do
                {
                    nome = SigefCatalog.ComposeId(credencial, SigefVertexType.Virtual, proximoSequencial++, numeracao.Digits, numeracao.Separator);
                } while (usados.Contains(nome) || reuse is not null && reuse.ContainsKey(nome));
            }
            usados.Add(nome);

            double? latitude = null;
            double? longitude = null;
            // Latitude and longitude stay null when the perimeter has no geographic transform.
            if (paraGeo is not null) (latitude, longitude) = paraGeo(posicao);

            ManualVertexInfo info = BuildManualVertex(doc, posicao, verticesOriginais, limites, merge, alturas, precisaoHorizontal, precisaoVertical);
            // East and North are converted from drawing units to metres via mpu. Elevation and
            // EllipsoidalHeight both receive the same interpolated height.
            SurveyPoint ponto = new()
            {
                Name = nome,
                VertexType = SigefVertexType.Virtual,
                Method = info.Method,
                East = posicao.X * mpu,
                North = posicao.Y * mpu,
                Latitude = latitude,
                Longitude = longitude,
                Elevation = info.Height,
                EllipsoidalHeight = info.Height,
                SigmaX = info.SigmaE,
                SigmaY = info.SigmaN,
                SigmaZ = info.SigmaH,
                Description = StringTable.GetCachedString12570(),
                Equipment = StringTable.GetCachedString12571(),
                ImportedAt = DateTimeOffset.UtcNow,
                Metadata = info.Metadata
            };
            PointSurvey.AddPoint(s, tr, ponto, posicao);
            vertices.Add(nome);
        }

        List<Entity> entidades = [];
        entidades.AddRange(CollectStateEntities(doc, perimeter));
        // The state entities are erased, and the polyline is opened for modify before its app data
        // and layer are changed.
        tr.Erase(new System.Collections.ObjectModel.ReadOnlyCollection<Entity>(entidades), null);
        tr.Modify(perimeter.Polyline, null);
        perimeter.Polyline.SetAppData(StringTable.GetCachedString6538(), null);
        perimeter.Polyline.Layer = PointSurvey.EnsureLayer(doc, tr, StringTable.GetString1554(), 8);
        ShowMatrix(tr, doc, false);

        // Each piece of a parcel becomes its own entry. A parcel with several pieces gets its
        // 1-based piece index wrapped between two strings after its name.
        List<(DivisionParcel Parcela, IReadOnlyList<Vector3d> Pontos, string Nome)> pecas = [];
        foreach (DivisionParcel parcela in solution.Parcels)
            for (int n = 0; n < parcela.Pieces.Count; n++)
                pecas.Add((parcela, parcela.Pieces[n],
                    parcela.Pieces.Count <= 1
                        ? parcela.Name
                        : $"{parcela.Name}{StringTable.GetCachedString12572()}{n + 1}{StringTable.GetString922()}"));

        List<GeoState> glebas = [];
        SigefProperty propriedade = perimeter.Settings.Property ?? SigefProperty.Empty;
        foreach ((DivisionParcel _, IReadOnlyList<Vector3d> pontos, string nome, int indice) in pecas.Select((p, i) => (p.Parcela, p.Pontos, p.Nome, i)))
        {
            // The first piece keeps the property's parcel code; every later piece draws a fresh
            // one from NextParcela.
            string codigo = indice == 0 ? propriedade.Parcela : GeoGlebas.NextParcela(doc);
            // The settings are copied with Renumber off, an empty Id, Excluded cleared and no
            // Property. The property is set afterwards with the piece's name and code.
            GeoMakeResult resultado = GeoPerimeter.Make(s, tr, pontos, perimeter.Settings with
            {
                Renumber = false, Id = "", Excluded = false, Property = null
            });
            GeoPerimeter.SetProperty(tr, resultado.State, propriedade with { Gleba = nome, Parcela = codigo });
            // The piece is re-read so the stored state includes the property just set.
            glebas.Add(GeoPerimeter.Read(doc, resultado.State.Polyline)!);
        }

        // Each edge k→k+1 (wrapping to 0) takes the original perimeter side if it lies on an
        // original edge. Otherwise it names the first other piece with a matching edge, or gets an
        // empty side.
        for (int i = 0; i < glebas.Count; i++)
        {
            GeoState gleba = glebas[i];
            int quantidade = gleba.Vertices.Count;
            List<(int Indice, GeoSide Limite)> limitesPecas = [];
            for (int k = 0; k < quantidade; k++)
            {
                Vector3d a = gleba.Vertices[k].Position;
                Vector3d b = gleba.Vertices[(k + 1) % quantidade].Position;
                int indice = FindSharedEdgeIndex(verticesOriginais, a, b, merge);
                if (indice >= 0) limitesPecas.Add((k, perimeter.Sides[indice]));
                else
                {
                    int vizinha = Enumerable.Range(0, glebas.Count).Where(x => x != i)
                        .FirstOrDefault(x => HasMatchingEdge(glebas[x], a, b, merge), -1);
                    limitesPecas.Add((k, vizinha < 0
                        ? new GeoSide()
                        : new GeoSide { Name = pecas[vizinha].Nome, Kind = StringTable.GetString38(), Limit = StringTable.GetCachedString6539() }));
                }
            }
            GeoPerimeter.Assign(s, tr, gleba, limitesPecas);
            // The piece is re-read after Assign, so the labels and record ids below use the
            // updated state.
            glebas[i] = GeoPerimeter.Read(doc, gleba.Polyline)!;
        }

        JsonArray pontosGleba = [];
        foreach (GeoGleba geoGleba in outras.Where(g => !g.Internal))
        {
            // Each outside gleba is split against the new pieces; a null result means nothing was
            // recorded for it.
            JsonObject? sequencia = ApplySplitToPolyline(s, tr, geoGleba.State, setup.Matrix.Name,
                glebas, [.. pecas.Select(p => p.Nome)], solution.NewVertices, merge);
            if (sequencia is not null) pontosGleba.Add(sequencia);
        }

        string title = GeoGlebas.NewId();
        // The label height is the text size in millimetres scaled by the default insert scale and
        // the drawing units per millimetre.
        double altura = TextMm * Subdivision2.BlockTools.GetDefaultInsertScale(doc) * PaperUnits.UnitsPerMm(doc);
        Layer texto = PointSurvey.EnsureLayer(doc, tr, StringTable.GetCachedString12573(), 4);
        foreach ((GeoState gleba, int indice) in glebas.Select((g, i) => (g, i)))
        {
            List<Vector3d> poligono = [];
            poligono.AddRange(gleba.Vertices.Select(i => i.Position));
            NtsPolygon geometria = GeometryOps.Polygon(new System.Collections.ObjectModel.ReadOnlyCollection<Vector3d>(poligono), null);
            // The pole tolerance is max(height/10, √area/100). For an area of 10000 units²,
            // √area/100 = 1, which is then compared with height/10.
            Vector3d posicao = GeometryOps.Pole(geometria, System.Math.Max(altura / 10, System.Math.Sqrt(geometria.Area) / 100)).Item1;
            MText mText = new(texto, pecas[indice].Nome.ToUpper(numericCulture) + StringTable.GetString1471() + FormatHa(gleba.Area), posicao, altura)
            {
                Attachment = MTextAttachment.MiddleCenter
            };
            // The app data ties each label to this division's title and to the piece's settings
            // id.
            mText.SetAppData(StringTable.GetCachedString12574(), new JsonObject { [StringTable.GetCachedString12575()] = title, [StringTable.GetString1031()] = gleba.Settings.Id }.ToJsonString());
            tr.Add(mText, doc.ModelSpace);
        }

        List<Vector3d> doCri = [.. glebas.SelectMany(g => g.Vertices).Select(v => v.Position)];

        JsonArray alienarPontos = [];
        // The query is materialised with ToList before inserts are modified. It selects points
        // whose insert point, with Z dropped, lies within `merge` of an original vertex.
        foreach ((Insert insert, SurveyPoint _) in PointSurvey.Points(doc)
                     .Where(p => verticesOriginais.Exists(v => v.DistanceTo(new Vector3d(p.Item1.InsertPoint.X, p.Item1.InsertPoint.Y, 0)) <= merge))
                     .ToList())
        {
            Vector3d plano = new(insert.InsertPoint.X, insert.InsertPoint.Y, 0);
            // Points still used as a vertex of some new piece, or already on that layer, are left
            // alone.
            if (doCri.Any(v => v.DistanceTo(plano) <= merge)
                || string.Equals(insert.Layer.Name, StringTable.GetString1554(), StringComparison.OrdinalIgnoreCase))
                continue;
            // The handle and previous layer are recorded before the insert moves, so the move is
            // stored in the record.
            alienarPontos.Add(new JsonObject
            {
                [StringTable.GetString1046()] = insert.Handle.ToString(StringTable.GetString923(), formatCulture),
                [StringTable.GetString405()] = insert.Layer.Name
            });
            tr.Modify(insert, null);
            insert.Layer = doc.Layers[StringTable.GetString1554()];
        }

        // The stored record leaves the moved-points entry null when nothing moved, rounds the area
        // to 6 decimals and keeps only whether an official matrix existed.
        JsonObject dados = new()
        {
            [StringTable.GetCachedString6316()] = 1,
            [StringTable.GetString1224()] = title,
            [StringTable.GetCachedString12576()] = alienarPontos.Count > 0 ? alienarPontos : null,
            [StringTable.GetCachedString12577()] = perimeter.Settings.Id,
            [StringTable.GetCachedString12578()] = setup.Matrix.Name,
            [StringTable.GetCachedString12518()] = matricula,
            [StringTable.GetCachedString12579()] = livro,
            [StringTable.GetCachedString12580()] = System.Math.Round(area, 6),
            [StringTable.GetCachedString12521()] = setup.Matrix.Official is not null,
            [StringTable.GetCachedString10541()] = parent,
            [StringTable.GetCachedString4093()] = BuildDivisionParams(setup, solution, verticesOriginais),
            [StringTable.GetCachedString12581()] = locked,
            [StringTable.GetCachedString3041()] = solution.Description,
            [StringTable.GetCachedString3575()] = new JsonArray(glebas.Select(c => (JsonNode)c.Settings.Id).ToArray()),
            [StringTable.GetCachedString12582()] = new JsonArray(vertices.Select(c => (JsonNode)c).ToArray()),
            [StringTable.GetCachedString12583()] = pontosGleba,
            [StringTable.GetString1843()] = System.DateTimeOffset.Now.ToString(StringTable.GetCachedString12584(), formatCulture)
        };
        perimeter.Polyline.SetAppData(StringTable.GetCachedString12517(), dados.ToJsonString(AssistantJson.Options));

        // The record wraps the same JSON object just stored on the polyline; the table is drawn
        // from the root record it resolves to.
        DivisionRecord record = new(perimeter.Polyline, dados);
        DrawTable(s, tr, Root(doc, record));
        GeoGlebas.SetActive(doc, glebas[0].Polyline);

        // A warning is added whenever any parcel was split into more than one piece.
        if (solution.Parcels.Any(p => p.Pieces.Count > 1)) warnings.Add(StringTable.GetCachedString12585());
        return new DivisionApplied(record, glebas, vertices, warnings);
    }
}
