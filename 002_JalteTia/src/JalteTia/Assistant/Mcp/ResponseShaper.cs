using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Localization;

namespace JalteTia.Assistant.Mcp;

/// <summary>
/// Keeps a tool's JSON answer inside a size the transport can carry. Image answers pass through
/// untouched; only structured data is reduced.
/// <para>
/// When the caller asks for pages, every array longer than <see cref="PageSize"/> is cut to the
/// requested page and the reply says which page of how many it is. Otherwise long arrays are
/// shrunk: an array of hexadecimal handles is packed into ranges, and any other long array keeps
/// its first <see cref="Keep"/> entries plus a note of what was left out.
/// </para>
/// </summary>
public static class ResponseShaper
{
    /// <summary>Characters of JSON a reply may have before it is shaped.</summary>
    public const int Limit = 3500;

    /// <summary>An array longer than this is an oversized array, not an answer.</summary>
    public const int MaxItems = 12;

    /// <summary>How much of an oversized array survives the trim.</summary>
    public const int Keep = 5;

    /// <summary>How many members one page carries when a caller paginates.</summary>
    public const int PageSize = 200;

    /// <summary>
    /// Reduces an oversized <see cref="ToolOutcome"/>, and says in-band that it did. Image
    /// answers pass through untouched: pixels are evidence.
    /// </summary>
    public static ToolOutcome Shape(ToolOutcome outcome, ToolArgs args, bool canDetail)
    {
        // Only non-image replies longer than Limit that look like a JSON object are shaped;
        // everything else is returned as it came.
        if (outcome.Png is not null || outcome.Text.Length <= Limit || !outcome.Text.TrimStart().StartsWith('{'))
            return outcome;

        if (JsonNode.Parse(outcome.Text) is not JsonObject body)
            return outcome;

        // One page per call, numbered in-band.
        if (args.Raw[StringTable.GetString146()] is JsonValue truncated && truncated.TryGetValue(out bool divided) && divided)
        {
            // A missing, non-integer or non-positive page number falls back to page 1.
            var page = args.Raw[StringTable.GetString147()] is JsonValue pageValue && pageValue.TryGetValue(out int asked) && asked > 0
                ? asked : 1;
            var pages = Paginate(body, page);
            // When no array spans more than one page the body is left as it was.
            if (pages <= 1)
                return outcome;
            // Paginate clamps an out-of-range page to the last one, so the label is clamped the
            // same way; asking for page 9 of 3 reports page 3 of 3.
            body[StringTable.GetString147()] = $"{Math.Min(page, pages)}{StringTable.GetString916()}{pages}";
            return outcome with { Text = body.ToJsonString(AssistantJson.Options) };
        }

        if (!Trim(body))
            return outcome;

        // The note tells the caller the reply was cut, and which wording applies depends on
        // whether more detail can be asked for.
        body[StringTable.GetString917()] = canDetail ? StringTable.GetString919() : StringTable.GetString918();
        return outcome with { Text = body.ToJsonString(AssistantJson.Options) };
    }

    private static bool Trim(JsonNode node)
    {
        var trimmed = false;
        switch (node)
        {
            case JsonObject obj:
                // The keys are copied first because entries are replaced while looping.
                foreach (var key in obj.Select(static pair => pair.Key).ToList())
                    if (obj[key] is JsonArray big && big.Count > MaxItems)
                    {
                        // Handle-valued arrays fold into ranges first: the ranges are lossless,
                        // so only an array that cannot be folded is cut to its first entries.
                        if (Pack(big) is { } folded)
                            obj[key] = folded;
                        else
                        {
                            var the = new JsonArray();
                            foreach (var keep in big.Take(Keep))
                                the.Add(keep?.DeepClone());
                            // For example, 40 items become the first 5 plus a note counting the 35
                            // left out of 40.
                            the.Add($"{StringTable.GetString920()}{big.Count - Keep}{StringTable.GetString921()}{big.Count}{StringTable.GetString922()}");
                            obj[key] = the;
                        }
                        trimmed = true;
                    }
                    else
                        trimmed |= Trim(obj[key]!);
                break;
            case JsonArray arr:
                foreach (var item in arr)
                    trimmed |= Trim(item!);
                break;
        }
        return trimmed;
    }

    private static JsonArray? Pack(IEnumerable<JsonNode?> items)
    {
        var handles = new List<ulong>(items.Count());
        foreach (var item in items)
        {
            // Any entry that is not a 1 to 16 character hex string stops packing, so mixed arrays
            // are cut instead.
            if (item is not JsonValue value || !value.TryGetValue(out string? text)
                || text.Length is 0 or > 16
                || !ulong.TryParse(text, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var handle))
                return null;
            handles.Add(handle);
        }
        handles.Sort();

        // Greedy maximal runs: [a,b] means every handle from a to b was there.
        var pack = new JsonArray();
        ulong a = handles[0], b = a;
        foreach (var handle in handles.Skip(1))
        {
            // Equal handles are absorbed, so duplicates do not break a run.
            if (handle == b || handle == b + 1)
                b = handle;
            else
            {
                Append(ref pack, a, b);
                a = b = handle;
            }
        }
        Append(ref pack, a, b);
        // More than 24 ranges is not treated as a real reduction, so the array falls back to being
        // cut.
        return pack.Count > 24 ? null : pack;
    }

    static int Paginate(JsonNode node, int pages)
    {
        var most = 1;
        switch (node)
        {
            case JsonObject obj:
                foreach (var key in obj.Select(static pair => pair.Key).ToList())
                {
                    if (obj[key] is not JsonArray big)
                        most = Math.Max(most, Paginate(obj[key]!, pages));
                    else if (big.Count > PageSize)
                    {
                        // Ceiling division: 450 items make 3 pages, and page 3 holds items 401 to
                        // 450.
                        var total = (big.Count + PageSize - 1) / PageSize;
                        most = Math.Max(most, total);
                        var page = Math.Min(pages, total);
                        obj[key] = new JsonArray(big.Skip((page - 1) * PageSize).Take(PageSize)
                            .Select(static item => item?.DeepClone()).ToArray());
                    }
                    else
                        most = Math.Max(most, Paginate(obj[key]!, pages));
                }
                break;
            case JsonArray arr:
                foreach (var item in arr)
                    most = Math.Max(most, Paginate(item!, pages));
                break;
        }
        return most;
    }

    private static void Append(ref JsonArray pack, ulong from, ulong to)
        => pack.Add(from == to
            ? from.ToString(StringTable.GetString923(), CultureInfo.InvariantCulture)
            : from.ToString(StringTable.GetString923(), CultureInfo.InvariantCulture) + StringTable.GetString924() + to.ToString(StringTable.GetString923(), CultureInfo.InvariantCulture));
}
