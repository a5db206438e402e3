/*
 * Supplies the small projections, predicates and key selectors that the Reurb tool handlers pass
 * as delegates, plus state classes whose public fields are set before their methods are handed
 * off. The DelegateCache serializers turn domain records into JsonObject nodes keyed by
 * string-table entries, rounding areas, lengths and widths to 2 decimals and coordinates to 3. The
 * state classes read only their own fields, so those fields must be filled before the methods that
 * read them run; a null field shows up as a NullReferenceException at call time.
 */
using System.Linq;
using System.Text.Json.Nodes;
using Localization;
using JalteTia.Assistant.Engineering.Reurb;
using JalteTia.Assistant.Mcp;
using JalteTia.Core.Entities;
using JalteTia.Editor.Lots;

namespace Subdivision2;

internal static partial class ReurbToolHandlers
{
    private sealed partial class DelegateCache
    {
        /// <summary>
        /// A manual crossing puts a fixed string-table text in the reason slot instead of
        /// Data.Reason, so its stored reason is not emitted. Position is rounded to 3 decimals,
        /// e.g. (12.34567, 8.9) gives [12.346, 8.9].
        /// </summary>
        internal JsonNode CrossingToJson(ReurbCrossing m) => new JsonObject
        {
            [StringTable.GetString1046()]    = FormatHandle(m.Polyline.Handle),
            [StringTable.GetString1234()]    = m.Title,
            [StringTable.GetString3164()]    = new JsonArray(m.NameA, m.NameB),
            [StringTable.ResolveText10892()] = m.OwnerName,
            [StringTable.GetString1416()]    = m.Data.Manual ? StringTable.GetString14523() : m.Data.Reason,
            [StringTable.GetString4610()]    = m.Data.Manual,
            [StringTable.GetString14524()]   = m.Own,
            [StringTable.GetString2572()]    = Math.Round(m.Area, 2),
            [StringTable.GetString432()]     = new JsonArray(Math.Round(m.At.X, 3), Math.Round(m.At.Y, 3))
        };

        internal bool IsGeneratedArea(ReurbArea m) => m.Data.Generated;

        /// <summary>
        /// Math.Round defaults to round-half-to-even, so an area of exactly 0.125 is written as
        /// 0.12, not 0.13.
        /// </summary>
        internal JsonNode VoidToJson(ReurbVoid m) => new JsonObject
        {
            [StringTable.GetString2572()] = Math.Round(m.Area, 2),
            [StringTable.GetString432()]  = new JsonArray(Math.Round(m.At.X, 3), Math.Round(m.At.Y, 3))
        };

        /// <summary>
        /// Only the formatted polyline handle is returned, so callers get the area's identity
        /// without any of its data.
        /// </summary>
        internal JsonNode AreaHandleToJson(ReurbArea m) => FormatHandle(m.Polyline.Handle);

        internal JsonNode SuggestionToJson(ReurbStreetSuggestion m) => new JsonObject
        {
            [StringTable.GetString244()] = new JsonArray(FormatHandle(m.A), FormatHandle(m.B)),
            [StringTable.GetString435()] = m.Text
        };

        /// <summary>
        /// Relies on the implicit string-to-JsonNode conversion, under which a null string becomes
        /// a null node rather than a JSON string.
        /// </summary>
        internal JsonNode StringToJsonNode2(string m) => m;

        internal string PairKey(KeyValuePair<string, JsonNode> m) => m.Key;

        /// <summary>
        /// String == is ordinal and case-sensitive, so a key differing only in case from one of the
        /// five reserved keys counts as not reserved.
        /// </summary>
        internal bool IsNotReservedKey(string m) =>
            !(m == StringTable.GetString1234() || m == StringTable.GetString433() || m == StringTable.GetString3231() ||
              m == StringTable.GetString3234() || m == StringTable.GetString3258());

        internal string OptionKey2(ReurbOption m) => m.Key;

        internal JsonNode StreetToJson(ReurbStreetFinder.Street m) => new JsonObject
        {
            [StringTable.GetString1234()]  = m.Data.Name,
            [StringTable.GetString14525()] = m.Data.Provisional,
            [StringTable.GetString3088()]  = Math.Round(m.Length, 2),
            [StringTable.GetString1102()]  = Math.Round(m.MeanWidth, 2),
            [StringTable.GetString14526()] = m.DeadEnd
        };

        internal bool IsStreetProvisional(ReurbStreetFinder.Street m) => m.Data.Provisional;

        internal JsonNode WrapString(string m) => m;

        /// <summary>
        /// Every other entity type is rejected, including Polyline subclasses that are not exactly
        /// matched by the pattern.
        /// </summary>
        internal bool IsSupportedEntity(Entity m) =>
            m is Line or Polyline or Arc;

        /// <summary>
        /// True when the entity carries any of three app-data entries, or is a polyline that
        /// LotRecord.Of resolves. The polyline test runs only if all three lookups return null.
        /// </summary>
        internal bool IsUnmarkedLotPolyline(Entity m) =>
            m.GetAppData(StringTable.GetString3206()) != null || m.GetAppData(StringTable.GetString11356()) != null ||
            m.GetAppData(StringTable.GetString10175()) != null ||
            (m is Polyline pl && LotRecord.Of(pl) != null);

        /// <summary>
        /// The null-forgiving Value throws InvalidOperationException for a sidewalk without a
        /// width, so callers must filter those out first.
        /// </summary>
        internal double SidewalkWidth(ReurbSidewalk sidewalk) => sidewalk.Width!.Value;

        internal double SidewalkWidthChecked(ReurbSidewalk sidewalk) => sidewalk.Width!.Value;

        /// <summary>
        /// A missing width becomes double.MaxValue, so such a sidewalk sorts last in ascending
        /// order and never wins a minimum comparison.
        /// </summary>
        internal double SidewalkWidthOrDefault(ReurbSidewalk sidewalk) => sidewalk.Width ?? double.MaxValue;

        internal JsonNode AreaRowToJson(ReurbAreaRow m) => new JsonObject
        {
            [StringTable.GetString14527()] = m.Label,
            [StringTable.GetString2572()]  = Math.Round(m.Area, 2)
        };

        /// <summary>
        /// The CPF is always passed through ReurbPrivacy.MaskCpf before output. Titles are copied
        /// into a new array through TitleToNode.
        /// </summary>
        internal JsonNode CpfRepeatToJson(ReurbCpfRepeat m) => new JsonObject
        {
            [StringTable.GetString1214()] = ReurbPrivacy.MaskCpf(m.Cpf),
            [StringTable.GetString2755()] = new JsonArray([.. m.Titles.Select(TitleToNode)])
        };

        internal JsonNode TitleToNode(string m) => m;

        internal int OccupantCount(KeyValuePair<string, List<ReurbOccupant>> m) => m.Value.Count;

        /// <summary>
        /// Only the file name is kept, e.g. "dir/plan.dwg" becomes "plan.dwg".
        /// </summary>
        internal JsonNode FileNameOf(string m) => Path.GetFileName(m);

        /// <summary>
        /// A null node yields an empty string. A node that does not hold a string makes GetValue
        /// throw.
        /// </summary>
        internal string NodeToString(JsonNode? m) => m?.GetValue<string>() ?? string.Empty;

        internal bool IsExcludedKey(string m) => m == StringTable.GetString7701() || m == StringTable.GetString10420() || m == StringTable.GetString3169() || m == StringTable.GetString10368();

        /// <summary>
        /// RequiredKeyNames is searched as a span with ordinal equality. The method is true only
        /// for keys absent from that list.
        /// </summary>
        internal bool IsNotListed(string m) => !((ReadOnlySpan<string>)RequiredKeyNames).Contains(m);

        internal bool LotIsPresent(ReurbLot m) => m != null;

        internal ulong LotHandle(ReurbLot m) => m.Polyline.Handle;

        internal ulong LotPolylineHandle(ReurbLot m) => m.Polyline.Handle;

        internal bool IssueIsError(ReurbIssue m) => m.Error;

        internal JsonNode KeyToNode(string m) => m;

        /// <summary>
        /// Requires an outline built at a 0.01 tolerance, no existing store lot and no app data
        /// under one key. The outline build runs first, so the store lookup is skipped for
        /// polylines that do not form an outline.
        /// </summary>
        internal bool IsFreeOutline(Polyline m) => LotOutline.FromPolyline(m, 0.01) != null &&
            ReurbStore.LotOf(m) == null && m.GetAppData(StringTable.GetString3206()) == null;

        internal string NodePairKey(KeyValuePair<string, JsonNode> m) => m.Key;

        internal bool IsNotInCvnSet(string m) => !AllowedKeys.Contains(m);

        internal string OptionName(ReurbOption m) => m.Key;

        /// <summary>
        /// Used with HasText, so "  " trims to "" and is then rejected.
        /// </summary>
        internal string TrimText(string m) => m.Trim();

        internal bool HasText(string m) => m.Length > 0;

        internal string OptionKeyOf(ReurbOption m) => m.Key;

        internal JsonNode TextToNode(string m) => m;

        /// <summary>
        /// East and North are written unrounded, unlike the coordinates in the other serializers.
        /// </summary>
        internal JsonNode EquipmentToJson(ReurbEquipment m) => new JsonObject
        {
            [StringTable.GetString1224()] = m.Title,
            [StringTable.GetString1223()] = m.Kind,
            [StringTable.GetString1234()] = m.Name,
            [StringTable.GetString2608()] = m.Description,
            [StringTable.GetString2183()] = m.East,
            [StringTable.GetString46()]   = m.North
        };

        internal bool IssueHasError(ReurbIssue m) => m.Error;

        /// <summary>
        /// A handle of 0 is emitted as JSON null rather than a formatted zero handle.
        /// </summary>
        internal JsonNode IssueToJson(ReurbIssue m) => new JsonObject
        {
            [StringTable.GetString1223()] = m.Kind,
            [StringTable.GetString201()]  = m.Error,
            [StringTable.GetString435()]  = m.Text,
            [StringTable.GetString1046()] = m.Handle == 0 ? null : FormatHandle(m.Handle),
            [StringTable.GetString432()]  = new JsonArray(Math.Round(m.At.X, 3), Math.Round(m.At.Y, 3))
        };

        internal JsonNode AreaRowDetailToJson(ReurbAreaRow m) => new JsonObject
        {
            [StringTable.GetString3077()]  = m.Group,
            [StringTable.GetString14527()] = m.Label,
            [StringTable.GetString3031()]  = m.Level,
            [StringTable.GetString1994()]  = m.Count,
            [StringTable.GetString2572()]  = Math.Round(m.Area, 2),
            [StringTable.GetString3894()]  = Math.Round(m.Percent, 2)
        };

        internal bool IsNotTitleKey(string m) => m != StringTable.GetString2068();
    }

    private sealed class LotJsonContext
    {
        public ReurbContext Context;
        public int SideLimit;
        public string Quadra;
        public ToolContext ToolContext;
        public ReurbNucleus Nucleus;

        /// <summary>
        /// Sides are truncated to SideLimit. A SideLimit of zero or below gives an empty array,
        /// because Take returns nothing for non-positive counts.
        /// </summary>
        internal JsonArray LotSidesToJson(ReurbLot m) =>
            new JsonArray([.. ReurbConfrontantBook.SidesOf(Context, m, null).Take(SideLimit)
                .Select(DelegateCache.Default.SideToJsonFull)]);

        internal bool InQuadra(ReurbLot m) => ReurbQuadras.Same(m.Quadra, Quadra);

        /// <summary>
        /// A lot without an outline is never treated as containing the point. The point is reread
        /// from the tool arguments on each call.
        /// </summary>
        internal bool IsInPoint(ReurbLot m) =>
            Context.Outline(m)?.Contains(ToolContext.Args.Point(StringTable.GetString1923())) ?? false;

        internal JsonNode ConfrontantToJson(ReurbConfrontant m)
        {
            // Unseal may return null, and the document slot is then null. A company shows its
            // document in full, while a person's document is masked as a CPF.
            var owner = ReurbConfrontantBook.Unseal(Nucleus, m);
            return new JsonObject
            {
                [StringTable.GetString1224()]  = m.Id,
                [StringTable.GetString1223()]  = m.Kind,
                [StringTable.GetString1234()]  = m.Name,
                [StringTable.GetString5930()]  = m.Display(),
                [StringTable.GetString36()]    = m.Registration,
                [StringTable.GetString1213()]  = owner == null ? null : owner.Company ? owner.Document : ReurbPrivacy.MaskCpf(owner.Document),
                [StringTable.GetString10306()] = m.Notice?.Status
            };
        }

        internal JsonNode LotToJson(ReurbLot m) => new JsonObject
        {
            [StringTable.GetString1331()] = m.Quadra,
            [StringTable.GetString2753()] = m.Number,
            [StringTable.GetString2172()] = LotSidesToJson(m)
        };
    }

    private sealed class FrontSetRequest
    {
        public ReurbLot ReferenceLot;
        public IReadOnlyList<LotEdge> EdgeList;
        public string StreetName;

        /// <summary>
        /// Lots are compared by polyline handle, not by reference.
        /// </summary>
        internal bool IsOtherLot(ReurbLot m) => m.Polyline.Handle != ReferenceLot.Polyline.Handle;

        /// <summary>
        /// Sides with an empty street name are excluded. Otherwise the test is whether the folded
        /// side name contains the folded requested name, e.g. a side name containing the requested
        /// name as a substring matches.
        /// </summary>
        internal bool ContainsStreetName((int, string) x) =>
            x.Item2.Length > 0 && ReurbLists.Fold(x.Item2).Contains(ReurbLists.Fold(StreetName), StringComparison.Ordinal);

        /// <summary>
        /// Returns 0 for an exact folded match and 1 otherwise, so ascending ordering puts exact
        /// matches before partial ones.
        /// </summary>
        internal int StreetNameMismatch((int, string) x) =>
            ReurbLists.Fold(x.Item2) != ReurbLists.Fold(StreetName) ? 1 : 0;
    }

    private sealed class LotSideSorter
    {
        public List<LotStreet> StreetList;
        public List<LotOutline> OutlineList;
        public FrontSetRequest SideFilter;

        /// <summary>
        /// Pairs an edge index with the street facing that edge within 20 units. No street gives an
        /// empty string, which ContainsStreetName then rejects.
        /// </summary>
        internal (int, string) StreetFacingTuple(int m) =>
            (m, LotSides.StreetFacing(SideFilter.EdgeList[m], StreetList, OutlineList, 20d) ?? string.Empty);
    }

    private sealed class OptionKeyMatcher2
    {
        public string OptionKeyTarget;

        internal bool MatchesOptionKey(ReurbOption m) => m.Key == OptionKeyTarget;
    }

    private sealed class LotListState
    {
        public string QuadraKey;
        public ReurbContext Context;
        public List<ReurbLot> Lots;

        /// <summary>
        /// A null QuadraKey matches every lot. Otherwise both quadras are normalized through LotKey
        /// with a null second part before comparing.
        /// </summary>
        internal bool MatchesQuadra(ReurbLot m) =>
            QuadraKey == null || ReurbStore.LotKey(m.Quadra, null) == ReurbStore.LotKey(QuadraKey, null);

        /// <summary>
        /// Passes true as the third argument only for lists of at most 20 lots, e.g. 20 lots gives
        /// true and 21 gives false.
        /// </summary>
        internal JsonNode LotToJsonBrief(ReurbLot m) => LotToJson(Context, m, Lots.Count <= 20);
    }

    private sealed class LotJsonBuilder
    {
        public ReurbContext ContextRef;

        /// <summary>
        /// Lengths and radii are converted with ContextRef.Meters before rounding. Radius appears
        /// only for arcs, and the manual flag is written as true or null, never false.
        /// </summary>
        internal JsonNode SideToJson(ReurbSide m) => new JsonObject
        {
            [StringTable.GetString1389()]  = m.Index,
            [StringTable.GetString1234()]  = m.Name,
            [StringTable.GetString3088()]  = Math.Round(ContextRef.Meters(m.Edge.Length), 2),
            [StringTable.GetString14528()] = m.Edge.IsArc ? (JsonNode)Math.Round(ContextRef.Meters(m.Edge.Radius), 2) : null,
            [StringTable.GetString1258()]  = m.Neighbor,
            [StringTable.GetString14529()] = m.Manual ? (JsonNode)true : null
        };
    }

    private sealed class RegistrationFilter
    {
        public string ExcludedKey;
        public Polyline TargetPolyline;

        internal bool IsOtherOption(ReurbOption m) => m.Key != ExcludedKey;

        /// <summary>
        /// Matches by polyline reference, whereas HitMatchesHandle compares handles and so also
        /// matches distinct objects with the same handle.
        /// </summary>
        internal bool MatchesPolyline(ReurbRegistration m) => m.Polyline == TargetPolyline;

        internal bool HitMatchesHandle(ReurbRegistrationHit m) => m.Registration.Polyline.Handle == TargetPolyline.Handle;
    }

    private sealed class AreaFilter
    {
        public string ExcludedOptionKey;
        public Polyline TargetAreaPolyline;
        public Polyline OtherAreaPolyline;
        public ReurbAreaData AreaData;

        internal bool IsOtherOptionKey(ReurbOption m) => m.Key != ExcludedOptionKey;

        internal bool IsTargetArea(ReurbArea m) => m.Polyline == TargetAreaPolyline;

        internal bool IsOtherArea(ReurbArea m) => m.Polyline == OtherAreaPolyline;

        /// <summary>
        /// Crossings are excluded. A street matches when its key equals the key built from
        /// AreaData.Name with a zero handle.
        /// </summary>
        internal bool IsMatchingStreet(ReurbArea m) =>
            m.IsStreet && !m.IsCrossing && ReurbStreets.Key(m) == ReurbStreets.Key(AreaData.Name, 0ul);
    }

    private sealed class OptionValueFilter
    {
        public string OptionValue;

        internal bool MatchesOptionValue(ReurbOption m) => m.Key == OptionValue;
    }

    private sealed partial class AreaJsonContext
    {
        public ReurbContext Context;
        /// <summary>
        /// Holds the per-area serializer that AreaJsonContext applies together with Context.
        /// </summary>
        public Func<ReurbArea, JsonNode> AreaSerializer;
    }
}
