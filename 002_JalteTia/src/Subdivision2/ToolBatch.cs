using System.Text.Json;
using System.Text.Json.Nodes;
using Localization;
using Schemas;

namespace Subdivision2;

/// <summary>
/// A batch of proposed tool calls.
/// </summary>
internal sealed class ToolBatch
{
    public required List<ToolCall> Items { get; init; }

    public required Dictionary<int, List<string>> Handles { get; init; }

    public required JsonArray Results { get; init; }

    public int Done { get; init; }
    public int Total { get; init; }
    public bool Atomic { get; init; }

    public bool Detailed { get; init; }

    /// <summary>
    /// Token and StartSteps stay settable after construction, unlike the init-only progress and
    /// flag properties.
    /// </summary>
    public object? Token { get; set; }

    public int StartSteps { get; set; }

    /// <summary>
    /// Projects every step into a JSON object carrying its index, tool,
    /// summary and reason, tagged with <paramref name="source"/>.
    /// </summary>
    public JsonArray ToJsonArray(string source)
        => new(Items.Select(item => (JsonNode?)new JsonObject
        {
            // Each step is projected with index, tool, summary and reason only; Args is never
            // written, so the array cannot be replayed as calls. Every object carries the same
            // source tag, and an empty Items list yields an empty array.
            [StringTable.LB()] = item.Index,
            [StringTable.GetString309()] = item.Tool,
            [StringTable.CWY()] = item.Summary,
            [StringTable.nG()] = item.Reason,
            [StringTable.kJ()] = source,
        }).ToArray());
}
