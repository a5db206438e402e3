using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Editor;
using JalteTia.Geo.Points;
using JalteTia.Geo.Sigef;

namespace JalteTia.Assistant.Engineering;

/// <summary>Entrada e saída da planilha modelo SIGEF (.ods).</summary>
public static class SigefOds
{
    /// <summary>Nome de arquivo para a planilha, derivado do denominação do imóvel.</summary>
    public static string FileName(SigefSnapshot s, bool draft) =>
        SigefFileName.Safe((s.Property.Denominacao.Trim() is { Length: > 0 } name ? name : "Imovel")
                           + " - SigefEditor" + (draft ? " (rascunho)" : ""));

    /// <summary>
    /// Gera o <c>.ods</c>. Por padrão, aplica o modelo fixo de cores (campos = azul,
    /// coordenadas = amarelo); com <paramref name="originalColors"/>, devolve o livro como está.
    /// </summary>
    public static byte[] Generate(SigefSnapshot s, bool originalColors = false) =>
        SigefOdsWriter.Write(s.Workbook, SigefModel.Default, !originalColors);

    /// <summary>
    /// Lê um <c>.ods</c> e preenche o que a planilha traz: campos do imóvel e das glebas e as
    /// células dos vértices. Sem perímetro no documento, as glebas são antes desenhadas a
    /// partir da planilha.
    /// </summary>
    /// <exception cref="FormatException">A planilha não segue o modelo.</exception>
    public static SigefImportResult Import(EditorSession session, Transaction tr, byte[] bytes)
    {
        SigefWorkbook book;
        try { book = SigefWorkbook.Read(OdsDocument.Load(bytes)); }
        catch (Exception ex) when (ex is InvalidDataException or System.Xml.XmlException)
        {
            throw new FormatException("Não foi possível ler o arquivo .ods.", ex);
        }

        var missing = book.MissingSheet;
        if (missing != null)
            throw new FormatException($"Planilha da fronteira do SIGEF sem a guia “{missing}”.");

        // Sem perímetro no documento, o que a planilha traz é desenhado a partir dela.
        SigefDrawn drawn = GeoPerimeter.Read(session.Document, null) == null ? Draw(session, tr, book) : null;
        if (drawn != null)
        {
            // The first sheet, in workbook order, that produced a gleba becomes the active one.
            // Sheets that only left notes are skipped.
            var selected = book.Perimeters.Select(p => drawn.Glebas.GetValueOrDefault(p))
                .FirstOrDefault(p => p != null);
            if (selected != null) GeoGlebas.SetActive(session.Document, selected);
        }

        // The identification fields are written to whichever gleba is active at this point, and
        // the notes from drawing are added to the message to explain why nothing matched.
        GeoState feature = GeoPerimeter.Read(session.Document, null) ?? throw new FormatException(
            "Nenhum perímetro da planilha corresponde ao desta fronteira." +
            (drawn is { Notes: { Count: > 0 } notes } ? " " + string.Join("; ", notes) : string.Empty));

        // Identificação e perímetro: o georreferenciamento da gleba ativa.
        var id = book.Identification;
        var fields = new List<(string Name, string Value)>
        {
            ("Natureza de serviço",  id.NaturezaServico),
            ("Denominação",          id.Denominacao),
            ("Situação do imóvel",   id.Situacao),
            ("Natureza do imóvel",   id.Natureza),
            ("Código do imóvel",     id.Sncr),
            ("CNS",                  id.Cns),
            ("Tipo de registro",     id.TipoRegistro),
            ("Matrícula",            id.Matricula),
            ("Municípios",           id.Municipios),
            ("CPF/CNPJ do detentor", id.CpfCnpj),
            ("Nome do detentor",     id.Nome),
        };
        var perimeter = book.Perimeters.FirstOrDefault();
        if (perimeter != null)
        {
            fields.Add(("Tipo de coordenada", perimeter.TipoCoordenada));
            fields.Add(("Meridiano central", perimeter.Meridiano.Trim()));
            fields.Add(("Hemisfério", perimeter.Hemisferio));
        }

        var doc = session.Document;
        var (fieldsSet, invalid) = SigefSheet.SetFields(
            session, tr,
            ForFacts(doc, feature, fields));

        // Cada guia vai para a gleba do desenho com mais vértices em comum (ou para a que foi
        // desenhada a partir dela).
        var orphans = new List<string>();
        var moved = new List<string>();
        var unmatched = new List<string>();
        int cellsSet = 0;
        var glebas = GeoGlebas.All(doc);
        var claimed = new HashSet<Polyline>();
        var extra = new List<string>();
        string cityModel = GeoRings.NewBatch();
        foreach (var perim in book.Perimeters)
        {
            var names = perim.Vertices.Where(v => !v.IsEmpty).Select(v => v.Name.Trim())
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Glebas already claimed by an earlier sheet are excluded, so two sheets never write
            // to the same gleba.
            var best = glebas.Where(g => !claimed.Contains(g.Polyline))
                .Select(g => (Gleba: g, Count: g.State.Vertices.Count(x => names.Contains(x.Name))))
                .OrderByDescending(x => x.Count)
                .FirstOrDefault();
            Polyline drawnLine = null;
            // When the sheets were just drawn, only the gleba drawn from this sheet counts, and a
            // sheet that left no gleba is reported as unmatched.
            GeoGleba gleba = drawn != null
                ? drawn.Glebas.TryGetValue(perim, out drawnLine)
                    ? glebas.FirstOrDefault(g => ReferenceEquals(g.Polyline, drawnLine))
                    : null
                : best.Gleba != null && (best.Count > 0 || book.Perimeters.Count == 1 && glebas.Count == 1)
                    ? best.Gleba
                    : null;
            if (gleba == null)
            {
                unmatched.Add(perim.SheetName);
                continue;
            }

            claimed.Add(gleba.Polyline);
            // Setting the gleba active before reading it makes the later reads and writes, which
            // pass null for the gleba, refer to this one.
            GeoGlebas.SetActive(doc, gleba.Polyline);
            GeoState state = GeoPerimeter.Read(doc, gleba.Polyline);
            if (drawn == null)
            {
                var byName = PointSurvey.Points(doc)
                    .GroupBy(p => p.Item2.Name, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => g.First().Item1, StringComparer.OrdinalIgnoreCase);
                var ring = perim.Vertices.Where(v => !v.IsEmpty)
                    .Select(v => byName.GetValueOrDefault(v.Name.Trim()))
                    .OfType<Insert>().ToList();
                if (ring.Count >= 3)
                {
                    string project = perim.Denominacao.Trim();
                    GeoRings.Tag(tr, cityModel, book.Perimeters.IndexOf(perim),
                        $"“{perim.SheetName}”, guia SIGEF" + (project.Length > 0 ? $" ({project})" : string.Empty), ring);
                }
                var notInSheet = state.Vertices.Where(x => x.Point != null && !names.Contains(x.Name))
                    .Select(x => x.Name).ToList();
                if (notInSheet.Count > 0)
                    extra.Add(perim.SheetName + ": vértices do desenho fora da planilha — " +
                              SigefImportResult.Sample(notInSheet));
            }

            var glebaFields = new List<(string Name, string Value)>
            {
                ("Gleba",   perim.Denominacao == id.Denominacao ? string.Empty : perim.Denominacao),
                ("Parcela", perim.Parcela),
            };
            // The side field is set only when the drawing has a single gleba.
            if (glebas.Count == 1) glebaFields.Add(("Lado", perim.Lado));
            var (glebaSet, glebaInvalid) = SigefSheet.SetFields(session, tr, ForFacts(doc, state, glebaFields));
            fieldsSet += glebaSet;
            invalid.AddRange(glebaInvalid);

            // Células dos vértices: só o que a planilha traz e difere do desenho.
            var changes = new List<(int Index, SigefColumn Column, string Value)>();
            // The rows are read again for each sheet because the active gleba has just changed.
            var sheetRows = SigefSheet.Read(doc, null).Rows;
            var rowsByName = sheetRows.Where(r => r.Cells.Name.Length > 0)
                .GroupBy(r => r.Cells.Name, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
            foreach (var vertex in perim.Vertices.Where(v => !v.IsEmpty))
            {
                if (!rowsByName.TryGetValue(vertex.Name.Trim(), out var row))
                {
                    orphans.Add(vertex.Name);
                    continue;
                }
                // A moved vertex is only reported, never rewritten. Only UTM sheets are compared,
                // and only when the drawing has a longitude value.
                if (perim.IsUtm && row.Cells.Long.Length > 0 &&
                    (Differs(vertex.Long, row.Cells.Long) || Differs(vertex.Lat, row.Cells.Lat)))
                    moved.Add(row.Cells.Name);
                foreach (var (column, value) in new[]
                {
                    (SigefColumn.H, vertex.H),
                    (SigefColumn.SigmaE, vertex.SigmaLong),
                    (SigefColumn.SigmaN, vertex.SigmaLat),
                    (SigefColumn.SigmaH, vertex.SigmaH),
                    (SigefColumn.Metodo, vertex.Method),
                    (SigefColumn.Limite, vertex.Limit),
                    (SigefColumn.Cns, vertex.Cns),
                    (SigefColumn.Matricula, vertex.Matricula),
                    (SigefColumn.Descritivo, vertex.Descritivo),
                })
                {
                    // Blank sheet values never clear what the drawing already holds.
                    if (value.Trim().Length > 0 && !Same(column, value, row.Value(column)))
                        changes.Add((row.Index, column, value.Trim()));
                }
            }
            var (cells, cellsInvalid) = SigefSheet.SetCells(session, tr, changes);
            cellsSet += cells;
            invalid.AddRange(cellsInvalid);
        }
        // The gleba that was active before the loop is restored.
        GeoGlebas.SetActive(doc, feature.Polyline);

        // Marca no documento os campos do imóvel que vieram da planilha.
        GeoPropertyData.MarkImported(tr, doc, fields
            .Where(f => (f.Value ?? string.Empty).Trim().Length > 0)
            .Select(f => GeoPropertyData.Field(f.Name)?.Key)
            .OfType<string>());

        return new SigefImportResult(fieldsSet, cellsSet, orphans, moved, invalid, book.Perimeters.Count)
        {
            UnmatchedSheets = unmatched, Drawn = drawn, Extra = extra,
        };
    }

    /// <summary>
    /// Desenha a partir da planilha os pontos e as glebas dos perímetros de cada guia. O que não
    /// pode ser desenhado fica como nota — sem impedir o que pode.
    /// </summary>
    static SigefDrawn Draw(EditorSession session, Transaction tr, SigefWorkbook book)
    {
        var doc = session.Document;
        var notes = new List<string>();
        var glebas = new Dictionary<SigefPerimeter, Polyline>();
        var sidesExtra = new List<string>();
        var sideDone = new Dictionary<string, GeoSide>(StringComparer.Ordinal);
        int pointsImported = 0;
        string cityModel = GeoRings.NewBatch();
        // External perimeters are processed first, so their points and sides are created before
        // those of the internal ones.
        foreach (var perim in book.Perimeters.OrderBy(p => p.IsExternal ? 0 : 1))
        {
            var rows = perim.Vertices.Where(v => !v.IsEmpty && v.Name.Trim().Length > 0).ToList();
            // Despite the name, this is true for a UTM sheet (IsUtm, as the vertex check above and
            // SigefSheet read it). SurveyPoint then reads the columns as Easting/Northing, and
            // Profile asks for the projected system with the UTM code; otherwise both take degrees.
            bool rejectedLocal = perim.IsUtm;

            // Os pontos da planilha: os já no desenho bastam; o que faltar é trazido.
            var known = PointSurvey.Points(doc).Select(p => p.Item2.Name)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            var read = new List<SurveyPoint>();
            var methods = new Dictionary<(string Sheet, int Line), string>();
            var badRows = new List<string>();
            for (int n = 0; n < rows.Count; n++)
            {
                var row = rows[n];
                string name = row.Name.Trim();
                // Points already in the drawing, or already read from this sheet, are skipped, so
                // a name repeated in the sheet is read only once.
                if (known.Contains(name) ||
                    read.Any(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))) continue;
                // Line numbers are 1-based positions among the non-empty rows, not spreadsheet row
                // numbers. The methods dictionary uses the same numbers as its key.
                var point = SurveyPoint(row, perim.SheetName, n + 1, rejectedLocal);
                if (point == null) { badRows.Add(name); continue; }
                read.Add(point);
                var method = SigefCatalog.Methods.FirstOrDefault(m =>
                    string.Equals(m.Code, rows[n].Method.Trim(), StringComparison.OrdinalIgnoreCase));
                if (method != null) methods[(perim.SheetName, n + 1)] = method.Code;
            }
            if (badRows.Count > 0)
                notes.Add($"“{perim.SheetName}”: sem as coordenadas — {SigefImportResult.Sample(badRows)}.");
            if (read.Count > 0)
            {
                var check = PointSurvey.Check(doc, Profile(perim, rejectedLocal), read, [], []);
                pointsImported += PointSurvey.Import(session, tr, check,
                    new PointImportOptions { Duplicates = DuplicatePolicy.Skip, Methods = methods }, null)
                    .Inserts.Count;
                if (!rejectedLocal) notes.Add(
                    $"“{perim.SheetName}”: pontos posicionados ({check.Placement.Note.TrimEnd('.')})");
            }

            var byName = PointSurvey.Points(doc)
                .GroupBy(p => p.Item2.Name, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First().Item1, StringComparer.OrdinalIgnoreCase);
            // The ring follows the sheet's row order. Rows whose point could not be read or drawn
            // are left out, so the ring may have fewer vertices than the sheet.
            var ring = rows.Select(v => byName.GetValueOrDefault(v.Name.Trim()))
                .OfType<Insert>().ToList();
            var vertices = ring.Select(p => new Vector3d(p.InsertPoint.X, p.InsertPoint.Y, 0)).ToList();
            if (vertices.Count < 3)
            {
                notes.Add($"“{perim.SheetName}”: fica sem gleba — são precisos 3 vértices com coordenadas.");
                continue;
            }

            string project = perim.Denominacao.Trim();
            GeoRings.Tag(tr, cityModel, book.Perimeters.IndexOf(perim),
                $"“{perim.SheetName}”, guia SIGEF" + (project.Length > 0 ? $" ({project})" : string.Empty), ring);
            // Tagging happens before this check, so a ring that matches an existing gleba is still
            // tagged even though nothing new is drawn.
            if (GeoGlebas.Same(doc, vertices) != null)
            {
                notes.Add($"“{perim.SheetName}”: já há uma gleba neste ponto — não foi desenhada de novo.");
                continue;
            }
            var geo = GeoPerimeter.Make(session, tr, vertices, new GeoSettings
            {
                Start = PerimeterStart.North,
                // As setas acompanham a ordem da ata; o georreferenciamento, a da gleba.
                Clockwise = PerimeterMath.IsClockwise(vertices),
                Renumber = false,
            }).State;
            glebas[perim] = geo.Polyline;

            // Os lados da gleba saem do descritivo de cada vértice da guia.
            var templates = Descritivo.TemplatesOf(geo);
            var byVertex = rows.GroupBy(v => v.Name.Trim(), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
            var settled = new List<(int Index, GeoSide Side)>();
            for (int i = 0; i < geo.Vertices.Count; i++)
            {
                // Vertices of the drawn gleba with no row in the sheet keep their current side.
                if (!byVertex.TryGetValue(geo.Vertices[i].Name, out var row)) continue;
                // CNS + matrícula + descritivo identificam o lado: vértices com o mesmo texto
                // recebem a mesma leitura.
                string shared = string.Join('\u0001', row.Cns.Trim(), row.Matricula.Trim(),
                    System.Text.RegularExpressions.Regex.Replace(row.Descritivo, @"\s+", " ").Trim());
                // sideDone lives across all perimeters, so a side described the same way in two
                // sheets is parsed once and keeps one name.
                if (!sideDone.TryGetValue(shared, out var pass))
                {
                    var reading = DescritivoParser.Read(row.Descritivo, row.Cns, row.Matricula,
                        row.Limit, templates);
                    // Sem descritivo interpretável, o lado fica como está.
                    if (reading == null) continue;
                    pass = reading.Side;
                    // Outro lado com o mesmo nome: este ganha um número.
                    for (int copy = 2; sideDone.Values.Any(s =>
                             string.Equals(s.Name, pass.Name, StringComparison.OrdinalIgnoreCase)); copy++)
                        pass = pass with { Name = $"{reading.Side.Name} ({copy})" };
                    sideDone[shared] = pass;
                    if (reading.Review) sidesExtra.Add(pass.Name);
                }
                // The limit code is set per vertex on a copy of the shared side, so vertices that
                // share a side can still differ in their limit.
                settled.Add((i, pass with { Limit = SigefCatalog.Limit(row.Limit)?.Code ?? string.Empty }));
            }
            if (settled.Count > 0) GeoPerimeter.Assign(session, tr, geo, settled);
        }
        return new SigefDrawn(glebas, pointsImported, sideDone.Count, sidesExtra, notes);
    }

    /// <summary>
    /// Um vértice da planilha como ponto de levantamento; null se faltarem coordenadas.
    /// Com <paramref name="swap"/>, longitude e latitude são lidas como Easting/Northing;
    /// senão, como ângulos.
    /// </summary>
    static SurveyPoint SurveyPoint(SigefVertexRow row, string source, int line, bool swap)
    {
        double? east, north, lat = null, lon = null;
        if (swap)
        {
            east = SigefSheet.ParseNumber(row.Long);
            north = SigefSheet.ParseNumber(row.Lat);
            if (east == null || north == null) return null;
        }
        else
        {
            lon = ParseAngle(row.Long, false);
            lat = ParseAngle(row.Lat, true);
            if (lon == null || lat == null) return null;
            east = null;
            north = null;
        }

        string name = row.Name.Trim();
        var type = SigefCatalog.Classify(name);
        // A name that cannot be classified gets a suggested type when one exists.
        if (type == SigefVertexType.Unknown) type = SigefCatalog.SuggestType(name) ?? SigefVertexType.Unknown;
        double? elevation = SigefSheet.ParseNumber(row.H);
        return new SurveyPoint
        {
            Name = name, East = east, North = north, Latitude = lat, Longitude = lon,
            Elevation = elevation, EllipsoidalHeight = elevation,
            SigmaX = SigefSheet.ParseNumber(row.SigmaLong), SigmaY = SigefSheet.ParseNumber(row.SigmaLat),
            SigmaZ = SigefSheet.ParseNumber(row.SigmaH),
            VertexType = type, Source = source, Line = line,
        };
    }

    /// <summary>Grau numérico ("-48,6971848959") já em graus; DMS ("48° 28' ...") cai no parser geral.</summary>
    static double? ParseAngle(string text, bool latitude)
    {
        double value = SigefSheet.ParseNumber(text) ?? double.NaN;
        // A plain number within ±90 (latitude) or ±180 (longitude) is taken as decimal degrees.
        // Anything else, including numbers out of range, goes to the DMS parser with a comma as
        // the decimal separator.
        return !double.IsNaN(value) && Math.Abs(value) <= (latitude ? 90 : 180)
            ? value : PointParser.Angle(text, latitude, ',');
    }

    /// <summary>Perfil de coordenadas da guia (UTM SIRGAS pelo meridiano central, quando válido).</summary>
    static PointProfile Profile(SigefPerimeter perimeter, bool rejected)
    {
        int? epsg = null;
        // The EPSG code is looked up only when the flag is set. Otherwise the profile carries no
        // code.
        if (rejected && int.TryParse(perimeter.Meridiano.Trim(), NumberStyles.AllowLeadingSign,
                CultureInfo.InvariantCulture, out int meridian) && (meridian + 183) % 6 == 0)
        {
            epsg = PointCoordinates.SirgasUtm((meridian + 183) / 6,
                !perimeter.Hemisferio.Trim().StartsWith("S", StringComparison.OrdinalIgnoreCase));
        }
        return new PointProfile
        {
            Name = "SigefExpressOds",
            System = rejected ? PointSystemKind.Projected : PointSystemKind.Geographic,
            Epsg = epsg,
        };
    }

    /// <summary>Só os campos com valor (a denominação da gleba também vazia) que diferem do que
    /// o documento já tem para a gleba.</summary>
    static List<(string Name, string Value)> ForFacts(Document doc, GeoState gleba,
        IEnumerable<(string Name, string Value)> fields)
    {
        var existing = SigefSheet.Read(doc, gleba);
        var prop = existing.Property;
        return fields
            .Where(f => !string.IsNullOrWhiteSpace(f.Value) || f.Name == "Gleba")
            .Where(f => f.Name != "Gleba" || f.Value != prop.Gleba)
            .Where(f => f.Name == "Nome do detentor"
                ? f.Value != existing.Detentor
                : SigefSheet.Field(f.Name) is not { } known || known.Get(prop) != f.Value)
            .ToList();
    }

    /// <summary>Valor da planilha igual ao do desenho: altitude e precisões com tolerância;
    /// as demais colunas, texto exato.</summary>
    static bool Same(SigefColumn column, string planilha, string current)
    {
        if (column is SigefColumn.H or SigefColumn.SigmaE or SigefColumn.SigmaN or SigefColumn.SigmaH)
        {
            if (SigefSheet.ParseNumber(planilha) is not { } planned) return false;
            if (SigefSheet.ParseNumber(current) is not { } actual) return false;
            // Height and precisions within 0.0005 count as equal, so 1.2344 and 1.2346 match. If
            // either side fails to parse, the values count as different.
            return Math.Abs(planned - actual) < 0.0005;
        }
        return string.Equals(planilha.Trim(), current.Trim(), StringComparison.Ordinal);
    }

    /// <summary>Coordenada da planilha que difere da do desenho (ambas numéricas, com tolerância).</summary>
    static bool Differs(string original, string current) =>
        SigefSheet.ParseNumber(original) is { } right && SigefSheet.ParseNumber(current) is { } now &&
        Math.Abs(right - now) > 0.01;
}
