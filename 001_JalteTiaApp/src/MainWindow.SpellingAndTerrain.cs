/*
 * Runs two host commands. The spell check gathers text entities for a dialog and applies each
 * accepted correction in its own "SPELL" transaction. The terrain viewer picks a surface and swaps
 * a carved surface for its source. It then builds the surface model and opens a non-modal viewer.
 * All the viewer's callbacks (map and imagery drapes, water drawing, drainage read, edit and undo)
 * route through one TerrainViewerClosure, which holds the document, surface, georeference and
 * viewer they share. The viewer joins _terrainWindows and is unhooked through its Closed handlers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using JalteTia.App.Commands;
using JalteTia.App.Dialogs;
using JalteTia.Assistant.Engineering.Terrain;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Editor;
using JalteTia.Editor.Spelling;
using JalteTia.Geo;
using JalteTia.Licensing;
using TerrainDefinition = JalteTia.Core.Terrain.TerrainDefinition;
using WaterAnalysis = JalteTia.Core.Terrain.WaterAnalysis;

namespace JalteTia.App;

/// <summary>The editor window — and <see cref="ICadHost"/>, so the command line can drive it.</summary>
public partial class MainWindow
    : Window, ICadHost
{
    /// <summary>
    /// Runs a spell check over the drawing's text. Needs both an open document and _editor; when either
    /// is missing it writes a message and returns without opening the dialog.
    /// </summary>
    private async Task CheckSpellingAsync()
    {
        Document? document = this._document;
        bool hasDoc = document != null;
        EditorSession? session = null;
        if (hasDoc)
        {
            // _editor is read only once _document is known to be non-null, so a null document never reaches
            // the second check.
            session = this._editor;
        }
        if (!hasDoc || session == null)
        {
            this.WriteLine(cpk.iqh.UJ());
            return;
        }
        // The dictionary is loaded only after the document and session checks pass, so nothing is
        // loaded when there is no drawing.
        SpellChecker checker = await this.Spelling.LoadAsync();
        // A missing dictionary is only reported; the dialog still opens with the checker as
        // loaded.
        if (!checker.HasDictionary)
        {
            this.WriteLine(cpk.iqh.CXI());
        }
        // Scope 0 is the whole drawing (model space and every layout), 1 the current space, 2 the selection.
        SpellCheckWindow spellCheckWindow = new SpellCheckWindow(checker,
                                                                 scope => SpellingScan.Find(checker, scope switch
                                                                 {
                                                                     2 => this.GaW.Selection,
                                                                     1 => document!.CurrentSpace.Entities,
                                                                     _ => document!.ModelSpace.Entities.Concat(document.Layouts.SelectMany(layout => layout.Block.Entities)),
                                                                 }),
                                                                 (issue, word, pending) =>
                                                                 {
                                                                     using Transaction tr = session.StartTransaction("SPELL");
                                                                     // Commit runs only when Replace reports a change;
                                                                     // otherwise the transaction is disposed uncommitted,
                                                                     // and the false result goes back to the dialog.
                                                                     bool replaced = SpellingScan.Replace(tr, issue, word, session.TextMeasurer, pending);
                                                                     if (replaced) tr.Commit();
                                                                     return replaced;
                                                                 },
                                                                 entity => this.ZoomToEntities(entity),
                                                                 () => _ = this.ShowUserDictionaryAsync());
        // With a non-empty selection the dialog starts on scope 2, the selection, instead of the
        // window's own initial scope.
        if (this.GaW.Selection.Count > 0)
        {
            spellCheckWindow.Scope.SelectedIndex = 2;
        }
        // When SpellDialogShown is set it receives the built window in place of the modal
        // ShowDialog over this window.
        Func<SpellCheckWindow, Task> spellDialogShown = this.SpellDialogShown;
        if (spellDialogShown != null)
        {
            await spellDialogShown(spellCheckWindow);
        }
        else
        {
            await spellCheckWindow.ShowDialog(this);
        }
    }

    /// <summary>
    /// Chooses the surface in order: the surface named by surfaceName; else the first selected
    /// surface insert whose definition reads; else the only uncarved surface. With no name, no
    /// selection and two uncarved surfaces, no surface is chosen and a message is written.
    /// </summary>
    private async Task ShowTerrainViewerAsync(string surfaceName, bool compare)
    {
        // Fields are filled on this closure as each check passes, so the callbacks bound to it
        // later see the document, surface, imagery and viewer.
        TerrainViewerClosure scope = new TerrainViewerClosure();
        scope.Host = this;
        // The license is checked before the document is read, so an unlicensed call writes nothing
        // about surfaces.
        if (!this.CheckLicense(LicenseArea.Terrain, cpk.iqh.cjT()))
        {
            return;
        }
        scope.Document = this._document;
        if (scope.Document == null)
        {
            return;
        }
        // A null name skips the lookup and goes straight to the selection fallback.
        TerrainSurface terrainSurface = (surfaceName == null) ? null : TerrainSurfaces.Find(scope.Document, surfaceName);
        if (terrainSurface == null)
        {
            List<Insert> list = this.SelectedSurfaces();
            Insert insert = null;
            TerrainDefinition definition = null;
            // Only list[0] is tried; if its definition cannot be read, the other selected inserts
            // are ignored.
            if (list != null && list.Count >= 1)
            {
                insert = list[0];
                definition = TerrainSurfaces.Read(insert);
            }
            terrainSurface = (definition != null) ? new TerrainSurface(insert, definition) : null;
            if (terrainSurface == null)
            {
                // Carved surfaces are excluded, so one original plus any number of carved copies
                // yields the original, while two originals yield null.
                List<TerrainSurface> list2 = TerrainSurfaces.All(scope.Document).Where(surface => surface.Definition.CarvedFrom is null).ToList();
                terrainSurface = (list2 != null && list2.Count == 1) ? list2[0] : null;
            }
        }
        TerrainSurface terrainSurface2 = terrainSurface;
        // A carved surface is replaced by the surface it was carved from when that name still
        // resolves; if the source is gone the carved surface itself is shown.
        string text = terrainSurface2?.Definition.CarvedFrom;
        if (text != null)
        {
            TerrainSurface terrainSurface3 = TerrainSurfaces.Find(scope.Document, text);
            if (terrainSurface3 != null)
            {
                terrainSurface2 = terrainSurface3;
            }
        }
        // Compare mode needs at least one drainage route on the resolved surface. A null surface
        // skips this and gets the messages below.
        if (compare && terrainSurface2 != null && TerrainDrainage.Routes(scope.Document, terrainSurface2.Name).Count == 0)
        {
            this.WriteLine(cpk.iqh.cjt());
            return;
        }
        if (terrainSurface2 == null)
        {
            // One message is written when the drawing has surfaces but none could be chosen, and
            // another when it has none.
            this.WriteLine(TerrainSurfaces.All(scope.Document).Any() ? cpk.iqh.cju() : cpk.iqh.cjU());
            return;
        }
        // The model is built from the resolved surface's insert, so a carved selection shows its
        // source's model.
        scope.Surface = TerrainSurfaces.Model(scope.Document, terrainSurface2.Insert).Model;
        if (scope.Surface == null)
        {
            this.WriteLine(cpk.iqh.cjV());
            return;
        }
        // The map drape provider is always passed to the viewer; only the imagery one is optional.
        Func<BoundingBox3d, Task<DrapeImage>> func = new Func<BoundingBox3d, Task<DrapeImage>>(scope.RenderMapDrapeAsync);
        Func<BoundingBox3d, Task<DrapeImage>> func2 = null;
        scope.ImagerySource = this.ImagerySource(MapKind.Aerial, out string? fileName);
        // The imagery drape provider is passed only when both the imagery map and georeference are present;
        // otherwise the viewer gets null for it.
        if (scope.ImagerySource != null)
        {
            scope.Georeference = this.geoRef;
            if (scope.Georeference != null)
            {
                func2 = new Func<BoundingBox3d, Task<DrapeImage>>(scope.RenderImageryDrapeAsync);
            }
        }
        scope.Viewer = new TerrainViewerWindow(terrainSurface2.Name, 
                                            scope.Surface, 
                                            terrainSurface2.Insert, 
                                            func, 
                                            func2) { WaterToDrawing = new Func<WaterAnalysis, float[], string, Task>(scope.DrawWaterAsync) };
        // Scene layers are built from the same document and surface model that the viewer
        // displays.
        scope.Viewer.SceneLayers = MainWindow.BuildGroupScenes(scope.Document, scope.Surface);
        scope.SurfaceName = terrainSurface2.Name;
        // Drainage reads, edits and undo go through the closure, keyed by the resolved surface
        // name instead of the one the caller passed.
        scope.Viewer.Drainage = new DrainageLink()
        {
            Surface = scope.SurfaceName,
            Read = new Func<DrainageContext>(scope.GetDrainageContext),
            Edit = new Func<string, Action<EditorSession, Transaction>, Task>(scope.RunTransactionAsync),
            Undo = new Func<bool, Task>(scope.SubmitAnswerAsync)
        };
        // The viewer is hooked to document changes and registered in the window's terrain list before Show, so events
        // raised while it opens are not missed. The Closed handlers are attached for its teardown.
        scope.Document.Changed += new EventHandler<DocumentChange>(scope.OnDocumentChanged);
        scope.Viewer.Closed += new EventHandler(scope.Unsubscribe);
        // A new array is built from the old list and the viewer, treating a null list as empty.
        this._terrainWindows = [.. this._terrainWindows ?? [], scope.Viewer];
        scope.Viewer.Closed += new EventHandler(scope.ForgetViewer);
        scope.Viewer.Show();
        // Compare mode is switched on only after Show, on the already visible viewer.
        if (compare)
        {
            await scope.Viewer.SetCompareAsync(true);
        }
    }
}
