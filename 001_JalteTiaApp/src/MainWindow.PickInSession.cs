/*
 * Runs interactive picks inside an editor session for the main window: points, entities, a screen
 * rectangle or a polygon, plus the flip and side-picking steps of the division workflow.
 * PickInSessionAsync turns each pick kind into session prompts and wraps the outcome in a
 * UserPickResult. The division methods share the _divisionSession field and check it again after
 * each await, so a session replaced during a prompt is left untouched. After they change
 * parameters or the base side, they call ResolveDivisionAsync.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Avalonia.Controls;
using JalteTia.App.Commands;
using JalteTia.App.Dialogs;
using JalteTia.Assistant.Engineering;
using JalteTia.Assistant.Engineering.Division;
using JalteTia.Assistant.Mcp;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Editor;
using JalteTia.Editor.Input;
using JalteTia.Rendering;

namespace JalteTia.App;

public partial class MainWindow : Window, ICadHost
{
    /// <summary>
    /// A cancelled prompt returns NoPick. Point and polygon results carry only points and entity
    /// results carry only entities. Window results carry both corners and the entities inside them.
    /// </summary>
    private async Task<UserPickResult> PickInSessionAsync(UserPickKind kind, EditorSession session, string prompt)
    {
        if (kind == UserPickKind.Point)
        {
            PromptResult point = await session.GetPointAsync(new PointPrompt { Message = prompt });
            return point.IsOk ? new UserPickResult(true, new[] { point.Point }, Array.Empty<Entity>(), null)
                           : NoPick;
        }
        if (kind == UserPickKind.Entity)
        {
            SelectionOutcome outcome = await ObjectSelector.SelectAsync(session, new SelectionOptions
            {
                Prompt = prompt,
                NextPrompt = UiText.NextObjectPrompt,
                UsePickFirst = false,
                AllowLockedLayers = true,
                Pick = PickFilters.Any,
            });
            List<Entity> entities = outcome.Entities;
            // A null or empty selection counts as no pick rather than as an empty success.
            return entities != null && entities.Count > 0
                ? new UserPickResult(true, Array.Empty<Vector3d>(), entities, null)
                : NoPick;
        }
        if (kind == UserPickKind.Window)
        {
            PromptResult first = await session.GetPointAsync(
                new PointPrompt { Message = prompt + UiText.WindowFirstCornerSuffix });
            if (!first.IsOk)
            {
                return NoPick;
            }
            Vector3d? opposite = await session.GetCornerAsync(UiText.WindowOppositeCorner, first.Point);
            if (!opposite.HasValue)
            {
                return NoPick;
            }
            DisplayList displayList = session.DisplayList;
            // Without a display list the window pick still succeeds, keeping both corners but
            // listing no entities.
            List<Entity> inside = displayList != null
                ? SelectionRegion.SelectScreenRectangle(displayList, first.Point, opposite.Value,
                    false, session.Ui.ViewTwist)
                : new List<Entity>();
            return new UserPickResult(true,
                new[] { first.Point, opposite.Value }, inside, null);
        }
        // Any kind not matched above falls through to polygon picking.
        var polygon = await ObjectSelector.GetPolylinePointsAsync(
            session, prompt + UiText.PolygonPromptSuffix, UiText.PolygonNextPoint, true);
        if (polygon == null)
        {
            return NoPick;
        }
        // A closed area needs at least three vertices.
        if (polygon.Count >= 3)
        {
            return new UserPickResult(true, polygon, Array.Empty<Entity>(), null);
        }
        // Two clicks give a failed result that still returns both points with a message, so the
        // caller can explain why.
        return new UserPickResult(false, polygon, Array.Empty<Entity>(), UiText.PolygonTooFewPoints);
    }
private async Task FlipDivisionAsync()
{
var division = _divisionSession;
if (division == null || GaW == null)
{
return;
}
Vector3d? clicked = await PickDivisionPointAsync(UiText.DivisionPickPoint);
if (!clicked.HasValue)
{
return;
}
var point = clicked.Value;
// Stops if the session changed during the pick, or if the click lies inside any piece of the first
// parcel. Only a click outside those pieces flips.
if (_divisionSession != division || (division.Solution?.Parcels.FirstOrDefault()?.Pieces.Any(piece => PieceContains(piece, point))) == true)
{
return;
}
if (division.Params[UiText.DivisionListKey] is JsonArray list && list.Count > 0)
{
// Toggles the count between 0 and 1: a positive count such as 3 becomes 0, while zero or a missing
// value becomes 1.
division.Params[UiText.DivisionCountKey] = GeoDivision.Number(division.Params[UiText.DivisionCountKey]).GetValueOrDefault() > 0 ? 0 : 1;
}
else
{
// Creates the direction object with its mode set if it is absent. A missing flip value reads as
// false, so the first toggle sets it to true.
var direction = division.Params[UiText.DivisionDirectionKey] as JsonObject
?? (JsonObject)(division.Params[UiText.DivisionDirectionKey] = new JsonObject { [UiText.DivisionModeKey] = UiText.DivisionModeValue });
direction[UiText.DivisionFlipKey] = !((bool?)direction[UiText.DivisionFlipKey]).GetValueOrDefault();
}
GaW.Refresh();
await ResolveDivisionAsync();
}
private async Task PickDivisionSidesAsync()
{
var division = _divisionSession;
if (division == null || GaW == null)
{
return;
}
var state = division.Matrix.State;
var vertexCount = state.Vertices.Count;
// Side indices in click order; clicking a side that is already picked removes it.
var picked = new List<int>();
division.PickedSides.Clear();
var filter = GeoPickFilters.Sides(state);
// Repeats until the prompt is cancelled or the division session is replaced.
while (_divisionSession == division)
{
PromptResult? result = await RequestPromptAsync(UiText.DivisionSidePrompt, filter, false);
if (!result.HasValue)
{
break;
}
var hit = result.Value.Hit;
var side = hit != null && hit.Index >= 0
    ? hit.Index
    : DivisionPanel.NearestSide(state, result.Value.Point);
if (!picked.Remove(side))
{
picked.Add(side);
}
division.PickedSides.Clear();
division.PickedSides.AddRange(
   picked.Select(index => state.Line(state.Vertices.Count - vertexCount + index)));
RefreshDivisionView();
}
// Clears the temporary highlights whether or not the picks are used.
division.PickedSides.Clear();
if (_divisionSession != division || picked.Count == 0)
{
RefreshDivisionView();
return;
}
var baseSide = GeoDivision.Picked(state, picked);
if (baseSide == null)
{
GaW.SetHint(UiText.DivisionSideNotFound);
RefreshDivisionView();
return;
}
SetBaseSide(baseSide);
await ResolveDivisionAsync();
}
private async Task<Vector3d?> PickDivisionPointAsync(string prompt, PickFilter? filter = null, bool allowNone = false)
{
var r = await RequestPromptAsync(prompt, filter, allowNone);
// Prefers the snapped hit point over the raw point. Returns null when the prompt is cancelled.
return r?.Hit?.Point ?? r?.Point;
}
}
