namespace JalteTia.Assistant.Engineering.Loteamento;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using AreaTracing;
using Subdivision2;
using JalteTia.Assistant.Mcp;
using JalteTia.Assistant.Mcp.Tools;
using JalteTia.Editor;
using JalteTia.Editor.Input;
using JalteTia.Editor.Lots;

/// <summary>Helpers for the loteamento actions. The tool host is cached per generated option set.</summary>
public static class LoteamentoActions
{
    public const string Run = "subdivision_run";
    public const string Style = "subdivision_style";
    public const string ColorLayer = "LOTES-COR";
    public static Task<ToolOutcome> ToolAsync(EditorSession s, string tool, JsonObject args, string undoName) => ToolRunner.RunToolAsync(s, tool, args, undoName);

    /// <summary>The host already cached per generated option set — absent when the set is gone.</summary>
    private static readonly ConditionalWeakTable<List<LoteamentoOption>, DocumentToolHost> pipelines = new();

    public static async Task<List<LoteamentoOption>> OptionsAsync(EditorSession s, string glebaHandle)
    {
        var args = new JsonObject { ["gleba_handle"] = glebaHandle };
        var built = await DocumentToolHost.CreateAsync(s.Document, args).ConfigureAwait(true);
        var options = await built.ListOptionsAsync(args).ConfigureAwait(true);
        // The returned list instance is the key, so Studio must be given this same list, not a
        // copy.
        pipelines.AddOrUpdate(options, built);
        return options;
    }

    /// <summary>Builds the studio + the selector form for a cached option set.</summary>
    public static (LoteamentoStudio Studio, FormRequest Form) Studio(List<LoteamentoOption> options, string title)
    {
        // The best-scoring option is the starting choice and supplies the lot rules; an empty list
        // throws here.
        var current = options.MaxBy(d => d.Score)!;
        var studio = new LoteamentoStudio(options, LoteamentoLotRules.From(current.Args));
        // A list not produced by OptionsAsync, or one whose host was collected, has no entry.
        if (!pipelines.TryGetValue(options, out var pipeline))
            throw new InvalidOperationException("Não há geração em cache — gere o loteamento de novo.");
        return (studio, LoteamentoForms.Studio(studio, current.Id, title, pipeline.Measure));
    }

    /// <summary>The drawing's current style, or the default one.</summary>
    public static LoteamentoStyle CurrentStyle(JalteTia.Core.Model.Document d)
        => PolylineTools.ReadStyleFromBlock(d) ?? LoteamentoStyle.Default;
}
