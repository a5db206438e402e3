/*
 * Supplies the drawing window's side of the Reurb features. It builds hover tooltips for
 * missing-side marks, crossings, street areas and lots from app data stored on entities, and it
 * runs the street migration. It also shows, hides and flashes missing-side marks and routes Reurb
 * panel actions to selection, zoom, confrontant work, shortcuts or the command processor. Panel
 * refreshes are coalesced through a pending flag and a background-priority dispatcher post.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using JalteTia.App.Commands;
using JalteTia.App.Controls;
using JalteTia.App.Dialogs;
using JalteTia.App.Services;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Editor.Lots;
using JalteTia.Assistant.Engineering.Reurb;

namespace JalteTia.App;

public partial class MainWindow
    : Window,
        ICadHost
{
    /// <summary>
    /// Resolution order is mark, then street or crossing, then lot. Null means no tooltip applies
    /// or no document is open.
    /// </summary>
    private (string Key, IReadOnlyList<(string, string)> Details)? TipOf(Entity entity)
    {
        // A missing-side mark is answered before the document check, so it needs no open document.
        // Its single "Falta" row shows the front-data label for front marks and the side label for
        // any other kind.
        var mark = ReurbMissing.MarkOf(entity);
        if (mark != null)
        {
            return (
                mark.Tip,
                new (string, string)[]
                {
                    new("Falta", mark.Kind == ReurbLabels.Front ? ReurbLabels.DataFront : ReurbLabels.Side),
                });
        }
        var document = _document;
        if (document == null)
        {
            return null;
        }
        // Crossing and street tooltips take precedence over the lot lookup below.
        var area = StreetDetails(document, entity);
        if (area != null)
        {
            return area;
        }
        if (entity is not Polyline)
        {
            // A non-polyline entity may be a lot label. It is swapped for the model-space polyline
            // whose handle equals the label's owner, or for null when none matches, which then
            // ends in a null result.
            var label = JalteTia.Editor.Lots.LotRecord.Label(entity);
            if (label != null)
            {
                entity = document.ModelSpace.Entities.OfType<Polyline>().FirstOrDefault(candidate => candidate.Handle == label.Value.Owner);
            }
        }
        // Only polylines carrying the lot record qualify, and LotOf must still yield a lot.
        if (entity is not Polyline face || face.GetAppData(ReurbStore.LotRecord) == null)
        {
            return null;
        }
        var lot = ReurbStore.LotOf(face);
        if (lot == null)
        {
            return null;
        }
        // An occupant count of zero or less shows "a conferir" instead of a number.
        var details = new List<(string, string)>
        {
            new("Área", ReurbText.SquareMeters(lot.Lot.Area)),
            new("Perímetro", JalteTia.Editor.Lots.LotGeometry.Meters(lot.Lot.Perimeter) + "m"),
            new("Uso", ReurbLists.Label(ReurbLists.Uses, lot.Data.Use)),
            new("Pessoas", lot.Data.Occupants > 0 ? ReurbText.Number(lot.Data.Occupants) : "a conferir"),
        };
        // The address row is added only when the street is non-blank after trimming.
        if (lot.Data.Street.Trim().Length > 0)
        {
            details.Add(new("Endereço", lot.Data.Address()));
        }
        return (lot.Title, details);
    }

    /// <summary>
    /// A handle of 0 means "not a crossing". A crossing that is found ends the lookup, whether or
    /// not it resolves.
    /// </summary>
    internal static (string Key, IReadOnlyList<(string, string)> Details)? StreetDetails(Document document, Entity entity)
    {
        ulong handle = 0;
        // A crossing hatch stores its polyline's handle as text. NumberStyles.None accepts only
        // digits, so "1234" gives 1234, while " 1234" or "-5" leave the handle at 0 and the hatch
        // ends with null.
        if (entity is Hatch hatch && hatch.GetAppData(ReurbStore.CrossingHatchRecord) is { } raw)
        {
            if (ulong.TryParse(raw, NumberStyles.None, CultureInfo.InvariantCulture, out var stored))
            {
                handle = stored;
            }
        }
        else if (entity is Polyline marked && marked.GetAppData(ReurbStore.CrossingRecord) != null)
        {
            handle = marked.Handle;
        }
        if (handle != 0)
        {
            var context = ReurbContext.Of(document);
            // The crossing map is rebuilt from a fresh context on every call. An unknown handle
            // returns null without trying the street path.
            var crossing = ReurbStreets.Map(context).Crossings.FirstOrDefault(candidate => candidate.Polyline.Handle == handle);
            if (crossing == null)
            {
                return null;
            }
            var details = new List<(string, string)>
            {
                // The owner is the registered city hall when the crossing is its own, else the
                // named owner with its article, else "A identificar". The origin follows the same
                // own/manual/reason precedence.
                new("Proprietário", crossing.Own ? "Prefeitura (registrada)" : crossing.OwnerName.Length > 0 ? ReurbStreetKinds.WithArticle(crossing.OwnerName) : "A identificar"),
                new("Origem", crossing.Own ? "Proprietário da quadra registrada" : crossing.Data.Manual ? "Conferida pelo técnico" : crossing.Data.Reason),
                new("Área", ReurbText.SquareMeters(crossing.Area)),
                new("Largura", "ver rua conectada"),
            };
            return (crossing.Title, details);
        }
        if (entity is Polyline street && street.GetAppData(ReurbStore.AreaRecord) != null)
        {
            var area = ReurbStore.Areas(document).FirstOrDefault(candidate => candidate.Polyline.Handle == street.Handle);
            // Areas flagged as crossings are excluded here because the crossing branch above
            // handles them.
            if (area != null && area.IsStreet && !area.IsCrossing)
            {
                var context = ReurbContext.Of(document);
                var details = new List<(string, string)>
                {
                    // The shown area comes from the context's public-area figure, not from the
                    // polyline directly.
                    new("Área", ReurbText.SquareMeters(context.PublicArea(area))),
                };
                var via = ReurbStreets.Map(context).ViaOf(area);
                if (via != null)
                {
                    // Width is inserted at index 0 so it leads the list. For segment 2 of 3, the
                    // rows become Largura, Parte, Área, then Citada with the whole via's area.
                    details.Insert(0, new(
                        "Largura",
                        $"{via.Name} ({via.KindLabel.ToLowerInvariant()}), {JalteTia.Editor.Lots.LotGeometry.Meters(via.Width)}m"));
                    var segment = area.Segment;
                    if (segment != null && segment.Count > 1)
                    {
                        details.Insert(1, new("Parte", $"{segment.Index} de {segment.Count} (estaca {segment.Start} a {segment.End}"));
                        details.Add(new("Citada", ReurbText.SquareMeters(via.Area)));
                    }
                }
                else
                {
                    // Without a via, the width row is still first but reads "a conferir".
                    details.Insert(0, ("Largura", "a conferir"));
                }
                return (area.Title, details);
            }
        }
        return null;
    }

    /// <summary>
    /// Nothing runs without a writable document and an editor text measurer.
    /// </summary>
    internal void MigrateStreets()
    {
        var document = _document;
        if (document == null || document.ReadOnlyReason != null)
        {
            return;
        }
        var measurer = _editor?.TextMeasurer;
        if (measurer == null)
        {
            return;
        }
        // A null result from Migrate is treated as nothing to report, so no output and no refresh
        // follow. Only InvalidOperationException and ArgumentException are caught and logged as
        // warnings; any other exception propagates.
        try
        {
            var migrated = ReurbStreetOrganizer.Migrate(document, measurer);
            if (migrated != null)
            {
                WriteLine(migrated);
                if (ReurbStreetOrganizer.HasOverlap(document))
                {
                    WriteLine("Há ruas sobrepostas; confira o traçado.");
                }
                ScheduleReurbRefresh();
            }
        }
        catch (Exception exception) when (exception is InvalidOperationException or ArgumentException)
        {
            AppLog.Warn("Organizar ruas: " + exception.Message);
        }
    }

    /// <summary>
    /// Defaults to ShellOpen and can be replaced through the setter.
    /// </summary>
    public Action<string>? OpenGeneratedPath { get; set; } = ShellOpen;

    internal Func<ReurbLabelStyleWindow, Task<bool>>? LabelStyleDialogOverride { get; set; }

    /// <summary>
    /// The show argument is passed through unchanged to the toggle command, whose returned text is
    /// printed. The selection is cleared afterwards.
    /// </summary>
    internal void ToggleMissing(bool? show = null)
    {
        var document = _document;
        if (document == null)
        {
            return;
        }
        // A nucleus must exist before marks can be toggled.
        if (!ReurbStore.Nucleus(document).HasValue)
        {
            WriteLine("Nenhum núcleo definido.");
            return;
        }
        WriteLine(ReurbMissingCommand.Toggle(document, show, _editor?.TextMeasurer));
        GaW.SetSelection(Array.Empty<Entity>());
        ScheduleReurbRefresh();
    }

    internal void MarkMissing(bool markers, ulong handle, int side, Vector3d from, Vector3d to)
    {
        var document = _document;
        if (document == null)
        {
            return;
        }
        // Marks are made visible when they are hidden or none exist yet, using the editor's
        // measurer, which may be null.
        if (!ReurbMissing.Visible(document) || !ReurbMissing.Marks(document).Any())
        {
            ReurbMissing.SetVisible(document, true, _editor?.TextMeasurer);
        }
        // The view zooms to the side's endpoints even when no mark is found afterwards.
        ZoomToPoints(new[] { from, to });
        var found = ReurbMissing.MarksOf(document, markers, handle, side);
        if (found.Count == 0)
        {
            return;
        }
        var picked = 0;
        // Every 220 ms one mark is highlighted in turn, and after count×3 ticks all marks are
        // highlighted together. With 2 marks, ticks 1–5 show marks 1, 0, 1, 0, 1, and tick 6 stops
        // the timer after about 1.3 s. Closing the document also stops the timer at the next tick.
        var shown = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(220) };
        shown.Tick += (_, _) =>
        {
            var doc = _document;
            if (doc == null || ++picked >= found.Count * 3)
            {
                shown.Stop();
                GaW.SetHighlight(found);
                return;
            }
            GaW.SetHighlight(new[] { found[picked % found.Count] });
        };
        GaW.SetHighlight(found);
        shown.Start();
    }

    internal Func<ReurbContourWindow, Task<bool>>? ContourDialogOverride { get; set; }

    internal int? LastConfrontantsSide { get; private set; }

    internal Func<Document, ReurbNucleus, ReurbLot, bool, Task<bool>>? ConfrontantsDialogOverride { get; set; }

    internal Func<Document, ReurbNucleus, Task<bool>>? NoticesDialogOverride { get; set; }

    private ReurbPanel CreateReurbPanel()
    {
        // The panel calls back into RunCommand for commands and into OnReurbAction for node
        // actions.
        return new ReurbPanel(CurrentDocument) { Run = RunCommand, Act = OnReurbAction };
    }

    public void ShowReurb(bool show)
    {
        this.Docking.SetVisible(cpk.iqh.av(), show);
        // The panel is refreshed only when it is being shown.
        if (show)
        {
            _reurbPanel?.Refresh();
        }
    }

    private void ScheduleReurbRefresh()
    {
        // While a refresh is pending, further calls return early, so bursts of changes produce one
        // posted flush at Background priority.
        if (_reurbRefreshPending || _reurbPanel == null || ReurbPanel == null)
        {
            return;
        }
        _reurbRefreshPending = true;
        Dispatcher.UIThread.Post(FlushReurbRefresh, DispatcherPriority.Background);
    }

    internal void OnReurbAction(ReurbNode node, string action)
    {
        var document = _document;
        if (document == null)
        {
            return;
        }
        // A node handle of 0 means the node has no entity.
        var entity = node.Handle == 0
            ? null
            : document.ModelSpace.Entities.FirstOrDefault(candidate => candidate.Handle == node.Handle);
        if (action == "reurb:selecionar")
        {
            if (entity != null)
            {
                GaW.SetSelection(new[] { entity });
            }
            // FollowLot is called even when no entity was found, receiving a null handle.
            _documentsPanel?.FollowLot(entity?.Handle);
            return;
        }
        if (action == "reurb:confrontantes")
        {
            // The two confrontant actions differ only in the boolean passed to ConfrontLotAsync,
            // and both run under BackgroundWork.GuardAsync.
            BackgroundWork.GuardAsync("Confrontantes", () => ConfrontLotAsync(node.Handle, false));
            return;
        }
        if (action == "reurb:confrontantes.lote")
        {
            BackgroundWork.GuardAsync("Confrontantes do lote", () => ConfrontLotAsync(node.Handle, true));
            return;
        }
        // A missing-side action on a node that is not a missing side falls through and is
        // eventually submitted as a command. Nodes of issue kind "marcos" target marker marks.
        var missingAction = action == "reurb:ausencia.localizar" || action == "reurb:ausencia.aparar";
        if (missingAction && node.IsMissingSide)
        {
            var markers = node.IssueKind == "marcos";
            if (action == "reurb:ausencia.localizar")
            {
                MarkMissing(markers, node.Handle, node.Side, node.From, node.To);
                return;
            }
            TrimMarks(markers, node.Handle, node.Side);
            return;
        }
        // Dot-prefixed shortcuts other than zoom are tried first. Unrecognised ones fall through
        // to command submission.
        if (action.StartsWith("reurb.", StringComparison.Ordinal) && action != "reurb.zoom" && TryReurbShortcut(action))
        {
            return;
        }
        if (action == "reurb.zoom")
        {
            // A point node whose position is the default vector skips the point zoom and falls to
            // the entity zoom.
            if (node.Kind == "ponto" && node.At != default(Vector3d))
            {
                ZoomToPoints(new[] { node.At });
                return;
            }
            if (node.Kind == "quadra")
            {
                // A block node selects every lot whose Quadra equals the node text. When no lot
                // matches, the action ends without zooming.
                var lots = ReurbStore.Lots(document)
                    .Where(lot => lot.Quadra == node.Text)
                    .Select(lot => (Entity)lot.Polyline)
                    .ToList();
                if (lots.Count > 0)
                {
                    GaW.SetSelection(lots);
                    ZoomToEntities(lots.ToArray());
                    return;
                }
            }
            else if (entity != null)
            {
                GaW.SetSelection(new[] { entity });
                ZoomToEntities(new[] { entity });
            }
            return;
        }
        // Any other action cancels an active command, selects the node's entity and submits the
        // action text as a one-step command sequence.
        if (_processor.IsCommandActive)
        {
            _processor.Cancel();
        }
        if (entity != null)
        {
            GaW.SetSelection(new[] { entity });
        }
        _processor.SubmitSequence(new[] { action });
        GBO.Focus(NavigationMethod.Unspecified, KeyModifiers.None);
    }

    internal Func<RenumberQuadraWindow, Task<bool>>? RenumberQuadraDialogOverride { get; set; }

    /// <summary>
    /// Returns true when the action was handled, including the case where frentes found no
    /// document.
    /// </summary>
    private bool TryReurbShortcut(string action)
    {
        if (action == "reurb.painel")
        {
            ShowReurb(!this.Docking.IsVisible(cpk.iqh.av()));
            return true;
        }
        if (action == "reurb.frentes")
        {
            var document = _document;
            if (document != null)
            {
                // Null is passed as the visibility; the message and refresh follow the returned
                // state.
                var visible = ReurbOps.SetFrontMarksVisible(document, null);
                WriteLine(visible ? "Marcas de frente visíveis." : "Marcas de frente ocultas.");
                ScheduleReurbRefresh();
            }
            return true;
        }
        if (action == "reurb.ausencias")
        {
            ToggleMissing(null);
            return true;
        }
        if (action == "reurb.ausencias.mostrar")
        {
            ToggleMissing(true);
            return true;
        }
        if (action == "reurb.documentos")
        {
            var panel = _documentsPanel;
            if (panel != null)
            {
                // Urban preference on the documents panel is cleared before the panel is shown.
                panel.PreferUrban = false;
            }
            ShowDocuments(true);
            return true;
        }
        return false;
    }
}
