/*
 * Turns a JSON parameter object into a DivisionRequest for cutting a gleba's simple outer boundary
 * into parcels. BuildSetup reads the gleba's geometric state and chooses a geocentric or planar
 * area measure. It then gets default parcel names from DefaultNames, builds parcel specs through
 * BuildParcels, and reads direction, zones, access and numeric options. Number and Parse back
 * every numeric read, taking JSON numbers or strings. Point, ReadPoints and ResolvePointName turn
 * coordinates or survey point names into vectors, and Side maps a number, vertex pair, name or
 * coordinate pair to a zero-based side index.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Localization;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Assistant.Engineering.Division;
using JalteTia.Geo;
using JalteTia.Geo.Points;
namespace JalteTia.Assistant.Engineering.Division;

/// <summary>
/// Conversão JSON→geometria de apoio à divisão: coordenadas de array ou objeto,
/// lados por ordem ou nome, e as configurações da <see cref="DivisionRequest"/>.
/// </summary>
public static partial class GeoDivision
{
    private static DivisionSetup BuildSetup(Document d, GeoGleba gleba, JsonObject parameters, ISet<string> ignore)
    {
        // Rejected before any other parsing, so no warnings or names are produced for internal or
        // holed glebas.
        if (gleba.Internal || gleba.Holes.Count > 0)
        {
            throw new InvalidOperationException(gleba.Name + "é interna/tem furos — cortes sobre contorno externo simples");
        }

        GeoState state = gleba.State;
        List<string> warnings = [];
        double metersPerUnit = state.MetersPerUnit;
        List<Vector3d> boundary = state.Vertices.Select(v => v.Position).ToList();
        GeoToLatLong? geoToLatLong = state.ToGeo;
        // Scaling counts as allowed only when the first flag is true and the second is not; a
        // missing flag reads as false.
        bool allowScale = (parameters[StringTable.GetCachedString12520()]?.GetValue<bool>() ?? false) && !(parameters[StringTable.GetCachedString12521()]?.GetValue<bool>() ?? false);
        // Measure stays null when the state has no geographic conversion or scaling is allowed,
        // and one of the warnings below then records that areas are planar.
        Func<IReadOnlyList<Vector3d>, double>? measure = geoToLatLong == null || allowScale ? null : new Func<IReadOnlyList<Vector3d>, double>(new AreaMeasure(state).ComputeGeocentricArea);
        if (allowScale)
        {
            warnings.Add("área sem geo (escala opcional ativa) — áreas planas");
        }
        else if (geoToLatLong == null)
        {
            warnings.Add("área sem geo — áreas planas");
        }

        // Sixty-four default names are generated. Names in the ignore set are treated as free, so
        // glebas being replaced can lend their numbers.
        List<string> names = DefaultNames(d, gleba, 64, ignore);
        // User names override the defaults by position. Null or empty entries keep the default,
        // and entries past the 64th are dropped.
        if (parameters[StringTable.GetString275()] is JsonArray jsonArray)
        {
            int num = 0;
            while (num < jsonArray.Count && num < names.Count)
            {
                string? text = (string?)jsonArray[num];
                if (text != null && text.Length > 0)
                {
                    names[num] = text;
                }
                num++;
            }
        }

        // Parcels are built only after the name list is final, because BuildParcels takes fallback
        // names from it.
        List<ParcelSpec> parcels = BuildParcels(d, state, parameters, names);
        DivisionRequest value = new DivisionRequest
        {
            Boundary = boundary,
            Parcels = parcels,
            Direction = ReadDirection(d, state, parameters[StringTable.DirectionKey()]),
            Zones = ParseProtectedZones(d, parameters[StringTable.ZonesKey()], metersPerUnit),
            Access = ParseAccessRule(state, parameters[StringTable.GetCachedString12524()]),
            MinAreaM2 = ReadAreaHectares(parameters[StringTable.GetCachedString12525()]),
            FmpM2 = ReadAreaHectares(parameters[StringTable.GetCachedString12526()]),
            AllowPieces = parameters[StringTable.GetCachedString12527()]?.GetValue<bool>() ?? false,
            RoundStepM2 = ReadAreaHectares(parameters[StringTable.GetCachedString12528()]),
            ToleranceM2 = Number(parameters[StringTable.GetCachedString12529()]) is > 0.0 ? Number(parameters[StringTable.GetCachedString12529()]) ?? 1.0 : 1.0,
            Alternatives = parameters[StringTable.AlternativesKey()]?.GetValue<bool>() ?? true,
            MaxAlternatives = ReadRoundedInt(parameters[StringTable.GetCachedString12530()]) ?? 4,
            MetersPerUnit = metersPerUnit,
            Measure = measure
        };
        // Each vertex index yields one side name through state.SideName, since side i of the
        // closed boundary starts at vertex i.
        List<string> list = [];
        list.AddRange(Enumerable.Select(Enumerable.Range(0, state.Vertices.Count), state.SideName));
        DivisionRequest divisionRequest = value with { SideNames = new System.Collections.ObjectModel.ReadOnlyCollection<string>(list) };
        // The deep clone gives the setup its own copy, so later edits to the caller's object do
        // not reach it.
        JsonObject jsonObject = (parameters.DeepClone() as JsonObject)!;
        return new DivisionSetup(gleba, divisionRequest, jsonObject, warnings);
    }
    /// <summary>
    /// Missing, non-numeric, zero or negative input gives null. Otherwise hectares become square
    /// metres, e.g. 2.5 becomes 25000.
    /// </summary>
    private static double? ReadAreaHectares(JsonNode? node)
    {
        if (Number(node) is not > 0.0)
        {
            return null;
        }

        return Number(node) * 10000.0;
    }

    /// <summary>
    /// A JSON number is re-read from its JSON text with formatCulture. A JSON string goes through
    /// Parse, and any other node (object, array, boolean, null) gives null.
    /// </summary>
    public static double? Number(JsonNode? node)
    {
        if (node is JsonValue jsonValue)
        {
            if (jsonValue.GetValueKind() == System.Text.Json.JsonValueKind.Number)
            {
                return double.TryParse(jsonValue.ToJsonString(), NumberStyles.Float, formatCulture, out double result) ? result : null;
            }

            if (jsonValue.TryGetValue<string>(out string? text) && Parse(text) is double result2)
            {
                return result2;
            }
        }

        return null;
    }
    /// <summary>
    /// Math.Round uses its default to-even rounding here, so 2.5 gives 2 and 3.5 gives 4.
    /// </summary>
    private static int? ReadRoundedInt(JsonNode? node) => Number(node) is double num ? (int?)Math.Round(num) : null;
    /// <summary>
    /// Null text is treated as empty and ends as null. Two table tokens are stripped first, the
    /// unit suffix without regard to case.
    /// </summary>
    public static double? Parse(string? text)
    {
        string text2 = (text ?? string.Empty).Trim().Replace(StringTable.GetString170(), string.Empty, StringComparison.Ordinal).Replace(StringTable.AreaUnitSuffix(), string.Empty, StringComparison.OrdinalIgnoreCase);
        // Only text containing a comma has a further token removed and the comma turned into a
        // decimal point, so "1,5" is parsed as "1.5". Text without a comma is parsed as it stands.
        if (text2.Contains(',', StringComparison.Ordinal))
        {
            text2 = text2.Replace(StringTable.GetString163(), string.Empty, StringComparison.Ordinal).Replace(',', '.');
        }
        return double.TryParse(text2, NumberStyles.Float, formatCulture, out double result) ? (double?)result : null;
    }
    /// <summary>
    /// Próximos nomes para parcelas sem nome, pulando números já ocupados no mapa.
    /// </summary>
    public static List<string> DefaultNames(Document d, GeoGleba matrix, int count, ISet<string>? ignore = null)
    {
        var filter = (Target: matrix, ExcludedIds: ignore);
        // Names already in use: every other gleba and every stored division matrix, less the
        // names in the ignore set.
        HashSet<int> hashSet = Enumerable.Select(Enumerable.Where(Enumerable.Select(Enumerable.Concat(Enumerable.Select(Enumerable.Where(GeoGlebas.All(d), g => g != matrix && !(ignore?.Contains(g.Name) ?? false)), g => g.Name), Enumerable.Select(Enumerable.Where(All(d), r => !(ignore?.Contains(r.MatrixName) ?? false)), r => r.MatrixName)), n => Regex.Match(n, StringTable.GetCachedString12531(), RegexOptions.IgnoreCase)), m => m.Success), m => int.Parse(m.Groups[1].Value, formatCulture)).ToHashSet();
        // When the matrix's own name matches, it is kept as the first name, and numbering resumes
        // above the larger of its number and the highest taken one. For example, own number 3 with
        // {5} taken continues at 6.
        Match match = Regex.Match(filter.Target.Name, StringTable.GetCachedString12531(), RegexOptions.IgnoreCase);
        List<string> list = [];
        int num = 1;
        if (match.Success)
        {
            list.Add(filter.Target.Name);
            num = Math.Max(int.Parse(match.Groups[1].Value, formatCulture), Enumerable.Max(Enumerable.DefaultIfEmpty(hashSet, 0))) + 1;
        }
        // Taken numbers are skipped. Starting from 1 with {1, 2, 4} taken and count 3, the names
        // get the numbers 3, 5 and 6.
        while (list.Count < count)
        {
            while (hashSet.Contains(num))
            {
                num++;
            }
            list.Add($"{StringTable.ParcelNamePrefix()}{num++}");
        }
        return list;
    }
    private static List<ParcelSpec> BuildParcels(Document d, GeoState state, JsonObject parameters, List<string> names)
    {
        List<ParcelSpec> parcels = [];
        // Top-level fixed points are read once and go only to the first parcel, unless that parcel
        // lists its own.
        List<Vector3d> fixedPoints = parameters["fixedPoints"] is JsonArray pointArray ? ReadPoints(d, pointArray) : [];
        if (parameters["parcels"] is JsonArray { Count: > 0 } parcelArray)
        {
            foreach (var (jsonNode, index) in Enumerable.Select(parcelArray, (n, i) => (n, i)))
            {
                JsonObject jsonObject = jsonNode as JsonObject ?? throw new InvalidOperationException($"parcels[{index}] deve ser objeto");
                // A supplied name is trimmed. The fallback index is clamped to the last name when
                // there are more parcels than names.
                string name = jsonObject[StringTable.GetString246()]?.GetValue<string>() is string { Length: > 0 } text ? text.Trim() : names[Math.Min(index, names.Count - 1)];
                ParcelSpec parcelSpec = new ParcelSpec(name, ReadAreaHectares(jsonObject[StringTable.AreaHectaresKey()]), Number(jsonObject[StringTable.PercentKey()]), jsonObject[StringTable.GetString61()]?.GetValue<bool>() ?? false)
                {
                    FixedPoints = (jsonObject["fixedPoints"] is JsonArray ownPoints) ? ReadPoints(d, ownPoints) : (index == 0 ? fixedPoints : []),
                    FixedSide = ReadRoundedInt(jsonObject[StringTable.FixedSideKey()]) is int value ? Math.Clamp(value, 0, 1) : null
                };
                // A parcel with no area, percent or rest flag is cut by its fixed points if it has
                // any. Otherwise it must be the last entry, where it becomes the rest; anywhere
                // else this throws.
                if (parcelSpec.AreaM2 == null && parcelSpec.Percent == null && !parcelSpec.Rest && parcelSpec.FixedPoints.Count > 0)
                {
                    parcelSpec = parcelSpec with { ByPoints = true };
                }
                else if (parcelSpec.AreaM2 == null && parcelSpec.Percent == null && !parcelSpec.Rest)
                {
                    parcelSpec = parcelSpec with { Rest = index == parcelArray.Count - 1 };
                    if (!parcelSpec.Rest)
                    {
                        throw new InvalidOperationException(StringTable.GetString103() + name + StringTable.GetCachedString12534());
                    }
                }
                parcels.Add(parcelSpec);
            }
            // A non-empty parcels array returns here, so the top-level count, area and percent are
            // ignored.
            return parcels;
        }
        // The count is rounded first, so 1.6 counts as 2 and passes, while 1.4 is rejected.
        if (ReadRoundedInt(parameters[StringTable.GetString176()]) is int count)
        {
            if (count < 2)
            {
                throw new InvalidOperationException("count deve ser >= 2");
            }
            // Names generated by AreaDivider.EqualParts are replaced with the document-aware
            // names, again clamping the index to the last name.
            List<ParcelSpec> equalParts = Enumerable.ToList(Enumerable.Select(AreaDivider.EqualParts(count, StringTable.EqualPartsPrefix(), 1), (spec, i) => spec with { Name = names[Math.Min(i, names.Count - 1)] }));
            equalParts[0] = equalParts[0] with { FixedPoints = fixedPoints };
            return equalParts;
        }
        ParcelSpec single;
        // In single-parcel mode, area takes precedence over percent. Any non-empty fixedPoints
        // list is the last fallback; with none, this throws.
        if (ReadAreaHectares(parameters[StringTable.AreaHectaresKey()]) is double areaM2)
        {
            single = new ParcelSpec(names[0], areaM2, null, false);
        }
        else if (Number(parameters[StringTable.PercentKey()]) is double percent)
        {
            single = new ParcelSpec(names[0], null, percent, false);
        }
        else
        {
            if (fixedPoints.Count <= 0)
            {
                throw new InvalidOperationException("parcel_area_m2 ou percent é obrigatório (ou fixedPoints com 3+ pontos)");
            }
            single = new ParcelSpec(names[0], null, null, false)
            {
                ByPoints = true
            };
        }
        // The single parcel is always paired with a rest parcel named names[1], so the name list
        // needs at least two entries.
        return [single with
        {
            FixedPoints = fixedPoints,
            FixedSide = ReadRoundedInt(parameters[StringTable.FixedSideKey()]) is int value2 ? Math.Clamp(value2, 0, 1) : null
        }, new ParcelSpec(names[1], null, null, true)];
    }
    /// <summary>
    /// Forms are tried in order. An array whose first two entries are numeric (numeric strings
    /// included; extra entries are ignored). An object with a point name. An object with two
    /// coordinate keys. Finally a non-blank string taken as a point name. Z is always 0.
    /// </summary>
    public static Vector3d Point(Document d, JsonNode node)
    {
        if (node is JsonArray jsonArray && jsonArray.Count >= 2 && Number(jsonArray[0]) is double num && Number(jsonArray[1]) is double num2)
        {
            return new Vector3d(num, num2, 0.0);
        }

        if (node is JsonObject jsonObject)
        {
            if ((string?)jsonObject[StringTable.PointNameKey()] is { Length: > 0 } text)
            {
                return ResolvePointName(d, text);
            }

            if (Number(jsonObject[StringTable.GetString954()]) is double num3 && Number(jsonObject[StringTable.GetString955()]) is double num4)
            {
                return new Vector3d(num3, num4, 0.0);
            }
        }

        if (node is JsonValue jsonValue && jsonValue.TryGetValue<string>(out string? s) && !string.IsNullOrWhiteSpace(s))
        {
            return ResolvePointName(d, s.Trim());
        }

        throw new InvalidOperationException("Ponto de corte inválido: " + node?.ToJsonString() + " — esperado [x, y], nome do ponto ou { \"name\", \"gps\" } | { \"x\", \"y\" }");
    }
    /// <summary>
    /// A null element reaches Point, matches none of its forms and ends in the exception.
    /// </summary>
    private static List<Vector3d> ReadPoints(Document d, JsonArray points)
    {
        return Enumerable.ToList(Enumerable.Select(points, n => Point(d, n!)));
    }
    /// <summary>
    /// Document survey points are matched first through GeoPerimeter.Match. If none matches, the
    /// knownPoints dictionary is tried by exact key, and when both fail this throws.
    /// </summary>
    private static Vector3d ResolvePointName(Document d, string name)
    {
        var list = Enumerable.ToList(PointSurvey.Points(d));
        List<string> list2 = [];
        list2.AddRange(Enumerable.Select(list, p => p.Item2.Name));
        int? num = GeoPerimeter.Match(new System.Collections.ObjectModel.ReadOnlyCollection<string>(list2), name);
        if (num is not int num2)
        {
            IReadOnlyDictionary<string, Vector3d>? known = knownPoints;
            if (known == null || !known.TryGetValue(name, out Vector3d value))
            {
                throw new InvalidOperationException("ponto topográfico '" + name + "' não encontrado no documento nem no trabalho — use o número ou o GPS em ponto_corte (🔸 divisão) ou em vertice_a/vertice_b");
            }

            return value;
        }

        return new Vector3d(list[num2].Item1.InsertPoint.X, list[num2].Item1.InsertPoint.Y, 0.0);
    }
    /// <summary>
    /// Inputs are tried in order: a pair of coordinate arrays, a JSON number, an integer string, a
    /// vertex pair, a vertex name, and a substring of a side name. The result is always zero-based.
    /// </summary>
    public static int Side(GeoState state, JsonNode? node)
    {
        int count = state.Vertices.Count;
        var filter = (State: state, VertexCount: count, SideName: string.Empty);
        if (node is JsonArray { Count: 2 } jsonArray && jsonArray[0] is JsonArray && jsonArray[1] is JsonArray)
        {
            var calculator = (EdgeStart: default(Vector3d), EdgeEnd: default(Vector3d), PlaneNormal: default(Vector3d), AxisOrigin: default(Vector3d));
            // Missing or non-numeric coordinates default to 0.
            double? num = Number(jsonArray[0]![0]);
            double valueOrDefault = num ?? 0.0;
            num = Number(jsonArray[0]![1]);
            calculator.EdgeStart = new Vector3d(valueOrDefault, num ?? 0.0, 0.0);
            num = Number(jsonArray[1]![0]);
            double valueOrDefault2 = num ?? 0.0;
            num = Number(jsonArray[1]![1]);
            calculator.EdgeEnd = new Vector3d(valueOrDefault2, num ?? 0.0, 0.0);
            calculator.PlaneNormal = (calculator.EdgeEnd - calculator.EdgeStart).Normalize();
            calculator.AxisOrigin = (calculator.EdgeStart + calculator.EdgeEnd) * 0.5;
            // The side with the lowest SideCost against the segment's unit direction and midpoint
            // wins. OrderBy is stable, so ties go to the lower index.
            return Enumerable.First(Enumerable.OrderBy(Enumerable.Range(0, count), i => SideCost(state, i, calculator.PlaneNormal, calculator.AxisOrigin)));
        }
        double? num2 = Number(node);
        // String values are excluded here even though Number parses them, so text such as "3" goes
        // to the string path below, which does not throw when out of range.
        if (num2.HasValue && node is JsonValue jsonValue && !jsonValue.TryGetValue(out string? _))
        {
            // Input is 1-based, so 2.6 rounds to 3 and gives index 2. With four vertices, 0 or 5
            // throws.
            int num3 = (int)Math.Round(num2.Value);
            if (num3 < 1 || num3 > count)
            {
                throw new InvalidOperationException($"lado {num3} inválido — informe de 1 a {count}{StringTable.GetString163()}");
            }

            return num3 - 1;
        }
        filter.SideName = ((string?)node ?? string.Empty).Trim();
        // An integer string out of range does not throw; it falls through to name matching.
        if (int.TryParse(filter.SideName, NumberStyles.Integer, formatCulture, out int result) && result >= 1 && result <= count)
        {
            return result - 1;
        }

        // Text splits on an arrow, '>' or a space. Only when that leaves one piece and the table
        // separator is present is the text split on that separator.
        string[] array = filter.SideName.Split(new char[3] { '→', '>', ' ' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (array.Length == 1 && filter.SideName.Contains(StringTable.VertexSeparator(), StringComparison.Ordinal))
        {
            array = filter.SideName.Split(StringTable.VertexSeparator(), StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        }

        if (array.Length == 2)
        {
            int? num4 = state.Find(array[0]);
            if (num4.HasValue)
            {
                int num5 = num4.Value;
                num4 = state.Find(array[1]);
                if (num4 is int num6)
                {
                    // With four vertices, "A→B" with A at 3 and B at 0 returns 3, since (3+1)%4 is
                    // 0. The reversed order returns the side that starts at the second-named
                    // vertex.
                    if ((num5 + 1) % count == num6)
                    {
                        return num5;
                    }

                    if ((num6 + 1) % count == num5)
                    {
                        return num6;
                    }

                    throw new InvalidOperationException(array[0] + "→" + array[1] + " não são vértices consecutivos");
                }
            }
        }
        // A plain vertex name gives the side that starts at that vertex. This is also reached when
        // a two-part text named an unknown vertex.
        if (state.Find(filter.SideName) is int num7)
        {
            return num7;
        }
        // Case is ignored and sides with empty names are skipped. An empty text is contained in
        // every name, so it matches every named side.
        List<int> list = Enumerable.ToList(Enumerable.Where(Enumerable.Range(0, count), i => !state.Sides[i].IsEmpty && state.Sides[i].Name.Contains(filter.SideName, StringComparison.OrdinalIgnoreCase)));
        if (list.Count <= 0)
        {
            throw new InvalidOperationException(StringTable.GetCachedString12551() + filter.SideName + StringTable.GetCachedString12552());
        }

        // Among several matches, the side with the longest planar length wins, the first one on
        // ties.
        return Enumerable.MaxBy(list, state.PlaneSideLength);
    }
}
