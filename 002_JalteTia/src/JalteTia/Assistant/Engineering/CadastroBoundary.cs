using System.Globalization;
using JalteTia.Core.Colors;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Editor;
using JalteTia.Geo.Cadastro;

namespace JalteTia.Assistant.Engineering;

/// <summary>
/// Reconcilia a poligonal desenhada com os marcos do banco cadastral:
/// acha, em cada vertice, o marco do incra dentro de uma tolerancia e compara
/// os nomes e as posicoes.
/// </summary>
public sealed record BoundaryMatch(int Vertex, string Name, CadVertexHit Hit)
{
    /// <summary>Mesmo nome.</summary>
    public bool SameName => string.Equals(Name, Hit.Vertex.Code, StringComparison.OrdinalIgnoreCase);

    /// <summary>Mesma posicao, a menos de um milimetro.</summary>
    public bool SamePlace => Hit.DistanceM < 0.001;

    /// <summary>
    /// A vertex needs correcting when either the name or the position differs; the two are
    /// corrected separately in Apply.
    /// </summary>
    public bool Changes => !SameName || !SamePlace;

    /// <summary>Como esta no desenho: o nome, e onde ele aponta quando difere.</summary>
    public string Before => SamePlace ? Name : Name + " -> " + CadastroBoundary.Meters(Hit.DistanceM);

    /// <summary>Como o banco manda escrever: o numero, com a posicao quando muda a coordenada.</summary>
    public string After => Hit.Vertex.Code + (SamePlace ? string.Empty : "*");

    /// <summary>The only landmark found for its vertex; Find clears it when several compete.</summary>
    public bool Unambiguous { get; init; } = true;
}

public static class CadastroBoundary
{
    public const string UndoName = "VERTICESDIVISA";
    public const string ReferenceLayer = "UMB-REFERENCIA-BANCO";
    public const string ReferenceRecord = "UMB_REFERENCIA_BANCO";
    public const string LinkKey = "imovel_banco";

    /// <summary>
    /// Below one meter two decimals, above it one, with a decimal comma, e.g. 0.456 gives "0,46m"
    /// and 12.34 gives "12,3m".
    /// </summary>
    public static string Meters(double m) => m.ToString(m < 1 ? "0.00" : "0.0", CultureInfo.GetCultureInfo("pt-BR")) + "m";

    /// <summary>
    /// O imovel a que o proprio desenho pertence, casado pelo caminho do DWG.
    /// Marcos do vizinho tambem batem com a planta; sem isso cada um
    /// recebaria o nome do outro.
    /// </summary>
    /// <remarks>
    /// Sem caminho - desenho novo, ainda nao salvo - nao ha o que casar, e a
    /// reconciliacao fica como era: comparar o desenho contra todo o banco.
    /// </remarks>
    public static long? OwnProperty(Document d, CadastroDb db)
    {
        string? path = d.FilePath;
        // The match is by project path alone, with an empty name.
        return string.IsNullOrEmpty(path) ? null : db.FindPropertyMatch(new CadProperty { Project = path, Name = string.Empty });
    }

    /// <summary>
    /// Cada vertice do desenho com o marco do banco mais proximo dentro da
    /// tolerancia, com ou sem diferenca a apontar.
    /// </summary>
    /// <remarks>
    /// Nao filtra pelo que e diferente.
    /// </remarks>
    public static List<BoundaryMatch> Find(
        Document d, GeoState state, CadastroDb db, double tolerance, long? propertyId = null)
    {
        var matches = new List<BoundaryMatch>();
        // Without the database file there is nothing to compare, and the result is empty rather
        // than an error.
        if (!db.Exists) return matches;

        long? own = OwnProperty(d, db);

        // So os vertices ancorados na carta que ainda existem na planta.
        var anchored = new List<(int Order, double Lat, double Lon)>();
        for (int i = 0; i < state.Vertices.Count; i++)
        {
            GeoVertex v = state.Vertices[i];
            (double Lat, double Lon)? ll = state.LatLong(i);
            // A vertex the state cannot project still counts if its point carries stored latitude
            // and longitude.
            if (ll == null && v.Point?.Latitude is double lat && v.Point.Longitude is double lon) ll = (lat, lon);
            // Order keeps the index into state.Vertices, since unanchored vertices are skipped and
            // the list is shorter.
            if (ll is { } p) anchored.Add((i, p.Lat, p.Lon));
        }

        // NearVertices answers in the order of the list it gets, so near[k] belongs to
        // anchored[k].
        var near = db.NearVertices(anchored.Select(x => (x.Lat, x.Lon)).ToList(), tolerance, own);
        for (int k = 0; k < anchored.Count; k++)
        {
            // Reconcilia imovel a imovel. Sem isso, com dois imoveis na base o
            // trecho de cada desenho recebia o numero do imovel vizinho.
            CadVertexHit? hit = near[k].Where(h => propertyId == null || h.PropertyId == propertyId.Value)
                                       .MinBy(h => h.DistanceM);
            // Vertices with no marker within the tolerance, or none of the requested property,
            // give no entry at all.
            if (hit != null) matches.Add(new BoundaryMatch(anchored[k].Order, state.Vertices[anchored[k].Order].Name, hit));
        }
        return matches;
    }

    /// <summary>
    /// Renomeia e movimenta os vertices que divergem do banco.
    /// </summary>
    public static (int Moved, List<string> Failures) Apply(
        EditorSession s, Transaction tr, GeoState state, IReadOnlyList<BoundaryMatch> matches)
    {
        Document d = s.Document;
        var failures = new List<string>();
        var names = PointSurvey.Names(d);
        var rows = new List<PointEdit>();
        var touched = new HashSet<int>();

        // Renaming runs before moving, and both passes use the same vertex index from the match,
        // so a rename never changes which vertex gets relocated.
        foreach (BoundaryMatch m in matches.Where(x => !x.SameName))
        {
            Insert? ins = state.Vertices[m.Vertex].Insert;
            if (ins == null) { failures.Add(m.Name + ": sem o bloco de ponto para renomear."); continue; }
            // O arquivo nao aceita dois pontos com o mesmo nome.
            if (names.Contains(m.Hit.Vertex.Code)) { failures.Add(m.Name + $": o desenho ja tem um ponto {m.Hit.Vertex.Code}."); continue; }
            rows.Add(new PointEdit(ins, m.Hit.Vertex.Code));
            // Adding the new code at once makes a second match that wants the same code fail here
            // instead of producing two points with one name.
            names.Add(m.Hit.Vertex.Code);
            touched.Add(m.Vertex);
        }
        if (rows.Count > 0) PointSurvey.Update(s, tr, rows, false);

        // O banco e a verdade: a posicao do marco real prevalece.
        double mpu = PaperUnits.MetersPerUnit(d);
        // The drawing's own geo reference wins; the property settings are only a fallback, scaled
        // by the drawing's meters per unit.
        LatLongToGeo? inverse = GeoSgl.Inverse(d) ?? GeoSgl.InverseFromProperty(state.Settings.Property, mpu);

        foreach (BoundaryMatch m in matches.Where(x => !x.SamePlace))
        {
            // Without an inverse no vertex can be placed, so this stops after one message instead
            // of repeating it for every moved vertex.
            if (inverse == null) { failures.Add("Sem cartograma para posicionar os marcos corrigidos."); break; }
            Insert? ins = state.Vertices[m.Vertex].Insert;
            if (ins != null && PointSurvey.Relocate(
                    tr, ins, inverse(m.Hit.Vertex.Lat, m.Hit.Vertex.Lon),
                    m.Hit.Vertex.Lat, m.Hit.Vertex.Lon, mpu))
                touched.Add(m.Vertex);
        }
        // Counts distinct vertices, so one renamed and also moved still counts once; failures stay
        // out of the count.
        return (touched.Count, failures);
    }

    /// <summary>
    /// Liga o trecho ao imovel certo: grava o id do banco e preenche os campos
    /// com os dados do imovel.
    /// </summary>
    public static GeoSide Link(GeoSide side, CadProperty p, CadPerson? owner)
    {
        var values = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            [LinkKey] = p.Id.ToString(CultureInfo.InvariantCulture)
        };
        void Fill(string key, string value)
        {
            // Blank database fields leave any value the side already has untouched.
            if (value.Trim().Length > 0) values[key] = value.Trim();
        }

        Fill(ConfrontanteFields.Num, p.Number);
        Fill("cns", p.Cns);
        Fill("matricula", p.Registry);
        Fill("sncr", p.Sncr);
        Fill("cert_num", p.Certification);
        // Gives "Municipio/UF", or the municipality alone when the state is empty.
        Fill(ConfrontanteFields.Municipality, (p.Municipality + (p.Uf.Length > 0 ? "/" + p.Uf : string.Empty)).Trim());

        // A zero or negative area is treated as unknown and not written.
        if (p.AreaHa > 0) Fill(ConfrontanteFields.Area, p.AreaHa.ToString("F4", CultureInfo.GetCultureInfo("pt-BR")));

        // The owner's values come after the property fields and overwrite any key they share.
        if (owner != null)
            foreach ((string key, string value) in CadastroPeople.SideValues(owner)) values[key] = value;

        // All owners of the property, joined with "; ", go into the neighbour field.
        string others = string.Join("; ", p.People.Where(q => q.Role == CadPersonRole.Owner).Select(q => q.Name));
        if (others.Length > 0) values[ConfrontanteFields.Neighbour] = others;

        // A side with no kind yet is marked as an LBV boundary; an existing kind is kept.
        GeoSide withKind = side.Kind.Length > 0 ? side : side with { Kind = ConfrontanteFields.KindLbv };
        return ConfrontanteFields.With(withKind, values);
    }

    /// <summary>O id do imovel com que o trecho foi conferido, se ele estiver ligado.</summary>
    public static long? LinkedId(GeoSide side) =>
        long.TryParse(ConfrontanteFields.Get(side, LinkKey),
                      System.Globalization.NumberStyles.Integer,
                      CultureInfo.InvariantCulture, out long id)
            ? id
            : null;

    /// <summary>
    /// Desenha a poligonal do imovel do banco no desenho, como referencia.
    /// </summary>
    /// <remarks>
    /// Apaga a referencia anterior do mesmo imovel e a desenha de novo, para
    /// conferir de relance a poligonal, num layer que nao imprime.
    /// </remarks>
    public static int DrawReference(Document d, Transaction tr, CadProperty p)
    {
        LatLongToGeo? inverse = GeoSgl.Inverse(d)
            ?? GeoSgl.InverseFromProperty(GeoPerimeter.Read(d)?.Settings.Property, PaperUnits.MetersPerUnit(d));
        if (inverse == null) return 0;

        string marker = p.Id.ToString(CultureInfo.InvariantCulture);
        // ToList takes a copy first, so erasing does not change the collection being walked; only
        // lines marked with this property's id are removed.
        foreach (Entity e in d.ModelSpace.Entities.Where(x => x.GetAppData(ReferenceRecord) == marker).ToList())
            tr.Erase(e, d.ModelSpace);

        Layer layer = EnsureReferenceLayer(d, tr);
        int drawn = 0;
        foreach (IGrouping<int, CadVertex> tramo in p.Vertices.GroupBy(v => v.Gleba))
        {
            var ordered = tramo.OrderBy(v => v.Order).ToList();
            // A gleba with a single vertex cannot form a line and is skipped.
            if (ordered.Count < 2) continue;

            // Two vertices make an open segment; three or more close into a polygon.
            var line = new Polyline(layer, PolylineKind.Lightweight) { IsClosed = ordered.Count > 2 };
            foreach (CadVertex v in ordered)
            {
                Vector3d g = inverse(v.Lat, v.Lon);
                // Drawn flat at elevation zero, with no width or bulge.
                line.Vertices.Add(new PolylineVertex(new Vector3d(g.X, g.Y, 0), 0, 0, 0));
            }
            line.SetAppData(ReferenceRecord, marker);
            tr.Add(line, d.ModelSpace);
            drawn++;
        }
        return drawn;
    }

    private static Layer EnsureReferenceLayer(Document d, Transaction tr)
    {
        // Reused when present, so a colour or print setting changed by the user stays as it is.
        if (d.Layers[ReferenceLayer] is { } existing) return existing;
        var layer = new Layer(ReferenceLayer)
        {
            Color = CadColor.FromIndex(30),
            IsPlottable = false
        };
        Subdivision2.ToolCatalog3.AddNamedItem(tr, d.Layers, layer);
        return layer;
    }

    /// <summary>A conferencia entra na conferencia oficial do desenho, ancorada no mapa.</summary>
    /// <remarks>
    /// Aponta os vertices cujo nome ou posicao nao batem com o banco.
    /// </remarks>
    public static GeoCheckItem? CheckItem(Document d, GeoState state)
    {
        try
        {
            CadastroDb db = CadastroService.Db;
            if (!db.Exists) return null;

            // Compared against the whole database, with no property filter.
            var matches = Find(d, state, db, CadastroService.Tolerance)
                .Where(m => m.Changes)
                .ToList();

            // The message lists at most six examples and shows how many more there are, while the
            // vertex list keeps every mismatch for the map.
            return matches.Count == 0 ? null : new GeoCheckItem(
                "Nomes diferentes do banco do incra",
                GeoCheckStatus.Warning,
                "Vertice(s) - ex.: "
                + string.Join("; ", matches.Take(6).Select(m => $"{m.Name} deveria ser {m.Hit.Vertex.Code} (banco do incra: {m.Hit.PropertyName})"))
                + (matches.Count > 6 ? $" (+{matches.Count - 6})" : string.Empty)
                + " - corrigir no painel Excontro",
                matches.Select(m => m.Vertex).ToList());
        }
        catch (Exception ex) when (ex is CadastroException or IOException or UnauthorizedAccessException or Microsoft.Data.Sqlite.SqliteException)
        {
            return null; // O cadastro esta opcional: sem ele o desenho confere como antes.
        }
    }
}
