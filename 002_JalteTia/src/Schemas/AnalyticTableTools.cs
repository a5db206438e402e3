/*
 * Exposes three assistant tools over the drawing's analytic tables: one inserts or updates them,
 * one lists them with the available table models, and one runs lifecycle actions on them.
 * EnumerateTools binds each tool's argument schema to its handler, either Insert, ListAsync or
 * SetAsync. Each handler reads its arguments from the ToolContext and resolves the glebas, table
 * model and target sheet. It then hands the editing to GeoAnalyticTable through an editor session
 * and answers with JSON that Describe builds per table. A non-null message returned by
 * GeoAnalyticTable is turned into a ToolArgumentException, so failures reach the caller as
 * argument errors.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using JalteTia.Assistant.Engineering;
using JalteTia.Assistant.Mcp;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Editor;
using JalteTia.Editor.Scripting;

namespace Schemas;

/// <summary>Tools for the analytic tables of the glebas: insert, list and manage them.</summary>
internal static class AnalyticTableTools
{
    /// <summary>
    /// Yields the definitions lazily in a fixed order: insert, list, then set.
    /// </summary>
    public static IEnumerable<ToolDefinition> EnumerateTools()
    {
        // Write tool handled by Insert; the trailing lambda builds the short label from the
        // optional model argument.
        yield return new ToolDefinition(
            "agency_table_insert",
            "Insert the analytic table — the plan's standard 'Tabela Comercial' (TH 5, merged "
            + "Pé da Rua / Vimento Existente headers, Cabeçalho below the conformed table), or "
            + "whatever model `geo table set` chose. One table per gleba (or one per file with "
            + "Separate); re-picking a gleba UPDATES its table instead of duplicating it — added "
            + "content follows the ordinance rows and keeps any pen's title, while custom lines, "
            + "a new title and fonts ride along. The model carries over; lines / curves / Custom "
            + "are recomputed. Goes on the gleba's own sheet (road project) or on Model by default.",
            "Insert analytic table",
            SchemaHelpers.BuildObject(
                ("gleba", SchemaHelpers.ObjectProperty("Gleba tokens (numbers, names, 'all'); default: the one being worked on."), false),
                ("model", SchemaHelpers.ObjectProperty("Table model id or name; default: the plan's model."), false),
                ("layout", SchemaHelpers.ObjectProperty("Sheet name; default: the gleba's own layout, else Model."), false),
                ("point", SchemaHelpers.PointSchema("Top-right insertion point in sheet coordinates; default: beside the gleba."), false),
                ("separate", SchemaHelpers.BooleanProperty("One table per billed part instead of one for the whole file."), false)),
            ToolKind.Write,
            Insert,
            args =>
            {
                string model = args.OptionalString("model");
                // For model "abc" the label is "Analytic table (abc)"; an absent or empty model
                // gives just "Analytic table".
                return "Analytic table" + (model is not null && model.Length > 0 ? " (" + model + ')' : string.Empty);
            });

        // Read-only tool that takes no arguments and has no label function.
        yield return new ToolDefinition(
            "agency_table_list",
            "List the analytic tables of the drawing — handle, gleba, model, layout, part — "
            + "plus the table models on offer and the one this plan uses.",
            "List analytic tables",
            SchemaHelpers.BuildObject(),
            ToolKind.Read,
            ListAsync,
            null);

        // Only "action" is marked required in the schema; every other argument applies to some
        // actions and is ignored by the rest.
        yield return new ToolDefinition(
            "agency_table_set",
            "The table's lifecycle in one tool. action='model': convert/reset every table to a "
            + "model ('id' or 'name'; 'reset' wipes custom changes first). 'refresh': recompute "
            + "the plans without touching anything else. 'separate'/'together': re-split or merge. "
            + "'zebra': set the layout of every table ('solid' shading, 'lines' for rows only, "
            + "or 'off'). 'reverse': restore each table from its agency_log entry. "
            + "'to_plan': move ONE table's 'Tabela' content to the matching gleba in the active "
            + "plan — the MP's row-lock counter is preserved, or the plan takes the next free "
            + "one. 'remove': erase the tables and restore model-space pens.",
            "Manage analytic tables",
            SchemaHelpers.BuildObject(
                ("action", SchemaHelpers.EnumProperty("What to do (default: model).", new[] { "model", "refresh", "separate", "together", "remove", "zebra", "to_plan", "reverse" }), true),
                ("handle", SchemaHelpers.ObjectProperty("Which table (to_plan); default: the only one."), false),
                ("model", SchemaHelpers.ObjectProperty("id or name (model); default: the plan's model."), false),
                ("reset", SchemaHelpers.BooleanProperty("model/remove: wipe custom changes first."), false),
                ("zebra", SchemaHelpers.ObjectProperty("zebra: 'solid' | 'lines' | 'off'."), false)),
            ToolKind.Write,
            SetAsync,
            args => "Analytic table: " + args.OptionalString("action"));
    }

    /// <summary>
    /// An absent or empty "model" argument falls back to the model Resolve picks for the given
    /// state. Any other text must match through Match, and a miss throws with every available model
    /// listed as "id (name)".
    /// </summary>
    static GeoTableModel ResolveModel(ToolContext context, GeoState state)
    {
        string query = context.Args.OptionalString("model");
        if (query is null || query.Length == 0)
            return GeoTableModels.Resolve(state, null);
        GeoTableModel model = GeoTableModels.Match(query, state);
        if (model is null)
            throw new ToolArgumentException(
                $"No table model matching '{query}'. Available: "
                + string.Join(", ", GeoTableModels.Available(state).Select(m => m.Id + " (" + m.Name + ')')) + '.');
        return model;
    }

    static Task<ToolOutcome> Insert(ToolContext context)
    {
        GeoPerimeter.EnsureReactor();
        var document = context.Document;
        var all = GeoGlebas.All(document);
        // Fails before any argument is read when the drawing has no gleba, so the defaulting below
        // can rely on at least one entry.
        if (all.Count == 0)
            throw new ToolArgumentException("No gleba in the drawing — insert or import the gleba perimeter first.");

        // A null argument becomes an empty string, so the default branch below handles both absent
        // and blank input.
        string column = context.Args.OptionalString("gleba")?.Trim() ?? string.Empty;
        List<GeoGleba> chosen;
        // Takes the gleba whose polyline is the active one, falling back to the last gleba in the
        // list.
        if (column.Length == 0)
            chosen = new List<GeoGleba> { all.FirstOrDefault(gleba => gleba.Polyline == GeoGlebas.Active(document)) ?? all[^1] };
        else if (string.Equals(column, "all", System.StringComparison.OrdinalIgnoreCase))
            chosen = all;
        else
        {
            // Any other token goes through Pick; no match throws with each gleba shown as "number
            // name".
            var gleba = GeoGlebas.Pick(document, column);
            if (gleba is null)
                throw new ToolArgumentException($"No gleba matching '{column}'. Glebas: "
                    + string.Join(", ", all.Select(g => $"{g.Number} {g.Name}")) + '.');
            chosen = new List<GeoGleba> { gleba };
        }
        // The model is resolved against the first chosen gleba's state, so with "all" the first
        // gleba decides how the name is matched.
        GeoTableModel model = ResolveModel(context, chosen[0].State);

        // A null layout stands for model space here, in ComputeTablePosition and in the "Model"
        // name reported below.
        BlockDefinition owner = document.ModelSpace;
        Layout layout = null;
        string targetLayout = context.Args.OptionalString("layout");
        if (targetLayout is not null && targetLayout.Length > 0
                                     && !string.Equals(targetLayout, "Model", System.StringComparison.OrdinalIgnoreCase)
                                     && !string.Equals(targetLayout, "model", System.StringComparison.OrdinalIgnoreCase))
        {
            // A named sheet must exist; otherwise the error lists every layout name.
            layout = document.FindLayout(targetLayout);
            if (layout is null)
                throw new ToolArgumentException($"No layout tab '{targetLayout}'. Layouts: "
                    + string.Join(", ", document.Layouts.Select(l => l.Name)) + '.');
            owner = layout.Block;
        }

        // An explicit point always wins over the computed default position.
        var placement = context.Args.OptionalPoint("point")
                        ?? ComputeTablePosition(document, chosen, model, layout);
        // Stays null when "separate" is absent, leaving the choice to InsertTables instead of
        // forcing false.
        bool? separate = context.Args.Has("separate") ? context.Args.Bool("separate") : null;
        var session = context.Session(new ScriptEditorUi());
        var (inserts, message) = GeoAnalyticTable.InsertTables(
            session, chosen, model, owner, placement, separate, context.UndoName);
        if (message is not null)
            throw new ToolArgumentException(message);

        // The reply names the model as "id (name)" and the sheet, with one Describe entry per
        // table created or updated.
        return Task.FromResult(ToolOutcome.Json(new JsonObject
        {
            ["model"] = model.Id + " (" + model.Name + ')',
            ["layout"] = layout?.Name ?? "Model",
            ["tables"] = new JsonArray(inserts.Select(Describe).ToArray()),
        }));
    }

    /// <summary>
    /// Picks a default top-right insertion point, either on a paper sheet or beside the glebas in
    /// model space.
    /// </summary>
    internal static Vector3d ComputeTablePosition(Document document, System.Collections.Generic.IReadOnlyList<GeoGleba> glebas,
        GeoTableModel model, Layout layout)
    {
        // On a sheet, limits count as set only when max Y exceeds min Y. Otherwise the top is the
        // paper height, or the paper width when the page rotation is odd. For example, with no
        // limits, rotation 1, width 420 and title height 5, the point is (15, 395), since left is
        // 0.
        if (layout is not null)
        {
            // The sheet limits when set, else the paper: top-left corner with room for the title.
            double top = layout.LimitsMax.Y > layout.LimitsMin.Y
                ? layout.LimitsMax.Y
                : layout.Page.Rotation % 2 == 1 ? layout.Page.PaperWidth : layout.Page.PaperHeight;
            double left = layout.LimitsMax.X > layout.LimitsMin.X ? layout.LimitsMin.X : 0;
            return new Vector3d(left + 15, top - 15 - model.TitleHeight * 2, 0);
        }
        // In model space the box spans every vertex of every chosen gleba, and the offsets grow
        // with the model-space scale. For example, box max (1000, 500), scale 2 and title height 5
        // give (1040, 480).
        var box = BoundingBox3d.FromPoints(glebas.SelectMany(gleba => gleba.State.Vertices.Select(v => v.Position)));
        double scale = GeoAnalyticTable.ScaleFor(document, document.ModelSpace);
        return new Vector3d(box.Max.X + 20 * scale, box.Max.Y - model.TitleHeight * 2 * scale, 0);
    }

    /// <summary>
    /// Part is stored zero-based and reported one-based.
    /// </summary>
    static JsonNode Describe(Insert insert)
    {
        GeoAnalyticTable.TableData data = GeoAnalyticTable.Read(insert);
        return new JsonObject
        {
            ["handle"] = JsonExtensions.ToInvariantString(insert.Handle),
            ["gleba"] = data.Gleba,
            ["model"] = data.Model.Id,
            ["part"] = data.Part + 1,
            ["customized"] = data.Custom,
        };
    }

    /// <summary>
    /// Reads the perimeter state once and uses it both for the active model (default resolution
    /// with no query) and for the list of available models.
    /// </summary>
    static Task<ToolOutcome> ListAsync(ToolContext context)
    {
        var document = context.Document;
        GeoState state = GeoPerimeter.Read(document);
        var all = GeoGlebas.All(document);
        var tables = GeoAnalyticTable.Tables(document);
        return Task.FromResult(ToolOutcome.Json(new JsonObject
        {
            ["activeModel"] = GeoTableModels.Resolve(state, null).Id,
            ["models"] = new JsonArray(GeoTableModels.Available(state)
                .Select(m => (JsonNode)new JsonObject
                {
                    ["id"] = m.Id,
                    ["name"] = m.Name,
                    ["columns"] = string.Join(", ", m.Columns.Select(c => c.Header.Length > 0 ? c.Header : GeoTableModels.KeyOf(c.Key)?.Header ?? c.Key)),
                    ["maxRows"] = m.MaxRows,
                }).ToArray()),
            ["tables"] = new JsonArray(tables.Select(placed => (JsonNode)new JsonObject
            {
                ["handle"] = JsonExtensions.ToInvariantString(placed.Insert.Handle),
                ["gleba"] = GeoAnalyticTable.GlebaOf(all, placed.Data)?.Name ?? "(unknown)",
                ["model"] = placed.Data.Model.Id + " (" + placed.Data.Model.Name + ')',
                ["layout"] = document.Layouts.FirstOrDefault(l => l.Block == placed.Owner)?.Name ?? "Model",
                ["part"] = placed.Data.Part + 1,
            }).ToArray()),
        }));
    }

    static Task<ToolOutcome> SetAsync(ToolContext context)
    {
        var document = context.Document;
        var session = context.Session(new ScriptEditorUi());
        // Tables are gathered before the action so the handle can be validated and an empty
        // drawing rejected.
        List<GeoAnalyticTable.Placed> tables = GeoAnalyticTable.Tables(document);
        List<Insert> chosen = null;
        string handle = context.Args.OptionalString("handle");
        // A handle narrows the action to that one table; without it, chosen stays null and is
        // passed on as null, except for separate/together, which receive every table explicitly.
        if (handle is not null && handle.Length > 0)
        {
            ulong value = ToolArgs.ParseHandle(handle);
            var match = tables.FirstOrDefault(t => t.Insert.Handle == value)
                        ?? throw new ToolArgumentException($"No analytic table with handle {handle}.");
            chosen = new List<Insert> { match.Insert };
        }

        string action = context.Args.String("action");
        // With no tables in the drawing, only action "model" with reset set is allowed to go
        // ahead.
        if (tables.Count == 0 && (action != "model" || !context.Args.Bool("reset")))
            throw new ToolArgumentException("No analytic table in the drawing — insert one first.");

        string message = action switch
        {
            "model" => GeoAnalyticTable.SetModel(session,
                ResolveModel(context, GeoPerimeter.Read(document)), chosen,
                context.Args.Bool("reset"), context.UndoName),
            "refresh" => GeoAnalyticTable.Refresh(session, chosen, context.UndoName),
            "separate" or "together" => GeoAnalyticTable.SetSeparate(session, chosen ?? tables
                .Select(t => t.Insert).ToList(), action == "separate", context.UndoName),
            "remove" => GeoAnalyticTable.Remove(session, chosen, context.UndoName),
            "zebra" => SetZebra(context, session, chosen),
            "to_plan" => GeoAnalyticTable.ApplyToPlan(session,
                chosen?[0] ?? throw new ToolArgumentException("to_plan needs the handle of the table gone back to the plan."),
                null, context.UndoName),
            "reverse" => GeoAnalyticTable.Revert(session, chosen, context.UndoName),
            _ => throw new ToolArgumentException("action must be 'model', 'refresh', 'separate', 'together', 'zebra', "
                + "'to_plan', 'remove' or 'reverse'."),
        };
        if (message is not null)
            throw new ToolArgumentException(message);

        // Tables are read again after the action, so removed or re-split tables show up in their
        // new state.
        return Task.FromResult(ToolOutcome.Json(new JsonObject
        {
            ["tables"] = new JsonArray(GeoAnalyticTable.Tables(document).Select(t => Describe(t.Insert)).ToArray()),
        }));
    }

    /// <summary>zebra 'solid' | 'lines' | 'off', optionally followed by two numbers
    /// (the first 1..255, the second 0..90).</summary>
    static string SetZebra(ToolContext context, EditorSession session, List<Insert> chosen)
    {
        // Splits the zebra text on spaces, dropping empty entries, so "  lines   40 " yields two
        // tokens.
        string[] tokens = (context.Args.OptionalString("zebra") ?? string.Empty)
            .Split(' ', System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries);
        // The mode is matched case-insensitively, and "fill" is accepted as another word for
        // solid. An empty value throws.
        var mode = tokens.FirstOrDefault()?.ToLowerInvariant() switch
        {
            "solid" or "fill" => GeoTableZebra.Solid,
            "lines" => GeoTableZebra.Lines,
            "off" => GeoTableZebra.None,
            _ => throw new ToolArgumentException("zebra needs a mode: 'solid', 'lines' or 'off'."),
        };
        return GeoAnalyticTable.SetZebra(session, chosen, mode,
            Range(1, 1, 255), Range(2, 0, 90), context.UndoName);

        // Returns null past the end of the tokens. A token that is not an integer, or is out of
        // range, throws; "solid 300" fails with "300 isn't a valid zebra input — 1..255."
        int? Range(int position, int from, int max)
            => tokens.Length <= position
                ? null
                : int.TryParse(tokens[position], System.Globalization.NumberStyles.Integer,
                      System.Globalization.CultureInfo.InvariantCulture, out int value)
                  && value >= from && value <= max
                    ? value
                    : throw new ToolArgumentException($"{tokens[position]} isn't a valid zebra input — {from}..{max}.");
    }
}
