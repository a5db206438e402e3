/*
 * Runs a lot subdivision from start to finish. It checks that the drawing is in meters, takes the
 * stored gleba handle or asks the user to pick a polyline, and shows the parameter form when no
 * lot parameters are stored. When forms are available, a document tool host lists layout options,
 * and the user picks one in a studio form whose choice rebuilds the tool arguments. Those
 * arguments go to one tool run inside an undo group, followed by the confrontant fill and status
 * messages. A cancel or a failed step returns at once.
 */
namespace JalteTia.Assistant.Engineering.Loteamento;

using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using System.Linq;
using System.Threading.Tasks;
using AreaTracing;
using Localization;
using Schemas;
using Subdivision2;
using JalteTia.Assistant.Mcp;
using JalteTia.Assistant.Mcp.Tools;
using JalteTia.Core.Work;
using JalteTia.Editor;
using JalteTia.Editor.Commands;

public sealed class LoteamentoRunCommand : EditorCommand
{
    /// <inheritdoc />
    public override string Name => StringTable.GetString764();

    /// <inheritdoc />
    public override string LocalName => StringTable.GetString764();

    /// <inheritdoc />
    public override string Description => StringTable.LoteamentoDescription();

    /// <inheritdoc />
    public override async Task RunAsync(EditorSession session)
    {
        var document = session.Document;
        if (!await DrawingUnitsCheck.EnsureMetersAsync(session).ConfigureAwait(true))
        {
            return;
        }

        // A stored handle skips the pick prompt; a picked polyline's handle is turned into an
        // invariant-culture string first.
        var glebaHandle = LoteamentoStore.GlebaHandle(document);
        if (glebaHandle is null)
        {
            var gleba = await LoteamentoCommands.PickLotPolylineAsync(session, LocalName)
                .ConfigureAwait(true);
            if (gleba is null)
            {
                return;
            }

            glebaHandle = JsonExtensions.ToInvariantString(gleba.Handle);
        }

        // Both a cancelled form and a failed parameter tool run end the command.
        if (BlockSubdivisionTool.ReadLotParameters(document) is null && LoteamentoForms.Available(session))
        {
            var form = await session.Ui.ShowFormAsync(LoteamentoForms.Params(document))
                .ConfigureAwait(true);
            if (form is null
                || !await LoteamentoCommands.RunToolAsync(session, StringTable.GetString746(),
                    LoteamentoForms.ArgsFrom(form), LocalName).ConfigureAwait(true))
            {
                session.Ui.WriteLine(StringTable.LoteamentoParametersCanceled());
                return;
            }
        }

        // A missing project setting becomes empty, so the length check further down adds no
        // project argument.
        var projectValue = document.Settings.Project[StringTable.ProjectSettingKey()] ?? string.Empty;
        // Without form support, the tool gets only the gleba handle here.
        var start = new JsonObject { [StringTable.GetString1031()] = glebaHandle };
        if (LoteamentoForms.Available(session))
        {
            var glebaArea = LoteamentoStore.Gleba(document);
            start = LoteamentoForms.StartArgs(
                glebaHandle,
                glebaArea is null ? 0 : BlockSubdivisionTool.GetEntityMeasure(glebaArea));

            DocumentToolHost host;
            List<LoteamentoOption> options;
            try
            {
                // Host creation and option listing share one cancellable work scope; cancellation
                // or bad arguments are reported and end the command before the undo group runs.
                using (LongWork.Begin(StringTable.OptionsWorkTitle(), true))
                {
                    host = await DocumentToolHost.CreateAsync(document, start).ConfigureAwait(true);
                    options = await host.ListOptionsAsync(start).ConfigureAwait(true);
                }
            }
            catch (OperationCanceledException)
            {
                session.Ui.WriteLine(StringTable.LoteamentoCanceled());
                return;
            }
            catch (ToolArgumentException ex)
            {
                session.Ui.WriteLine(ex.Message);
                return;
            }

            // The highest-scoring option is the default studio choice.
            var best = options.MaxBy(option => option.Score);
            var studio = new LoteamentoStudio(options, LoteamentoLotRules.From(start));
            var result = await session.Ui.ShowFormAsync(LoteamentoForms.Studio(studio,
                best.Id, projectValue, host.Measure))
                .ConfigureAwait(true);

            if (result is null)
            {
                session.Ui.WriteLine(StringTable.LoteamentoCanceled());
                return;
            }

            var selected = result.Text(StringTable.OptionFieldKey());
            // A selection is kept only if it is non-empty and matches a listed id; an empty field
            // or an unknown id falls back to the best option, so the First lookup below finds a
            // match.
            studio.Current = selected is { Length: > 0 }
                && options.Exists(option => option.Id == selected)
                ? selected
                : best.Id;
            // start is replaced by the studio's arguments, so the dimension and table flags must
            // be written after this line.
            start = studio.Args();
            projectValue = result.Text(StringTable.ProjectFieldKey());
            // The checkbox values are kept on LoteamentoForms as well as written into the
            // arguments.
            LoteamentoForms.Dimension = result.Check(StringTable.DimensionFieldKey());
            LoteamentoForms.Tables = result.Check(StringTable.GetString1045());
            start[StringTable.DimensionArgKey()] = LoteamentoForms.Dimension;
            start[StringTable.TablesArgKey()] = LoteamentoForms.Tables;
            var chosen = options.First(option => option.Id == studio.Current);
            // The suffix depends on whether the rebuilt arguments carry a force entry.
            session.Ui.WriteLine(StringTable.StudioResultPrefix() + chosen.Id
                + StringTable.GetString167() + chosen.Title + (start[StringTable.ForceArgKey()] is null
                    ? StringTable.GetString165()
                    : StringTable.StudioForcedSuffix()));
        }

        if (projectValue.Length > 0)
        {
            start[StringTable.ProjectArgKey()] = projectValue;
        }

        // A false result ends the command, so the fill and messages below run only after a
        // successful tool run.
        if (!await LoteamentoCommands.RunInUndoGroup(session, LocalName, async () =>
            {
                using (LongWork.Begin(StringTable.StringAt17444(), true))
                {
                    return await LoteamentoCommands.RunToolAsync(session, StringTable.GetString754(),
                        start, LocalName).ConfigureAwait(true);
                }
            }).ConfigureAwait(true))
        {
            return;
        }

        // The fill count is reported only when it is above zero.
        var fill = LoteamentoConfrontantFill.Apply(document, null);
        if (fill > 0)
        {
            session.Ui.WriteLine(StringTable.ConfrontantFillPrefix() + fill + StringTable.ConfrontantFillSuffix());
        }

        // The message appears only for an explicit false; a missing key, as on the path without
        // forms, prints nothing.
        if (start[StringTable.DimensionArgKey()]?.GetValue<bool>() == false)
        {
            session.Ui.WriteLine(StringTable.LoteamentoDimensionNone());
        }

        if (start[StringTable.TablesArgKey()]?.GetValue<bool>() == false)
        {
            session.Ui.WriteLine(StringTable.LoteamentoTablesNone());
        }

        // This message is written on every run that gets past the undo group.
        session.Ui.WriteLine(StringTable.LoteamentoPending());
    }
}
