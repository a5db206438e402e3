/*
 * Lists and edits groups of survey points in a document. It handles two kinds of insert: single
 * survey points, whose record names a group, and compact holders, which carry a JSON group record
 * plus a packed point string. All builds the group list by counting survey points per group and
 * reading each holder's record through Summary, and Find, UniqueName and Label build on that list.
 * PrepareCompact packs the points and takes a strided sample, which CreateCompact and
 * ReplaceCompact turn into a fresh block of Point entities under a holder. Unpacked points are
 * cached per holder against the exact pack string instance, and each edit is registered with the
 * caller's Transaction before the object changes.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using Localization;
using JalteTia.Assistant.Engineering.Terrain;
using JalteTia.Assistant.Mcp;
using JalteTia.Core.Colors;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Core.Terrain;
using JalteTia.Core.Work;
using JalteTia.Editor;
using JalteTia.Geo.Points;

namespace JalteTia.Assistant.Engineering;

/// <summary>Point groups (listing, visibility, renaming, renumbering ranges) and the compact survey-points block.
/// A survey point belongs to at most one group, named in its record. A compact block keeps its points packed in
/// the holder's record and draws only a thinned sample of them.</summary>
public static class PointGroups
{
    public const string AllName = "_Todos os pontos";
    public const string NoPoints = "O desenho ainda não tem pontos de levantamento. Traga o arquivo do levantamento em Terreno › Criar superfície › De arquivo de pontos.";
    public const string RecordName = "UMB_GRUPO_PONTOS";
    public const string PackRecord = "UMB_GRUPO_PONTOS_DADOS";
    public const string BlockPrefix = "UMB_GRUPO_PONTOS$";
    public const string GroupLayer = "UMB-GRUPO-PONTOS";
    /// <summary>The most points a compact block draws; the rest stay packed.</summary>
    public const int MaxDrawn = 50_000;
    public const int SuggestCompactFrom = 20_000;
    static readonly CultureInfo Culture = CultureInfo.GetCultureInfo("pt-BR");
    /// <summary>A compact block's points, unpacked once and kept against its pack string.</summary>
    static readonly ConditionalWeakTable<Insert, CompactEntry> UnpackCache = new();

    /// <summary>
    /// True when the total on the "all points" entry is above zero, that is, when any survey point
    /// or any compact point exists, since that entry sums both.
    /// </summary>
    public static bool Any(Document d) { return All(d).Any(g => g.Points>0); }
    /// <summary>The "all points" entry, then the named groups of the survey points, then the compact blocks.</summary>
    public static IReadOnlyList<PointGroupInfo> All(Document d)
    {
        var Points = 0;
        var Visible = 0;
        // Case-insensitive and sorted, so group names that differ only in case merge into one
        // entry and the groups come out in alphabetical order.
        var Member = new SortedDictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var Shown = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var (e, p) in PointSurvey.Points(d))
        {
            Points++;
            Visible += e.IsInvisible ? 0 : 1;
            // Points with an empty group count only toward the total and the visible count, never
            // toward a named group.
            if (p.Group.Length > 0) { Member[p.Group] = Member.GetValueOrDefault(p.Group) + 1; Shown[p.Group] = Shown.GetValueOrDefault(p.Group) + (e.IsInvisible ? 0 : 1); }
        }
        var Holders = new List<PointGroupInfo>();
        foreach (var Holder in d.ModelSpace.Entities.OfType<Insert>())
        {
            var Summary = PointGroups.Summary(Holder);
            if (Summary is not null) { Holders.Add(new(Summary.Value.Name, Summary.Value.Description, Summary.Value.Points, Compact: true, Holder, Holder.IsInvisible)); }
        }
        // Without this guard an empty drawing would report the "all points" entry as hidden,
        // because Visible is 0 and TrueForAll on an empty list is true.
        var Solo = Points + Holders.Count > 0;
        // The "all points" entry is hidden only when nothing at all is visible. With three
        // invisible survey points and one hidden holder it is hidden; one visible point anywhere
        // makes it shown.
        var Out = new List<PointGroupInfo> { new(AllName, "", Points + Holders.Sum(x => x.Points), false, null, Solo && Visible == 0 && Holders.TrueForAll(x => x.Hidden)) };
        // A named group is marked hidden when none of its points is visible, even if only some of
        // them are hidden.
        Out.AddRange(Member.Select(m => new PointGroupInfo(m.Key, "", m.Value, false, null, Shown.GetValueOrDefault(m.Key) == 0)));
        // Holders are appended sorted by name and are not merged, so two holders with the same
        // name give two entries.
        Out.AddRange(Holders.OrderBy(h => h.Name, StringComparer.OrdinalIgnoreCase));
        return Out;
    }
    /// <summary>Whether <paramref name="e"/> is the holder of a compact block.</summary>
    public static bool IsCompact(Entity e) { return e is Insert h && h.GetAppData(RecordName) is not null; }
    /// <summary>The group record of a compact block's holder, or null when it holds none.</summary>
    static (string Name, string Description, int Points)? Summary(Insert holder)
    {
        var Packed = holder.GetAppData(RecordName);
        if (Packed is null) { return null; }
        try
        {
            // Returns null when the JSON is not an object or has no string "name". A missing
            // description becomes empty and missing points become 0; malformed JSON is caught
            // below and also gives null.
            if (JsonNode.Parse(Packed) is not JsonObject Record || (string?)Record["name"] is not string Group) { return null; } return (Group, (string?)Record["description"] ?? string.Empty, (int?)Record["points"] ?? 0);
        }
        catch (JsonException) { return null; }
    }
    /// <summary>
    /// The name is trimmed and matched case-insensitively. The first match wins, so the "all
    /// points" entry shadows any group with the same name.
    /// </summary>
    public static PointGroupInfo? Find(Document d, string name) { return string.IsNullOrWhiteSpace(name) ? null : All(d).FirstOrDefault(g => string.Equals(g.Name, name.Trim(), StringComparison.OrdinalIgnoreCase)); }
    /// <summary>A group name that is not already one of the <paramref name="d"/>'s, holders included.</summary>
    public static string UniqueName(Document d, string wanted)
    {
        var Taken = All(d).Select(g => g.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // A blank request falls back to the "all points" name, which is always taken, so it goes
        // straight to the numbered candidates.
        var Name = string.IsNullOrWhiteSpace(wanted) ? AllName : wanted.Trim();
        if (!Taken.Contains(Name)) { return Name; }
        // Tries n = 2, 3, … with the number placed between two table strings, and returns the
        // first name not taken. The loop ends because the taken set is finite.
        for (var n = 2; ; n++) { var Candidate = $"{Name}{StringTable.GetString1043()}{n}{StringTable.GetString922()}"; if (!Taken.Contains(Candidate)) { return Candidate; } }
    }
    /// <summary>The holder's stored points, in the order they are stored.</summary>
    public static IReadOnlyList<SurfacePoint> CompactPoints(Insert holder)
    {
        var Packed = holder.GetAppData(PackRecord);
        if (Packed is null || Packed.Length == 0) { return []; }
        // A hit needs the very same string instance, not just equal text, so a pack string that is
        // replaced on the holder forces a fresh unpack.
        if (UnpackCache.TryGetValue(holder, out var Hit) && ReferenceEquals(Hit.Packed, Packed)) { return Hit.Points; }
        var Unpacked = TerrainPointPack.Unpack(Packed);
        // Overwrites any stale entry for this holder, so the cache keeps one entry per holder.
        UnpackCache.AddOrUpdate(holder, new(Packed, Unpacked));
        return Unpacked;
    }
    /// <summary>Every compact point of <paramref name="d"/> in the blocks named by <paramref name="groups"/>.</summary>
    public static List<SurfacePoint> CompactPointsOf(Document d, IReadOnlyCollection<string> groups)
    {
        // Naming the "all points" group selects every holder. Survey points outside compact blocks
        // are never included here.
        var All_ = groups.Contains(AllName, StringComparer.OrdinalIgnoreCase); var Named = groups.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var Out = new List<SurfacePoint>();
        foreach (var Holder in d.ModelSpace.Entities.OfType<Insert>()) { var S = PointGroups.Summary(Holder); if (S is not null && (All_ || Named.Contains(S.Value.Name))) { Out.AddRange(CompactPoints(Holder)); } }
        return Out;
    }
    /// <summary>The packed form of <paramref name="points"/> and the sample of them that is drawn.</summary>
    public static (string Packed, List<Vector3d> Sample) PrepareCompact(IReadOnlyList<SurfacePoint> points)
    {
        LongWork.Step(string.Create(PointGroups.Culture, $"Empacotando {points.Count:N0} pontos…"));
        var Packed = TerrainPointPack.Pack(points);
        // The stride keeps the sample at or below MaxDrawn. For example, 120,000 points give
        // ceil(2.4) = 3, so indices 0, 3, 6, … are drawn, 40,000 points in all. 50,000 or fewer
        // give stride 1, and no points give an empty sample.
        var Stride = Math.Max(1, (int)Math.Ceiling(points.Count / (double)MaxDrawn));
        var Sample = new List<Vector3d>(points.Count / Stride + 1);
        for (var i = 0; i < points.Count; i += Stride) { Sample.Add(new(points[i].X, points[i].Y, points[i].Z)); }
        return (Packed, Sample);
    }

    /// <summary>
    /// Builds a compact block from data that PrepareCompact made. It creates the group layer if it
    /// is missing, makes a uniquely named block of Point entities at the sample coordinates, and
    /// places the holder at the origin so those coordinates stay as given. The count is written
    /// into the record as passed, and an empty description is stored as null.
    /// </summary>
    public static Insert CreateCompact(EditorSession s, Transaction tr, string name, string description, int count, string packed, IReadOnlyList<Vector3d> sample)
    {
        var Document = s.Document;
        var Survey = Document.Layers[GroupLayer];
        if (Survey is null)
        {
            // New group layers get colour index 2.
            var Layer = Survey = new(GroupLayer) { Color = CadColor.FromIndex(2) };
            Document.Layers.Add(Layer);
            // Registers removing and re-adding the new layer with the transaction, so the layer's
            // creation is tracked together with the block.
            tr.Record(() => Document.Layers.Remove(Layer), () => Document.Layers.Add(Layer));
        }
        // The name is the prefix plus the first 12 hex digits of a new Guid, which keeps block
        // names distinct between compact blocks.
        var Block = new BlockDefinition($"{BlockPrefix}{Guid.NewGuid().ToString("N")[..12]}") { Description = $"Pontos: {name}" };
        foreach (var P in sample) { Block.Entities.Add(new Point(Survey, P) { Handle = Document.AllocateHandle() }); }
        Subdivision2.ToolCatalog3.AddNamedItem(tr, Document.Blocks, Block);
        var Holder = new Insert(Survey, Block, Vector3d.Zero);
        Holder.SetAppData(RecordName, new JsonObject { ["name"] = name, ["description"] = description.Length > 0 ? description : null, ["points"] = count }.ToJsonString(AssistantJson.Options));
        Holder.SetAppData(PackRecord, packed);
        tr.Add(Holder, Document.ModelSpace);
        return Holder;
    }
    /// <summary>Replaces a compact block's points wholesale - the packed string, the drawn sample and the count together.</summary>
    public static void ReplaceCompact(EditorSession s, Transaction tr, Insert holder, IReadOnlyList<SurfacePoint> points)
    {
        var Document = s.Document;
        var (Packed, Sample) = PrepareCompact(points);
        // Each replacement makes a new block and keeps the old block's description, and the holder
        // is pointed at it below.
        var Block = new BlockDefinition($"{BlockPrefix}{Guid.NewGuid().ToString("N")[..12]}") { Description = holder.Block.Description };
        foreach (var P in Sample) { Block.Entities.Add(new Point(holder.Layer, P) { Handle = Document.AllocateHandle() }); }
        Subdivision2.ToolCatalog3.AddNamedItem(tr, Document.Blocks, Block);
        // Registered before any field changes, so the transaction sees the holder's prior block
        // and records.
        tr.Modify(holder, Document.ModelSpace);
        holder.Block = Block;
        holder.SetAppData(PackRecord, Packed);
        // Only the point count is rewritten; name and description stay. If the record is missing
        // or is not a JSON object, the count is left as it was.
        if (holder.GetAppData(RecordName) is { } Raw && JsonNode.Parse(Raw) is JsonObject Record) { Record["points"] = points.Count; holder.SetAppData(RecordName, Record.ToJsonString(AssistantJson.Options)); }
        // Seeds the cache with the points just packed, so the next CompactPoints call does not
        // unpack the string again.
        Remember(holder, points);
    }
    /// <summary>Records a compact block's points against its current pack string.</summary>
    public static void Remember(Insert holder, IReadOnlyList<SurfacePoint> points) { if (holder.GetAppData(PackRecord) is { } Packed) { UnpackCache.AddOrUpdate(holder, new(Packed, points)); } }
    /// <summary>
    /// Formats with pt-BR separators. For example, a compact group of 1,234 points shows its count
    /// as "1.234", adds "s" because the count is not 1, and adds " (tabela)". A hidden group also
    /// gets " (ocultos)".
    /// </summary>
    public static string Label(PointGroupInfo g) { return string.Create(Culture, $"{g.Name}{StringTable.GetString1043()}{g.Points:N0}{StringTable.GetString170()}{(g.Points == 1 ? "" : "s")}{(g.Compact ? " (tabela)" : "")}{(g.Hidden ? " (ocultos)" : "")}{StringTable.GetString922()}"); }
    public static List<Insert> Members(Document d, string name)
    {
        var All = string.Equals(name.Trim(), AllName, StringComparison.OrdinalIgnoreCase); var Out = new List<Insert>();
        // Each insert is first tried as a holder. Only inserts without a group record are read as
        // survey points, so a holder is never matched by a survey record.
        foreach (var Holder in d.ModelSpace.Entities.OfType<Insert>()) { var S = PointGroups.Summary(Holder); if (S is not null) { if (All || string.Equals(S.Value.Name, name.Trim(), StringComparison.OrdinalIgnoreCase)) { Out.Add(Holder); } } else { var P = PointSurvey.ParseRecord(Holder.GetAppData(PointSurvey.RecordName)); if (P is not null && (All || string.Equals(P.Group, name.Trim(), StringComparison.OrdinalIgnoreCase))) { Out.Add(Holder); } } }
        return Out;
    }
    /// <summary>Retargets a set of points to a group; an empty name takes them out of any group.</summary>
    public static int Assign(Transaction tr, IEnumerable<Insert> inserts, string group)
    {
        // The group name is trimmed, and the return value counts only the inserts actually
        // rewritten.
        var Wanted = group.Trim(); var Retargeted = 0;
        foreach (var Insert in inserts)
        {
            // Inserts without a survey record that parses to a JSON object are skipped, and
            // compact holders are among them.
            if (Insert.GetAppData(PointSurvey.RecordName) is not { } Raw || JsonNode.Parse(Raw) is not JsonObject Groups) { continue; }
            // An ordinal comparison, so a change in case alone still rewrites the record.
            if (string.Equals((string?)Groups[nameof(SurveyPoint.Group)] ?? string.Empty, Wanted, StringComparison.Ordinal)) { continue; }
            tr.Modify(Insert, null);
            // An empty target removes the group key entirely instead of storing an empty string.
            if (Wanted.Length > 0) { Groups[nameof(SurveyPoint.Group)] = Wanted; } else { Groups.Remove(nameof(SurveyPoint.Group)); }
            Insert.SetAppData(PointSurvey.RecordName, Groups.ToJsonString(AssistantJson.Options));
            Retargeted++;
        }
        return Retargeted;
    }
    /// <summary>Renames a group - its compact blocks, its points, and the point sources of the surfaces built from it.</summary>
    public static int Rename(EditorSession s, Transaction tr, string from, string to)
    {
        var Document = s.Document;
        var Changed = 0;
        foreach (var Insert in PointGroups.Members(Document, from))
        {
            var Raw = Insert.GetAppData(RecordName);
            if (Raw is not null && JsonNode.Parse(Raw) is JsonObject Record)
            {
                tr.Modify(Insert, Document.ModelSpace);
                Record["name"] = to.Trim();
                Insert.SetAppData(RecordName, Record.ToJsonString(AssistantJson.Options));
                Changed++;
                continue;
            }
            // Assign returns 0 when the point already has the target name, so such points are not
            // counted.
            Changed += Assign(tr, new[] { Insert }, to);
        }
        // Copied to a list first, so the surfaces can be edited while this loop runs.
        foreach (var Surface in TerrainSurfaces.All(Document).ToList())
        {
            if (Surface.Definition.Points is not { } Source || !Source.Groups.Contains(from, StringComparer.OrdinalIgnoreCase)) { continue; }
            tr.Modify(Surface.Insert, Document.ModelSpace);
            // Only entries matching the old name, case-insensitively, are replaced by the trimmed
            // new name; other groups in the source stay. Surfaces are not counted in the returned
            // total.
            var Groups = Source.Groups.Select(g => g.Equals(from, StringComparison.OrdinalIgnoreCase) ? to.Trim() : g).ToList();
            Surface.Insert.SetAppData(TerrainSurfaces.RecordName, (Surface.Definition with { Points = Source with { Groups = [.. Groups] } }).ToJson());
        }
        return Changed;
    }
    /// <summary>The number at the end of a point name, or null when the name has none or it is too long.</summary>
    public static long? NumberOf(string name)
    {
        var Text = (name ?? string.Empty).Trim();
        var Split = Text.Length;
        while (Split > 0 && char.IsAsciiDigit(Text[Split - 1])) { Split--; }
        // Reads the trailing digits, so "PT-0042" gives 42 and "12" gives 12. A name with no
        // trailing digit gives null, and so do more than 18 digits, which keeps the value within
        // long range.
        return Split >= Text.Length || Text.Length - Split > 18 ? null : long.Parse(Text[Split..], CultureInfo.InvariantCulture);
    }
    /// <summary>Parses "1-10, 15; 20:25" into ranges; any malformed entry empties the result.</summary>
    public static List<(long Low, long High)> ParseRanges(string text)
    {
        var Out = new List<(long Low, long High)>();
        // Entries are split on commas, semicolons and spaces, with empty entries dropped, so empty
        // text gives an empty list, the same result as malformed input.
        foreach (var Token in (text ?? string.Empty).Split([',', ';', ' '], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var Ends = Token.Split(['-', ':'], StringSplitOptions.TrimEntries);
            // NumberStyles.None rejects signs and inner spaces. For example, "-5" splits into an
            // empty end and "5", which fails to parse, and "1-2-3" has three ends; either one
            // empties the whole result.
            if (Ends.Length is < 1 or > 2 || !long.TryParse(Ends[0], NumberStyles.None, CultureInfo.InvariantCulture, out var Low)) { return []; }
            var High = Low;
            if (Ends.Length == 2 && !long.TryParse(Ends[1], NumberStyles.None, CultureInfo.InvariantCulture, out High)) { return []; }
            // Reversed ends are put in order, so "10-1" becomes (1, 10), and a single number N
            // becomes (N, N).
            Out.Add((Math.Min(Low, High), Math.Max(Low, High)));
        }
        return Out;
    }
    /// <summary>Hides or shows a group's points in one transaction.</summary>
    public static int SetVisible(EditorSession s, Transaction tr, string name, bool visible)
    {
        var Document = s.Document;
        var Changed = 0;
        foreach (var Insert in Members(Document, name))
        {
            // Inserts already in the requested state are skipped, so the count includes only the
            // inserts that changed.
            if (Insert.IsInvisible == !visible) { continue; }
            tr.Modify(Insert, Document.ModelSpace);
            Insert.IsInvisible = !visible;
            Changed++;
        }
        return Changed;
    }

    /// <summary>
    /// Pairs the pack string instance with its unpacked points; CompactPoints trusts an entry only
    /// while the holder still returns that same instance.
    /// </summary>
    sealed record CompactEntry(string Packed, IReadOnlyList<SurfacePoint> Points);
}
