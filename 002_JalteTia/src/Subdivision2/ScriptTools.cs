using System.Globalization;
using JalteTia.Assistant.Mcp;
using JalteTia.Assistant.Mcp.Tools;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Editor;
using JalteTia.Editor.Commands;
using JalteTia.Editor.Scripting;

namespace Subdivision2;

/// <summary>Outcome of running a batch of command-line tokens via the script-runner queue.</summary>
internal sealed record ScriptRunResult(string Transcript, bool Incomplete, int Commands, CommandRefusal? Refused, bool TimedOut, bool OverLimit);

/// <summary>Shared glue between the assistant's MCP tools and the editor's existing services.</summary>
internal static class ScriptTools
{
    /// <summary>Point as compact "x,y" text.</summary>
    public static string FormatVector(Vector3d p) => string.Create(CultureInfo.InvariantCulture, $"{FormatNumber(p.X)},{FormatNumber(p.Y)}");

    /// <summary>One coordinate, invariant culture, trailing zeros trimmed for token frugality.</summary>
    public static string FormatNumber(double v) => v.ToString("0.###########", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Runs the text's lines as typed command tokens through the script-runner queue, then the editor's own interactive command
    /// for each token. Bounded: tool timeout (checked between tokens), command-token cap and entity cap (the last undo group is undone when
    /// it is exceeded). `pickFirst` is set as the selection before the first command. Returns the transcript.</summary>
    public static async Task<ScriptRunResult> RunScriptAsync(ToolContext ctx, string text,
        IReadOnlyList<Entity>? pickFirst = null, EditorSession? session = null)
    {
        var ui = session?.Ui as ScriptEditorUi ?? new ScriptEditorUi();
        session ??= ctx.Session(ui);
        var tokens = ScriptRunner.TokenizeLines(text).ToList();
        ui.Enqueue(tokens);
        int before = ctx.Document.CurrentSpace.Entities.Count;
        int commands = 0;
        while (ui.HasTokens)
        {
            if (ctx.TimedOut)
                return new ScriptRunResult(ui.Transcript, false, commands, null, true, false);
            string token = ui.Dequeue();
            if (token.Length == 0) continue;
            var refusal = CommandFilter.Classify(token);
            if (refusal is not null)
                return new ScriptRunResult(ui.Transcript, false, commands, refusal, false, false);
            var cmd = EditorCommands.Find(token);
            if (cmd is null)
            {
                string name = token.TrimStart('_', '.', '-').ToUpperInvariant();
                return new ScriptRunResult(ui.Transcript, false, commands,
                    new CommandRefusal($"{name} is not a command this editor build knows.",
                        $"“{name}” isn't an editor command in this build. Next step: try a known equivalent (LINE, PLINE, POLYLINE, TEXT/DTEXT, DIMLINEAR, BLOCK, HATCH, INSERT, WBLOCK, SCALE, ROTATE, MOVE, COPY, TRIM, …), or call uc_status/uc_layers to check what's available."),
                    false, false);
            }
            if (++commands > ctx.Limits.MaxCommandsPerCall)
                return new ScriptRunResult(ui.Transcript, false, commands - 1,
                    new CommandRefusal($"Stopped after {ctx.Limits.MaxCommandsPerCall} command tokens in one call.",
                        $"runCommand ran {ctx.Limits.MaxCommandsPerCall} command tokens and stopped — a runaway script leaves the drawing half-changed and hard to undo in pieces. Undo with uc_undo if needed and split the work into smaller runCommand calls."),
                    false, false);
            if (pickFirst is not null && commands == 1)
                ui.SetSelection(pickFirst);
            ui.WriteLine("Command: " + token);
            using (session.UseEntityDefaults())
                await cmd.RunAsync(session);
            if (ctx.Document.CurrentSpace.Entities.Count - before > ctx.Limits.MaxEntitiesPerCall)
            {
                ctx.Document.Undo.UndoLastInGroup();
                return new ScriptRunResult(ui.Transcript, false, commands, null, false, true);
            }
        }
        bool incomplete = ui.Transcript.Contains("still open", StringComparison.Ordinal);
        return new ScriptRunResult(ui.Transcript, incomplete, commands, null, false, false);
    }

    /// <summary>The last <paramref name="lines"/> lines of a transcript, with CR stripped and blank lines removed.</summary>
    public static string LastLines(string transcript, int lines = 40)
    {
        var all = transcript.Replace("\r", string.Empty, StringComparison.Ordinal).Split('\n', StringSplitOptions.RemoveEmptyEntries);
        return string.Join('\n', all.Skip(Math.Max(0, all.Length - lines)));
    }
}
