using System.Globalization;
using Localization;
using JalteTia.Core.Entities;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Editor;
using JalteTia.Geo.Points;
using JalteTia.Geo.Sigef;

namespace JalteTia.Assistant.Engineering;

/// <summary>
/// Plans and applies the renumbering of the survey vertices bound to parcel polylines, with
/// session-wide default options that every
/// <see cref="VertexRenumber.For(Document, GeoState, string?, string?, int?)"/> call picks up
/// unless the caller overrides a specific field.
/// </summary>
public static class VertexRenumber
{
    /// <summary>Process-wide default options; consulted by <see cref="For(Document, GeoState, string?, string?, int?)"/>.</summary>
    public static VertexRenumberOptions Defaults { get; set; } = new();

    /// <summary>
    /// Resolve the renumbering options for a document. The credential resolves, first non-blank
    /// wins: the explicit <paramref name="credential"/> argument → the polyline's committed
    /// <see cref="GeoSettings.Credential"/> → the document's project property → the default
    /// credential → the dominant credential of the existing point names → empty. The separator
    /// and digit count likewise resolve argument → committed setting → default, so a parcel keeps
    /// its own numbering convention across runs.
    /// </summary>
    public static VertexRenumberOptions For(Document d, GeoState state, string? credential = null, string? separator = null, int? digits = null)
    {
        // The dominant credential of existing names is consulted only when all four sources are
        // null or blank.
        string? cred = new[] { credential, state.Settings.Credential, d.Settings.Project[PropertyName.DDocumento], Defaults.Credential }
                           .FirstOrDefault(c => !string.IsNullOrWhiteSpace(c))
                       ?? DominantCredential(PointSurvey.Points(d).Select(p => p.Item2.Name))
                       ?? string.Empty;
        // The with-expression keeps every other default field, such as Start and ContinueFromMax.
        return Defaults with { Credential = cred, Separator = separator ?? state.Settings.Separator ?? Defaults.Separator, Digits = digits ?? (int?)state.Settings.Padding ?? Defaults.Digits };
    }

    /// <summary>
    /// Plan the renaming of the <see cref="GeoState.Vertices"/> bound to parcel <paramref name="state"/>
    /// — a thin wrapper over the multi-state overload for callers that scope the renumbering to one parcel.
    /// </summary>
    public static VertexRenumberPlan Plan(Document d, GeoState state, VertexRenumberOptions options)
        => Plan(d, new[] { state }, options);

    /// <summary>
    /// The polylines in scope for a renumbering: with <paramref name="activeOnly"/> just the active
    /// parcel, otherwise every included parcel on the drawing plus the active one, in drawing order.
    /// </summary>
    public static List<GeoState> Scope(Document d, GeoState active, bool activeOnly)
        => activeOnly
            ? new List<GeoState> { active }
            : GeoGlebas.All(d).Where(g => g.Included || g.Polyline == active.Polyline).Select(g => g.Polyline == active.Polyline ? active : g.State).ToList();

    /// <summary>
    /// Plan the renaming of the <see cref="GeoState.Vertices"/> bound to every parcel in
    /// <paramref name="states"/>. Each vertex type advances its own counter, across all the states
    /// in scope, and a vertex shared by several polylines is named only once. Reference vertices
    /// keep their names. Pure: nothing is modified — the caller reviews the plan and
    /// <see cref="Apply(EditorSession, Transaction, IReadOnlyList{GeoState}, VertexRenumberPlan)"/>
    /// commits it.
    /// </summary>
    /// <remarks>
    /// Throws <see cref="InvalidOperationException"/> when <see cref="VertexRenumberOptions.Credential"/>
    /// isn't a known credential, when the separator isn't the field delimiter, or when
    /// <see cref="VertexRenumberOptions.Digits"/> is out of range. A candidate name that already
    /// names a point outside the renumbered set is skipped, so the two can't collide.
    /// </remarks>
    public static VertexRenumberPlan Plan(Document d, IReadOnlyList<GeoState> states, VertexRenumberOptions options)
    {
        SigefVertexParams p = SigefModel.Default.Vertex;
        // The credential is normalized before the catalog check and before the ordinal comparison
        // with parsed codes.
        string cred = options.Credential.Trim().ToUpperInvariant();
        if (!SigefCatalog.IsCredential(cred))
            throw new InvalidOperationException($"not an INCRA credential: {options.Credential}");
        if (options.Separator.Length > 0 && options.Separator != p.SepField)
            throw new InvalidOperationException($"o separador {options.Separator} colapsaria com o delimitador de campo {p.SepField} da sigla");
        if (options.Digits < 1 || options.Digits > p.NumCharSeq)
            throw new InvalidOperationException($"digits must be between 1 and {p.NumCharSeq}");

        // names of the survey points outside the renumbered set stay reserved
        var ownVxs = states.SelectMany(s => s.Vertices).Where(v => v.Insert is not null && v.Point is not null).Select(v => v.Insert!).ToHashSet();
        // Points in the renumbered set are left out, so their current names are free again. A
        // vertex may get its own name back, which is counted in alreadyLen rather than planned as
        // a rename.
        var existing = PointSurvey.Points(d).Where(x => !ownVxs.Contains(x.Item1)).Select(x => x.Item2.Name).ToList();
        // Collisions are checked case-insensitively, so names that differ only in letter case
        // still count as taken.
        var used = new HashSet<string>(existing, StringComparer.OrdinalIgnoreCase);
        var next = new Dictionary<SigefVertexType, int>();
        // per-type counter start: the explicit override wins over the preset. Continuation raises
        // the start past the highest existing number on the drawing for this credential and type
        foreach (var t in new[] { SigefVertexType.Monument, SigefVertexType.Point, SigefVertexType.Virtual })
        {
            int start = options.Start.TryGetValue(t, out int o) ? o : SigefCatalog.PresetStarts[t];
            if (options.ContinueFromMax)
            {
                // Only names outside the renumbered set feed continuation, so the set's own old
                // numbers never push the start up.
                var nums = existing.Select(SigefCatalog.ParseCode).OfType<SigefVertexCode>()
                    .Where(c => c.Type == t && string.Equals(c.Credential, cred, StringComparison.Ordinal)).Select(c => c.Number).ToList();
                // Only codes with this credential and type count. If the highest existing number
                // is 12, numbering starts at 13, replacing an explicit override too.
                if (nums.Count > 0) start = nums.Max() + 1;
            }
            // A start of zero or below begins at 1.
            next[t] = Math.Max(1, start);
        }

        var renames = new List<VertexRename>();
        var skipped = new List<string>();
        int alreadyLen = 0;
        // the same Insert can reach this loop once per polyline it is bound to
        var seen = new HashSet<Insert>();
        int maxNumLen = 0;
        foreach (GeoVertex v in states.SelectMany(s => s.Vertices))
        {
            if (v.Insert is not Insert vx || v.Point is not SurveyPoint sp) continue;
            // A vertex shared by several polylines is numbered only once, by the first state in
            // scope that reaches it, so the order of states decides which number it gets.
            if (!seen.Add(vx)) continue;
            // Vertices of unknown type keep their name, and that name is reserved so that no
            // generated name can take it.
            if (sp.VertexType == SigefVertexType.Unknown) { skipped.Add(sp.Name); used.Add(sp.Name); continue; }
            string name;
            int n;
            do
            {
                // The counter advances even when the composed name is reserved. If number 3
                // composes to a name already in use, this vertex gets 4 and 3 stays unused, so the
                // sequence can have gaps.
                n = next[sp.VertexType]++;
                name = SigefCatalog.ComposeId(cred, sp.VertexType, n, options.Digits, options.Separator);
            } while (used.Contains(name));
            // The new name is reserved so that no later vertex in this run can be given it.
            used.Add(name);
            // This is the width of the unpadded number. With n = 1000 and Digits = 3 the width is
            // 4, which raises the padding warning below.
            maxNumLen = Math.Max(maxNumLen, n.ToString(CultureInfo.InvariantCulture).Length);
            if (string.Equals(name, sp.Name, StringComparison.Ordinal)) alreadyLen++;
            else renames.Add(new VertexRename(vx, sp.Name, name, sp.VertexType));
        }

        var warns = new List<string>();
        if (options.Separator.Length == 0)
            warns.Add("sem separador: a sigla e o número ficariam sem o delimitador " + p.SepField + " entre eles — use um separador");
        if (maxNumLen > options.Digits)
            warns.Add(maxNumLen <= p.NumCharSeq
                ? $"o maior número excede o preenchimento de {options.Digits} dígitos — aumente o número de dígitos para manter os nomes ordenados"
                : $"o maior número excede os {p.NumCharSeq} dígitos do formato SIGEF — a sequência excede a coluna");
        if (skipped.Count > 0)
            warns.Add($"{skipped.Count} vértice(s) virtual(is) não renomeado(s) como COD_DE_V (sequência separada) - use -COD_DE_V para gravar como vpp_inaccessible_feature");
        if (states.Count > 1)
        {
            // Distinct within each state stops a vertex repeated in one polyline from counting as
            // shared. Only Inserts found in more than one state are counted.
            int shared = states.SelectMany(s => s.Vertices.Select(v => v.Insert).OfType<Insert>().Distinct()).GroupBy(x => x).Count(g => g.Count() > 1);
            // Inserted at the front so the multi-polyline notice comes first.
            warns.Insert(0, $"{states.Count} polilíneas no desenho - os nomes são numerados em uma sequência única e contínua"
                + (shared <= 0 ? StringTable.GetString165() : $"{StringTable.GetString208()}{shared} vértice(s) compartilhado(s) nomeado(s) uma vez"));
        }

        // The plan carries the normalized credential, so Apply stores the same form that composed
        // the names.
        return new VertexRenumberPlan(renames, skipped, alreadyLen, options with { Credential = cred }, warns);
    }

    /// <summary>
    /// Commit a renumbering <paramref name="plan"/> onto parcel <paramref name="state"/>. Returns the
    /// count of renamed vertices.
    /// </summary>
    public static int Apply(EditorSession s, Transaction tr, GeoState state, VertexRenumberPlan plan)
        => Apply(s, tr, new[] { state }, plan);

    /// <summary>
    /// Commit a renumbering <paramref name="plan"/> onto every polyline in <paramref name="states"/>
    /// — renames the planned vertices, then updates the numbering settings of each polyline so a
    /// reopen reads the new names with the same credential / separator / padding they were
    /// generated with. Returns the count of renamed vertices.
    /// </summary>
    public static int Apply(EditorSession s, Transaction tr, IReadOnlyList<GeoState> states, VertexRenumberPlan plan)
    {
        // The update call is skipped when nothing changes, but numbering settings are still
        // written for every polyline.
        int applied = plan.Renames.Count == 0 ? 0 : PointSurvey.Update(s, tr, plan.Renames.Select(r => new PointEdit(r.Insert, r.To)).ToList()).Updated;
        foreach (GeoState st in states)
            GeoPerimeter.SetNumbering(s, tr, GeoPerimeter.Read(s.Document, st.Polyline) ?? st, plan.Options.Credential, plan.Options.Digits, plan.Options.Separator);
        return applied;
    }

    /// <summary>The <c>OLD → NEW</c> line shown for a rename before it is applied.</summary>
    public static string Preview(VertexRename r) => r.From + " → " + r.To;

    /// <summary>
    /// The credential carried by the most of <paramref name="names"/> that parse as vertex codes.
    /// Returns <c>null</c> when no name parses.
    /// </summary>
    public static string? DominantCredential(IEnumerable<string> names)
        => names.Select(SigefCatalog.ParseCode).OfType<SigefVertexCode>()
            .GroupBy(c => c.Credential, StringComparer.Ordinal)
            .OrderByDescending(g => g.Count())
            .Select(g => g.Key)
            .FirstOrDefault();
}
