/*
 * Applies geo panel actions to the sides of a document's map boundary, and lets the user draw a
 * new map corner by corner. GeoAction reads the boundary state once and finds the side indices the
 * action targets. It then builds the replacement side and a message, and writes the change inside
 * one "GEO" transaction before logging and reloading the panel. GeoAdd runs a prompt loop that
 * collects corners in a draft list, with undo, closing and duplicate checks. It hands the finished
 * corners, a picked polyline or the survey points to the map creation helpers.
 */
using System;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.Skia;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Geo.Cadastro;
using JalteTia.Geo.Points;
using JalteTia.App.Commands;
using JalteTia.App.Dialogs;
using JalteTia.Rendering;
using JalteTia.Editor.Input;
using JalteTia.Assistant.Engineering;
using JalteTia.Editor;
using System.Collections.Concurrent;
using JalteTia.Licensing;

namespace JalteTia.App
{
    public partial class MainWindow : Window, ICadHost
    {
        public async Task GeoAction(GeoPanelAction a)
        {
            if (!TryGetSession(out Document document, out EditorSession session, false)) return;
            // Without a boundary state there is nothing to act on, so the action ends quietly.
            GeoState state = GeoPerimeter.Read(document);
            if (state == null) return;
            int vertexCount = state.Vertices.Count;
            // A Fill with a stretch skips name matching: the stretch alone gives the sides.
            // GeoConfrontante then handles them, and the action ends there.
            if (a != null && a.Kind == GeoPanelActionKind.Fill && a.Stretch != null)
            {
                GeoStretch fillStretch = a.Stretch!.Value;
                List<int> sides = new List<int>();
                sides.AddRange(fillStretch.Sides(vertexCount));
                await GeoConfrontante(document, session, state, (IReadOnlyList<int>)sides, false);
                return;
            }
            // Side i is kept when SideMatches accepts it for this action. If only sides 1 and 3
            // match, list is [1, 3], and those indices are the default targets.
            List<int> list = Enumerable.ToList<int>(Enumerable.Where<int>(Enumerable.Range(0, vertexCount), (int i) => SideMatches(state, i, a)));
            if (list.Count == 0)
            {
                WriteLine("Map '" + a.Name + "' isn't found.");
                return;
            }
            GeoSide newSide = null;
            CadProperty linkedProperty = null;
            List<int> targetSides = list;
            string message;
            switch (a.Kind)
            {
                case GeoPanelActionKind.RemoveStretch:
                    {
                        if (a.Stretch == null)
                        {
                            return;
                        }
                        GeoStretch stretch = a.Stretch!.Value;
                        // Only sides that are both in the stretch and carry the label are
                        // targeted. A stretch over sides 2, 3, 4 with the label on 3, 4, 7 gives
                        // [3, 4]. An empty result stops the action later, before any transaction
                        // starts.
                        targetSides = Enumerable.ToList<int>(Enumerable.Intersect<int>(stretch.Sides(vertexCount), (IEnumerable<int>)list));
                        // Writing a blank GeoSide over the targets is what removes the label from
                        // them.
                        newSide = new GeoSide();
                        // GeoArea reports the count and summed length of only the sides being
                        // cleared.
                        message = "Removed stretch " + GeoPerimeter.StretchText(state, stretch) + " of label '" + a.Name + "', " + $"merged with its " + MainWindow.GeoArea(targetSides.Count, Enumerable.Sum<int>((IEnumerable<int>)targetSides, iKh4 => state.SideLength(iKh4))) + ".";
                        break;
                    }
                case GeoPanelActionKind.Remove:
                    // Remove targets every matched side, not just one stretch.
                    newSide = new GeoSide();
                    message = "Removed label '" + a.Name + "', " + $"merged with its " + MainWindow.GeoArea(list.Count, Enumerable.Sum<int>((IEnumerable<int>)list, iKh3 => state.SideLength(iKh3))) + ".";
                    break;
                case GeoPanelActionKind.Merge:
                    {
                        string target = a.Target;
                        if (target == null)
                        {
                            return;
                        }
                        // The target must differ from the source name, ignoring case. If no side
                        // has the target name, newSide stays null and the merge is dropped silently.
                        newSide = Enumerable.FirstOrDefault<GeoSide>((IEnumerable<GeoSide>)state.Sides, (GeoSide side) => !string.Equals(side.Name, a.Name, StringComparison.OrdinalIgnoreCase) && string.Equals(side.Name, target, StringComparison.OrdinalIgnoreCase));
                        message = "Merged label '" + a.Name + "' into '" + target + "'.";
                        break;
                    }
                case GeoPanelActionKind.Edit:
                    {
                        List<GeoStretch> stretches = GeoPerimeter.Stretches(vertexCount, (IEnumerable<int>)list);
                        // The header shows the count and total length of the matched sides and the
                        // number of contiguous stretches they form. The fields start from the
                        // first matched side, and the names, templates and custom fields of all
                        // sides are offered as choices.
                        GeoConfrontanteWindow dialog = new GeoConfrontanteWindow(MainWindow.GeoArea(list.Count, Enumerable.Sum<int>((IEnumerable<int>)list, iKh2 => state.SideLength(iKh2))) + " — contíguos: " + GeoPerimeter.StretchCount(stretches.Count), GeoPerimeter.Names(document), state.Sides[list[0]], Descritivo.TemplatesOf(state), Descritivo.CustomFields((IEnumerable<GeoSide>)state.Sides))
                        {
                            CardStyle = GeoCardStyles.Resolve(state, null),
                            FocusField = a.Focus
                        };
                        // When GeoConfrontanteDialog is set, it supplies the result in place of
                        // the modal ShowDialog call.
                        Func<GeoConfrontanteWindow, Task<GeoSide>> dialogHook = GeoConfrontanteDialog;
                        if (dialogHook != null)
                        {
                            newSide = await dialogHook(dialog);
                        }
                        else
                        {
                            newSide = await dialog.ShowDialog<GeoSide>((Window)this);
                        }
                        // The linked property is read even after a cancel, but it is only used if
                        // the edit goes on to the transaction.
                        linkedProperty = dialog.LinkedProperty;
                        // Keyboard focus goes back to GBO once the dialog has closed.
                        GBO.Focus();
                        if (newSide != null)
                        {
                            // Names are compared ignoring case, so a rename that only changes case
                            // is reported as an edit of the same label.
                            message = ((!string.Equals(newSide.Name, a.Name, StringComparison.OrdinalIgnoreCase)) ? ("Edited label '" + a.Name + "' to '" + newSide.Name + "'.") : ("Edited label '" + newSide.Name + "' (remarks + ID card)."));
                        }
                        else
                        {
                            message = string.Empty;
                        }
                        break;
                    }
                default:
                    return;
            }
            // A null newSide covers a cancelled dialog and a merge without a target. Empty targets
            // cover a stretch that shares no side with the label.
            if (newSide == null || targetSides.Count == 0)
            {
                return;
            }
            // An empty result from the dialog is never written, so Edit cannot blank a label;
            // removal goes through the Remove kinds.
            if (a.Kind == GeoPanelActionKind.Edit && newSide.IsEmpty)
            {
                return;
            }
            using Transaction transaction = document.StartTransaction("GEO");
            if (a.Kind == GeoPanelActionKind.Edit)
            {
                // Edit renames by the old label name through Rename instead of overwriting the
                // indices in targetSides.
                GeoPerimeter.Rename(session, transaction, state, a.Name, newSide);
            }
            else
            {
                GeoPerimeter.SetSides(session, transaction, state, (IEnumerable<int>)targetSides, newSide);
            }
            // This runs for every kind; linkedProperty stays null unless the edit dialog set one.
            DrawCadastroReference(document, transaction, linkedProperty);
            transaction.Commit();
            WriteLine(message);
            _geoPanel?.Reload();
        }

        public async Task GeoAdd()
        {
            // The license check runs before any session is taken, so an unlicensed call touches
            // nothing.
            if (!CheckLicense(LicenseArea.Geo, "Set a project scale before placing points."))
            {
                return;
            }
            if (!TryGetSession(out Document document, out var session, true))
            {
                return;
            }
            // glasses converts meters into drawing units and also scales the panel's drawing
            // preview.
            double glasses = PaperUnits.MetersPerUnit(document);
            List<Vector3d> pts = Enumerable.ToList<Vector3d>(Enumerable.Select<(Insert, SurveyPoint), Vector3d>(PointSurvey.Points(document), ((Insert Pt, SurveyPoint Pp) hlLM8) => hlLM8.Pt.InsertPoint));
            // Marker size follows the project scale. A scale of 1000 with 1 meter per unit gives
            // 1000 / 1000 × 1.5 / 1 = 1.5, so the preview circles get a radius of 0.12 × 1.5 =
            // 0.18 units.
            double magnifyingGlass = PointSurvey.ProjectScale(document) / 1000.0 * 1.5 / glasses;
            List<Vector3d> draft = new List<Vector3d>();
            PickFilter snap = GeoPickFilters.SurveyVertices(document);
            while (true)
            {
                // isFirst switches both the prompt text and the keyword set, so some keywords are
                // only offered before the first corner.
                bool isFirst = draft.Count == 0;
                PromptResult pick = await session.GetPointAsync(new PointPrompt
                {
                    Message = (isFirst ? "Map boundary: select the first corner (it orients the label text)" : "Next corner of the map"),
                    Keywords = (isFirst ? MainWindow.GeoFirstKeywords : MainWindow.GeoNextKeywords),
                    AllowNone = true,
                    Pick = snap,
                    Preview = ((Vector3d cursor) => draft.Append(cursor).Select((Vector3d p) => (Entity)new Arc(document.CurrentLayer, p, 0.12 * magnifyingGlass, 0.0, 360.0)).ToList())
                });
                // Cancelling keeps no draft corners; the panel is simply reloaded.
                if (pick.IsCancel)
                {
                    _geoPanel?.Reload();
                    break;
                }
                // Pressing Enter or choosing Nothing at the first prompt builds the map from the
                // survey points instead of drawing it.
                if (isFirst && (pick.Status == PromptStatus.None || pick.IsKeyword("Nothing")))
                {
                    await GeoAddFromSurvey(document, session, glasses, magnifyingGlass);
                    break;
                }
                if (isFirst && pick.IsKeyword("POLYLINE"))
                {
                    (Entity, Vector3d)? geoShare = await ObjectSelector.PickOneAsync(session, PickFilters.Of<Polyline>("Select the polyline of the new map:", null, null, "No polyline in the drawing."), "Polyline of the new map", false);
                    if (geoShare.HasValue && geoShare.Value.Item1 is Polyline polyline)
                    {
                        // Only vertex locations are used and bulges are ignored, so arc segments
                        // become straight chords; the message says so.
                        CreateGeoMap(document, session, polyline.Vertices.Select((PolylineVertex v) => v.Location).ToList(), "Map from the polyline." + (polyline.Vertices.Any((PolylineVertex v) => v.Bulge != 0) ? " (straight approximation)" : string.Empty), null, null);
                    }
                    else
                    {
                        WriteLine("CANCEL");
                        _geoPanel?.Reload();
                    }
                    break;
                }
                // UNDO drops the last corner; on an empty draft it changes nothing, and the panel
                // preview is redrawn either way.
                if (pick.IsKeyword("UNDO"))
                {
                    if (draft.Count > 0)
                    {
                        draft.RemoveAt(draft.Count - 1);
                    }
                    _geoPanel?.ShowDrawing(draft, glasses);
                    continue;
                }
                // An empty Enter at the first prompt is already taken above, so here only Done
                // with an empty draft reaches the three-point message.
                if (pick.Status == PromptStatus.None || pick.IsKeyword("Done"))
                {
                    if (draft.Count >= 3)
                    {
                        CreateGeoMap(document, session, draft, "Map created.", null, null);
                        break;
                    }
                    WriteLine("A map needs at least 3 points.");
                    continue;
                }
                if (!pick.IsOk)
                {
                    continue;
                }
                // Anchors adjusts the picked point before the distance checks and before it is
                // stored.
                Vector3d point = Anchors(pick.Point);
                // Clicking the first corner again closes the map once there are at least 3
                // corners; that closing click is not added as a new corner.
                if (draft.Count >= 3 && MainWindow.Distance(point, draft[0]) < 1E-06)
                {
                    CreateGeoMap(document, session, draft, "Map closed.", null, null);
                    break;
                }
                // With fewer than 3 corners, clicking the first corner again is rejected here as a
                // duplicate.
                if (draft.Any((Vector3d p) => MainWindow.Distance(p, point) < 1E-06))
                {
                    WriteLine("Too close to a vertex — keep clear of the points so the text stays legible.");
                    continue;
                }
                draft.Add(point);
                _geoPanel?.ShowDrawing(draft, glasses);
            }
        }
    }
}
