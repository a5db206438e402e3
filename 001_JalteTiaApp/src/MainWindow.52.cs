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
    /// Runs a spell check over the drawing's text. Needs both an open document and fvB; when either
    /// is missing it writes a message and returns without opening the dialog.
    /// </summary>
    private async Task CheckSpellingAsync()
    {
        Document? document = this.fva;
        bool hasDoc = document != null;
        EditorSession? session = null;
        if (hasDoc)
        {
            // fvB is read only once fva is known to be non-null, so a null document never reaches
            // the second check.
            session = this.fvB;
        }
        if (!hasDoc || session == null)
        {
            this.WriteLine(cpk.iqh.UJ());
            return;
        }
        SpellChecker checker = await this.Spelling.LoadAsync();
        // A missing dictionary only produces a message; the dialog still opens with whatever
        // LoadAsync returned.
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
                                                                     bool replaced = SpellingScan.Replace(tr, issue, word, session.TextMeasurer, pending);
                                                                     if (replaced) tr.Commit();
                                                                     return replaced;
                                                                 },
                                                                 entity => this.ZoomToEntities(entity),
                                                                 () => _ = this.ShowUserDictionaryAsync());
        // When entities are selected, the dialog starts on scope option index 2 instead of its
        // default.
        if (this.GaW.Selection.Count > 0)
        {
            spellCheckWindow.Scope.SelectedIndex = 2;
        }
        // When SpellDialogShown is set, it receives the window in place of the modal ShowDialog
        // call.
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
    /// Opens the terrain viewer for surfaceName, or for a surface picked from context when the name
    /// is null or not found. With compare set, the surface must have at least one drainage route.
    /// </summary>
    private async Task ShowTerrainViewerAsync(string surfaceName, bool compare)
    {
        MainWindow.dcn scope = new MainWindow.dcn();
        scope.gYW = this;
        // Stops silently when the Terrain licence area check fails.
        if (!this.A(LicenseArea.Terrain, cpk.iqh.cjT()))
        {
            return;
        }
        scope.gYx = this.fva;
        if (scope.gYx == null)
        {
            return;
        }
        TerrainSurface terrainSurface = (surfaceName == null) ? null : TerrainSurfaces.Find(scope.gYx, surfaceName);
        // Fallback order: the first insert from cS that carries a terrain definition, then the
        // only surface that passes the filter. Two or more matches leave the surface null.
        if (terrainSurface == null)
        {
            List<Insert> list = this.cS();
            Insert insert = null;
            TerrainDefinition definition = null;
            if (list != null && list.Count >= 1)
            {
                insert = list[0];
                definition = TerrainSurfaces.Read(insert);
            }
            terrainSurface = (definition != null) ? new TerrainSurface(insert, definition) : null;
            if (terrainSurface == null)
            {
                List<TerrainSurface> list2 = TerrainSurfaces.All(scope.gYx).Where(new Func<TerrainSurface, bool>(MainWindow.csb.gQD.A)).ToList();
                terrainSurface = (list2 != null && list2.Count == 1) ? list2[0] : null;
            }
        }
        TerrainSurface terrainSurface2 = terrainSurface;
        // A carved surface is swapped for the surface it was carved from, but only when that
        // source still exists; otherwise the carved one is kept.
        string text = terrainSurface2?.Definition.CarvedFrom;
        if (text != null)
        {
            TerrainSurface terrainSurface3 = TerrainSurfaces.Find(scope.gYx, text);
            if (terrainSurface3 != null)
            {
                terrainSurface2 = terrainSurface3;
            }
        }
        // Compare mode is refused before the viewer opens when the chosen surface has no drainage
        // routes.
        if (compare && terrainSurface2 != null && TerrainDrainage.Routes(scope.gYx, terrainSurface2.Name).Count == 0)
        {
            this.WriteLine(cpk.iqh.cjt());
            return;
        }
        if (terrainSurface2 == null)
        {
            // The message depends on whether the drawing has any terrain surface at all.
            this.WriteLine(TerrainSurfaces.All(scope.gYx).Any() ? cpk.iqh.cju() : cpk.iqh.cjU());
            return;
        }
        scope.gYy = TerrainSurfaces.Model(scope.gYx, terrainSurface2.Insert).Model;
        if (scope.gYy == null)
        {
            this.WriteLine(cpk.iqh.cjV());
            return;
        }
        Func<BoundingBox3d, Task<DrapeImage>> func = new Func<BoundingBox3d, Task<DrapeImage>>(scope.A);
        Func<BoundingBox3d, Task<DrapeImage>> func2 = null;
        scope.gYw = this.A(MapKind.Aerial, out string fileName);
        // The imagery drape provider is passed only when both the imagery map and fwY are present;
        // otherwise the viewer gets null for it.
        if (scope.gYw != null)
        {
            scope.gYX = this.fwY;
            if (scope.gYX != null)
            {
                func2 = new Func<BoundingBox3d, Task<DrapeImage>>(scope.a);
            }
        }
        scope.gYZ = new TerrainViewerWindow(terrainSurface2.Name, 
                                            scope.gYy, 
                                            terrainSurface2.Insert, 
                                            func, 
                                            func2) { WaterToDrawing = new Func<WaterAnalysis, float[], string, Task>(scope.A) };
        scope.gYZ.SceneLayers = MainWindow.A(scope.gYx, scope.gYy);
        scope.gYY = terrainSurface2.Name;
        scope.gYZ.Drainage = new DrainageLink()
        {
            Surface = scope.gYY,
            Read = new Func<DrainageContext>(scope.A),
            Edit = new Func<string, Action<EditorSession, Transaction>, Task>(scope.A),
            Undo = new Func<bool, Task>(scope.A)
        };
        // The viewer is hooked to document changes and registered in fZv before Show, so events
        // raised while it opens are not missed. The Closed handlers are attached for its teardown.
        scope.gYx.Changed += new EventHandler<DocumentChange>(scope.A);
        scope.gYZ.Closed += new EventHandler(scope.A);
        this.fZv.Add(scope.gYZ);
        scope.gYZ.Closed += new EventHandler(scope.a);
        scope.gYZ.Show();
        // Compare mode is switched on only after the window is shown.
        if (compare)
        {
            await scope.gYZ.SetCompareAsync(true);
        }
    }
}
