/*
 * Runs the REURB validation over the active document and returns a JSON report with lot and
 * public-area counts, the split between error issues and the remaining issues, a capped issue list
 * and the detailed area table. The partial class also keeps static key sets and readers for
 * optional arguments. Each reader trims the raw string and falls back when it is absent, and the
 * option variants reject any value outside a closed option list. DelegateCache exposes small
 * projections and predicates as instance methods, which LINQ calls here receive as method groups.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Localization;
using JalteTia.Assistant.Engineering.Reurb;
using JalteTia.Assistant.Mcp;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Editor.Lots;

namespace Subdivision2;

internal static partial class ReurbToolHandlers
{
    /// <summary>
    /// Builds the context from the document and runs Check once, so every count and list in the
    /// reply comes from the same issue list.
    /// </summary>
    private static Task<ToolOutcome> ExecuteReurbCheck(ToolContext ctx)
    {
        var context = ReurbContext.Of(ctx.Document);
        List<ReurbIssue> issues = context.Check();
        // The limit argument defaults to 60 and is clamped to 1..500, so 0 becomes 1 and 1000
        // becomes 500. It trims only the issue array, not the counts.
        int limit = Math.Clamp(ctx.Args.Int(StringTable.adN(), 60), 1, 500);
        // Errors are counted over the full issue list before the cap is applied. With 80 issues, 5
        // errors and a limit of 60, the reply still reports 5 and 75.
        int errors = issues.Count(DelegateCache.Default.IssueHasError);
        // The summary text and the two numeric fields both use errors and issues.Count - errors,
        // so the sentence and the numbers always agree.
        var json = new JsonObject
        {
            [StringTable.Rc()] = ReurbText.Lots(context.Lots.Count) + StringTable.GetString205()
                + ReurbText.PublicAreas(context.Areas.Count) + StringTable.GetString167()
                + ReurbText.Issues(errors, issues.Count - errors) + StringTable.GetString165(),
            [StringTable.yj()] = errors,
            [StringTable.agC()] = issues.Count - errors,
            [StringTable.TZ()] = new JsonArray(issues.Take(limit).Select(DelegateCache.Default.IssueToJson).ToArray()),
            [StringTable.aEY()] = new JsonArray(context.AreaTable(true).Select(DelegateCache.Default.AreaRowDetailToJson).ToArray())
        };
        // Nothing is awaited, so the outcome is wrapped in an already completed task.
        return Task.FromResult(ToolOutcome.Json(json));
    }

    private static readonly System.Globalization.CultureInfo InvariantCulture = System.Globalization.CultureInfo.InvariantCulture;
    /// <summary>
    /// Uses the default string comparer, so membership is case-sensitive. GetString36 is in this
    /// set and in ExcludedKeysB.
    /// </summary>
    private static readonly System.Collections.Generic.HashSet<string> ExcludedKeysA = new System.Collections.Generic.HashSet<string>(new[] { StringTable.aET(), StringTable.aAZ(), StringTable.aEw(), StringTable.aEX(), StringTable.GetString32(), StringTable.aEY(), StringTable.GetString36(), StringTable.aEZ(), StringTable.pG(), StringTable.aeA(), StringTable.aEt(), StringTable.aEz(), StringTable.aea(), StringTable.aEu(), StringTable.aEx(), StringTable.aEV() });
    private static readonly System.Collections.Generic.HashSet<string> ExcludedKeysB = new System.Collections.Generic.HashSet<string>(new[] { StringTable.aeK(), StringTable.aek(), StringTable.aee(), StringTable.aeL(), StringTable.ael(), StringTable.aeM(), StringTable.GetString36(), StringTable.aem(), StringTable.lx(), StringTable.aeN(), StringTable.aeO(), StringTable.aeo() });
    /// <summary>
    /// Both sets are built once at type initialization and shared by every call.
    /// </summary>
    private static readonly System.Collections.Generic.HashSet<string> AllowedKeys = new System.Collections.Generic.HashSet<string>(new[] { StringTable.lT(), StringTable.kI(), StringTable.aGK(), StringTable.aGk(), StringTable.aeZ(), StringTable.GetString33(), StringTable.aGL(), StringTable.aGl(), StringTable.aGM(), StringTable.aGm(), StringTable.lR(), StringTable.aGN(), StringTable.aGn(), StringTable.aGO(), StringTable.aGo(), StringTable.aGP(), StringTable.aGp(), StringTable.aGQ(), StringTable.aGq(), StringTable.aGR(), StringTable.aGr(), StringTable.aGS(), StringTable.aek(), StringTable.aGs(), StringTable.wO(), StringTable.afZ(), StringTable.aGt(), StringTable.aGU(), StringTable.aGu(), StringTable.aGX(), StringTable.aGY(), StringTable.aGT(), StringTable.aGV(), StringTable.aGv(), StringTable.aGw(), StringTable.aGW(), StringTable.afF(), StringTable.aff() });
    /// <summary>
    /// Static initializers run in textual order, so this array must stay above
    /// DefaultDocumentKinds. If it were moved below, the filter would run on null.
    /// </summary>
    private static readonly string[] RequiredKeyNames = new[] { StringTable.afX(), StringTable.afx(), StringTable.GetString39(), StringTable.aEW(), StringTable.afY(), StringTable.afy(), StringTable.afZ(), StringTable.aEY(), StringTable.tU() };
    /// <summary>
    /// Keeps RequiredKeyNames in its order and drops the entries that IsNotTitleKey rejects.
    /// </summary>
    private static readonly string[] DefaultDocumentKinds = RequiredKeyNames.Where(DelegateCache.Default.IsNotTitleKey).ToArray();
    /// <summary>Optional string arg, trimmed, falling back to <paramref name="fallback"/>.</summary>
    private static string ReadOptionalText(string name, string fallback, ref ArgsHolder holder) => holder.Args.OptionalString(name)?.Trim() ?? fallback;

    /// <summary>Optional arg validated against a closed option list.</summary>
    private static string ReadOptionValue(string name, System.Collections.Generic.IReadOnlyList<JalteTia.Assistant.Engineering.Reurb.ReurbOption> options, string fallback, ref ArgsHolder holder)
    {
        // The matcher holds the trimmed value so that its method can be handed to Any. It stays
        // null only when the argument is absent.
        var matcher = new OptionKeyMatcher2(); matcher.OptionKeyTarget = holder.Args.OptionalString(name)?.Trim();
        // A value that is present but only whitespace trims to an empty string rather than null,
        // so it goes on to validation instead of taking the fallback.
        if (matcher.OptionKeyTarget is null) return fallback;
        // When nothing matches, the error message lists every accepted option key, joined by the
        // same separator the summary text uses.
        if (!options.Any(matcher.MatchesOptionKey))
            throw new ToolArgumentException(StringTable.agc() + name + StringTable.agD()
                + string.Join(StringTable.GetString205(), options.Select(DelegateCache.Default.OptionKey)) + StringTable.GetString165());
        // Returns the trimmed input as the caller gave it, not a value taken from the matched
        // option.
        return matcher.OptionKeyTarget;
    }

    /// <summary>Person as JSON: short name, masked CPF and, when a CPF is present, its validity.</summary>
    internal static System.Text.Json.Nodes.JsonObject MaskPersonJson(JalteTia.Assistant.Engineering.Reurb.ReurbPerson person) => new()
    {
        [StringTable.lT()] = JalteTia.Assistant.Engineering.Reurb.ReurbPrivacy.ShortName(person.Name),
        [StringTable.lJ()] = JalteTia.Assistant.Engineering.Reurb.ReurbPrivacy.MaskCpf(person.Cpf),
        [StringTable.agd()] = person.Cpf.Length == 0 ? (JsonNode?)null : JalteTia.Assistant.Engineering.Reurb.ReurbPrivacy.CpfValid(person.Cpf)
    };

    /// <summary>
    /// Same as ReadOptionalText, but reads from an ArgsBox instead of an ArgsHolder.
    /// </summary>
    private static string ReadOptionalTextFromSource(string name, string fallback, ref ArgsBox box) => box.Arguments.OptionalString(name)?.Trim() ?? fallback;

    /// <summary>Optional arg validated against a closed option list.</summary>
    private static string ReadOptionValueFromSource(string name, System.Collections.Generic.IReadOnlyList<JalteTia.Assistant.Engineering.Reurb.ReurbOption> options, string fallback, ref ArgsBox box)
    {
        // Twin of ReadOptionValue that uses OptionKeyMatcher, and OptionName in the error text
        // instead of OptionKey.
        var matcher = new OptionKeyMatcher(); matcher.ExpectedKey = box.Arguments.OptionalString(name)?.Trim();
        if (matcher.ExpectedKey is null) return fallback;
        if (!options.Any(matcher.KeyEquals))
            throw new ToolArgumentException(StringTable.agc() + name + StringTable.agD()
                + string.Join(StringTable.GetString205(), options.Select(DelegateCache.Default.OptionName)) + StringTable.GetString165());
        return matcher.ExpectedKey;
    }

    [Serializable]
    private sealed partial class DelegateCache
    {
        /// <summary>
        /// The single shared instance whose methods are passed as delegates throughout the class.
        /// </summary>
        public static readonly DelegateCache Default = new DelegateCache();

        /// <summary>
        /// Maps the name argument to a text by comparing it against each key in turn. The first
        /// equal key wins, and any name that matches none gets the final default.
        /// </summary>
        internal string ResolveArgName(ToolArgs args) => ReadOptionalName(args) switch
        {
            var name when name == StringTable.aET() => StringTable.cJW(),
            var name when name == StringTable.aEU() => StringTable.cJw(),
            var name when name == StringTable.aAZ() => StringTable.cJX(),
            var name when name == StringTable.aEw() => StringTable.cJx(),
            var name when name == StringTable.aAz() => StringTable.cJY(),
            var name when name == StringTable.aEX() => StringTable.cJy(),
            var name when name == StringTable.GetString32() => StringTable.cJZ(),
            var name when name == StringTable.aEY() => StringTable.cJz(),
            var name when name == StringTable.GetString36() => StringTable.cjA(),
            var name when name == StringTable.aEy() => StringTable.cja(),
            var name when name == StringTable.aEZ() => StringTable.cjB(),
            var name when name == StringTable.pG() => StringTable.cjb(),
            var name when name == StringTable.lx() => StringTable.cjC(),
            var name when name == StringTable.aeA() => StringTable.cjc(),
            var name when name == StringTable.aEt() => StringTable.cjD(),
            var name when name == StringTable.aEW() => StringTable.cjd(),
            var name when name == StringTable.aEz() => StringTable.cjE(),
            var name when name == StringTable.aea() => StringTable.cje(),
            var name when name == StringTable.aEu() => StringTable.cjF(),
            var name when name == StringTable.aEx() => StringTable.cjf(),
            var name when name == StringTable.aEV() => StringTable.cjG(),
            var name when name == StringTable.aEv() => StringTable.cjg(),
            _ => StringTable.cjH()
        };

        /// <summary>
        /// True when the name argument is not one of the keys in ExcludedKeysA.
        /// </summary>
        internal bool IsNotExcludedArg(ToolArgs args) => !ExcludedKeysA.Contains(ReadOptionalName(args));

        /// <summary>
        /// The full form of a side: index, name, neighbor, the auto flag, a readable status label
        /// and the confrontant id.
        /// </summary>
        internal JsonNode SideToJsonFull(ReurbSide side) => new JsonObject
        {
            [StringTable.buZ()] = side.Index,
            [StringTable.lT()] = side.Name,
            [StringTable.MF()] = side.Neighbor,
            [StringTable.cFd()] = side.Auto,
            [StringTable.kJ()] = ReurbConfrontantPhrases.StatusLabel(side.Status),
            [StringTable.lO()] = side.ConfrontantId
        };

        /// <summary>
        /// The compact form keeps only index, neighbor and status label, and drops name, auto and
        /// confrontant id.
        /// </summary>
        internal JsonNode SideToJsonCompact(ReurbSide side) => new JsonObject
        {
            [StringTable.buZ()] = side.Index,
            [StringTable.MF()] = side.Neighbor,
            [StringTable.kJ()] = ReurbConfrontantPhrases.StatusLabel(side.Status)
        };

        /// <summary>
        /// Converts the lot's polyline with LotOutline.FromPolyline, passing a fixed 0.01 as its
        /// second argument.
        /// </summary>
        internal LotOutline LotToOutlineShape(ReurbLot lot) => LotOutline.FromPolyline(lot.Polyline, 0.01);

        /// <summary>
        /// Returns the length of the text part, so tuples can be ranked by how long their string
        /// is.
        /// </summary>
        internal int TupleTextLength((int, string) item) => item.Item2.Length;

        internal string OccupantCount(KeyValuePair<string, JsonNode> pair) => pair.Key;

        internal bool IsNotExcludedKeyB(string key) => !ExcludedKeysB.Contains(key);

        internal string OptionKey(ReurbOption option) => option.Key;

        internal string PairKeyAlt(KeyValuePair<string, JsonNode> pair) => pair.Key;

        /// <summary>
        /// Returns false for exactly five keys and true for every other key.
        /// </summary>
        internal bool IsNotSpecialKey(string key)
        {
            bool special = key == StringTable.GetString36() || key == StringTable.aeZ() || key == StringTable.GetString33()
                || key == StringTable.GetString40() || key == StringTable.Qr();
            return !special;
        }

        internal string OptionKeyAlt(ReurbOption option) => option.Key;

        internal string PairKeyB(KeyValuePair<string, JsonNode> pair) => pair.Key;

        /// <summary>
        /// Returns false for exactly six keys and true for every other key.
        /// </summary>
        internal bool IsNotStreetKey(string key)
        {
            bool street = key == StringTable.ln() || key == StringTable.lT() || key == StringTable.aFd()
                || key == StringTable.pN() || key == StringTable.aFF() || key == StringTable.Wp();
            return !street;
        }

        internal string OptionKeyB(ReurbOption option) => option.Key;

        internal string OptionKeyC(ReurbOption option) => option.Key;

        /// <summary>
        /// Uses the implicit string-to-JsonNode conversion, which gives a JSON string value and
        /// null for a null string.
        /// </summary>
        internal JsonNode StringToJsonNode(string text) => text;

        /// <summary>
        /// A bulge of zero marks a straight segment. The 1e-09 tolerance absorbs rounding, so a
        /// bulge of 1e-12 counts as straight and 0.5 counts as an arc.
        /// </summary>
        internal bool IsStraightVertex(PolylineVertex vertex) => Math.Abs(vertex.Bulge) < 1e-09;

        internal Vector3d VertexLocation(PolylineVertex vertex) => vertex.Location;

        /// <summary>
        /// Returns the number of segments in the via.
        /// </summary>
        internal int ViaSegmentCount(ReurbVia via) => via.Segments.Count;

        /// <summary>
        /// Returns the Generated flag stored on the area's data.
        /// </summary>
        internal bool AreaIsGenerated(ReurbArea area) => area.Data.Generated;

        internal string AreaDrawing(ReurbArea area) => area.Data.Drawing;

        /// <summary>
        /// Filters out both null and empty strings, while whitespace-only strings pass through.
        /// </summary>
        internal bool IsNotNullOrEmpty(string text) => !string.IsNullOrEmpty(text);
    }
}
