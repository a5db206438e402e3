/*
 * Runs the interactive review of an automatically proposed geo perimeter, and dispatches actions
 * started from a confrontante card block. On each pass the proposal loop redraws the summary,
 * drawing and markers, then waits for a point or keyword. It toggles a picked survey vertex,
 * switches between review and applied modes, abandons, or builds the perimeter from the
 * accumulated included and excluded vertices. The card path resolves the active session, the
 * picked insert, the stored geo state and the card's group before running the chosen action.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia.Controls;
using JalteTia.App.Commands;
using JalteTia.App.Dialogs;
using JalteTia.Assistant.Engineering;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Editor;
using JalteTia.Geo.Points;

namespace JalteTia.App;

public partial class MainWindow : Window, ICadHost
{
    /// <summary>
    /// Aplica proposta via AutoProposal.
    /// </summary>
    private async Task ProposeGeoPerimeterAsync(Document document, double annotationScale, double areaScale, EditorSession session)
    {
        // These lists live outside the loop so vertex toggles accumulate across prompts until
        // MakeGeoPerimeter receives them.
        var included = new List<string>();
        var excluded = new List<string>();
        GeoAutoProposal proposal;
        try
        {
            // Only InvalidOperationException is handled here. The proposal panel is not cleared
            // because nothing has been shown on it yet.
            proposal = GeoPerimeter.AutoProposal(document, null, null);
        }
        catch (InvalidOperationException ex)
        {
            WriteLine(ex.Message);
            _geoPanel?.Reload();
            return;
        }

        try
        {
            // While false the proposal is under review. Once true, cancel, ENTER or a keyword drop
            // back to review instead of ending the command.
            bool appliedPerimeter = false;
            while (true)
            {
                // The area is multiplied by areaScale twice because area grows with the square of
                // length: a raw area of 10 with areaScale 0.5 shows 2.5.
                var propSummary = $"O envelope contem {proposal.How} / Vertices {proposal.Positions.Count} Area: {GeoPerimeter.FormatArea(PerimeterMath.Area(proposal.Positions) * areaScale * areaScale)}m\n"
                    + (proposal.Inside.Count > 0 ? "\nDentro de Protecao Ambiental Incluso:\n" + proposal.InsideText + "\n" : string.Empty);
                _geoPanel?.ShowProposal(propSummary);
                _geoPanel?.ShowDrawing(proposal.Positions, areaScale);
                if (!appliedPerimeter)
                    WriteLine(propSummary);

                var (solidPreview, dottedPreview) = GeoElectionMarkers(document, proposal, annotationScale);

                PromptResult result = await session.GetPointAsync(new PointPrompt
                {
                    Message = appliedPerimeter
                        ? "Aceitou o perímetro: clique vértices no mapa para remarcar, ENTER para terminar, F digita direto."
                        : "Clique o segundo vértice do envelope, ENTER para aceitar.",
                    Keywords = appliedPerimeter ? GeoProposalKeywordsAppliedPerimeter : GeoProposalKeywords,
                    AllowNone = true,
                    Pick = GeoPickFilters.SurveyVertices(document),
                    Preview = _ => solidPreview,
                    DottedPreview = _ => dottedPreview,
                });

                // This test runs before the abandon test so that, in applied mode, cancel returns
                // to review rather than quitting.
                if (appliedPerimeter &&
                    (result.IsCancel || result.Status == PromptStatus.None || result.IsKeyword(cpk.iqh.BXW())))
                {
                    appliedPerimeter = false;
                    continue;
                }

                if (result.IsCancel || result.IsKeyword(cpk.iqh.CoP()))
                {
                    WriteLine(cpk.iqh.cGC());
                    return;
                }

                if (result.IsKeyword(cpk.iqh.cGc()))
                {
                    appliedPerimeter = true;
                    continue;
                }

                if (result.IsOk)
                {
                    // TogglePickedVertex may replace the proposal through ref, so the next pass
                    // redraws from the updated positions.
                    TogglePickedVertex(result.Point, document, annotationScale, included, excluded, ref proposal);
                    continue;
                }

                // Any other status or keyword is ignored and the prompt repeats. Only an empty
                // response or one keyword falls through to build the perimeter.
                if (result.Status != PromptStatus.None && !result.IsKeyword(cpk.iqh.cGD()))
                    continue;

                MakeGeoPerimeter(document, session, proposal.Positions, proposal.How, included, excluded);
                return;
            }
        }
        finally
        {
            // This runs on every exit from the loop, whether abandoning or building, so the panel
            // never keeps a stale proposal.
            _geoPanel?.ShowProposal(null);
            _geoPanel?.Reload();
        }
    }

    private async Task RunGeoCardActionAsync(string action)
    {
        if (!TryGetActiveSession(out Document document, out EditorSession session, false))
            return;

        // This action needs no card, so it is handled before the user is asked to pick one.
        if (action == cpk.iqh.aXP())
        {
            await GeoStyleDialog(document, session);
            return;
        }

        Insert insert = await PickCardBlockAsync(document, session);
        if (insert == null)
            return;

        GeoState state = GeoPerimeter.Read(document, null);
        // The card is read only when geo state exists. A missing state and an unreadable card both
        // print the same message.
        GeoConfrontanteCard.CardData card = state != null ? GeoConfrontanteCard.Read(insert) : null;
        if (state == null || card == null)
        {
            WriteLine(cpk.iqh.cEv());
            return;
        }

        GeoConfrontanteGroup group = GeoConfrontanteCard.GroupOf(state, card);
        if (group == null)
        {
            WriteLine(cpk.iqh.BG() + card.Name + cpk.iqh.cGd());
            return;
        }

        // An action that matches no branch does nothing.
        if (action == cpk.iqh.awM())
        {
            await GeoAction(new GeoPanelAction(GeoPanelActionKind.Edit, group.Name, null, null, null));
        }
        else if (action == cpk.iqh.aXJ())
        {
            await GeoAction(new GeoPanelAction(GeoPanelActionKind.Remove, group.Name, null, null, null));
        }
        else if (action == cpk.iqh.aXh())
        {
            await RunGeoGroupCommandAsync(document, session, group.Name);
        }
        else if (action == cpk.iqh.aXG())
        {
            await GeoSeleçãoManual(session, state, group, insert);
        }
        else if (action == cpk.iqh.aXM())
        {
            await GeoCardTextAsync(insert);
        }
        else if (action == cpk.iqh.aXk())
        {
            // Opens the SIGEF table, selects a tab and prints the group's stretch and side counts.
            ShowSigefTable(true);
            _sigefTablePanel?.SelectTab(cpk.iqh.FQ());
            WriteLine(cpk.iqh.BG() + group.Name + cpk.iqh.Bpo()
                + GeoPerimeter.StretchCount(group.Stretches.Count) + cpk.iqh.Bj()
                + GeoPerimeter.SideCount(group.SideCount) + cpk.iqh.eR());
        }
    }
}
