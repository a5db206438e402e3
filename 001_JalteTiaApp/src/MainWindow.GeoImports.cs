/*
 * Handles three geo actions on the main window: applying a precheck item, importing a cadastro
 * file, and importing survey points. ApplyGeoPrecheckItemAsync opens property data, highlights
 * perimeter vertices for geo selection and area items, or otherwise submits the item's command.
 * ImportCadastroAsync asks for a file and then a password, and reports the service description if
 * either is cancelled. ImportPointsAsync makes all document changes in one transaction, loading
 * points as a compact cloud or as separate inserts and optionally building a TIN surface from the
 * group, then commits, refreshes the display and zooms to the imported extent.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using JalteTia.App.Commands;
using JalteTia.App.Dialogs;
using JalteTia.Assistant.Commands;
using JalteTia.Assistant.Engineering;
using JalteTia.Assistant.Engineering.Terrain;
using JalteTia.Core.Commands;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Terrain;
using JalteTia.Core.Work;
using JalteTia.Editor;
using JalteTia.Geo.Cadastro;
using JalteTia.Geo.Points;
using JalteTia.Rendering;
using JalteTia.Core.Model.Editing;

namespace JalteTia.App;

public partial class MainWindow : Window, ICadHost
{
    private async Task ApplyGeoPrecheckItemAsync(GeoPrecheckItem item)
    {
        // Items whose command equals the value of cpk.iqh.jb() open property data for their target
        // and stop here.
        if (item.Command == cpk.iqh.jb())
        {
            await PropertyDataAsync(item.Target);
            return;
        }
        // The or pattern binds inside the is test, so either key qualifies only when a document is
        // open.
        if (item.Key is "geo.selection" or "geo.area" && _document != null)
        {
            var geoPerimeter = GeoPerimeter.Read(_document);
            // When no perimeter can be read, control falls through to submitting the item's
            // command.
            if (geoPerimeter != null)
            {
                ShowGeoPanel(true);
                int count = geoPerimeter.Vertices.Count;
                // Drops out-of-range indices; with 4 perimeter vertices, [-1, 2, 5] becomes [2].
                var selected = item.Vertices.Where((int vertex) => vertex >= 0 && vertex < count).ToList();
                if (selected.Count > 0)
                {
                    var entity = item.Target;
                    // Prefers indices that also exist on the target entity and falls back to all
                    // in-range indices when none do. With a 3-vertex target, [1, 7] keeps [1],
                    // while [7, 8] keeps [7, 8].
                    List<int> onTarget = ((entity == null) ? selected : selected.Where((int index) => index < item.Target.VertexCount).ToList());
                    var values = onTarget.Count > 0 ? onTarget : selected;
                    HighlightAssistantEntities(values.SelectMany(geoPerimeter.Vertex).ToList());
                }
                if (item.Key == "geo.selection")
                {
                    var target = item.Target;
                    if (target != null)
                    {
                        // Queued through the processor with the last perimeter index, count - 1.
                        _processor.RunInternal(cpk.iqh.JR(), async () => await ResizeGeoVertex(target, count - 1));
                    }
                }
                // Returning here means a geo item with a readable perimeter never submits its
                // command, even if nothing was highlighted.
                return;
            }
        }
        SubmitCommandAndFocus(item.Command);
    }

    private async Task<string> ImportCadastroAsync(Window owner)
    {
        var firstFile = await PickCadastroFileAsync(cpk.iqh.BLQ(), owner);
        if (firstFile == null)
        {
            // Cancelling the file picker returns the service description instead of importing.
            return CadastroService.Describe();
        }
        var secondFile = await AskCadastroPassword(owner, false);
        // The dialog result is passed to ImportFile as its third argument; a null result also
        // returns the description.
        return secondFile == null ? CadastroService.Describe() : cpk.iqh.cgU() + CadastroTransfer.ImportFile(CadastroService.Db, firstFile, secondFile).Text;
    }

    private async Task ImportPointsAsync(PointImportPlan plan, Document document, EditorSession session)
    {
        var invariant = CultureInfo.GetCultureInfo(cpk.iqh.bR());
        var options = plan.Options;
        var profile = plan.Reading.Profile;
        // The base name comes from the first deferred file, then from the first point's source,
        // then from cpk.iqh.YD().
        string baseName = Path.GetFileNameWithoutExtension(plan.DeferredFiles?.FirstOrDefault() ?? plan.Reading.Points.FirstOrDefault()?.Source ?? cpk.iqh.YD());
        // A surface reads its points by group, so an empty group name is replaced with a unique
        // one.
        if (plan.GenerateSurface && options.Group.Length == 0)
        {
            options = options with
            {
                Group = PointGroups.UniqueName(document, baseName.Length > 0 ? baseName : cpk.iqh.YD())
            };
        }
        TerrainSurfaces.EnsureReactor();
        BoundingBox3d? bounds = null;
        using Transaction transaction = document.StartTransaction(cpk.iqh.Jd());
        if (options.Compact)
        {
            string importName = PointGroups.UniqueName(document, options.Group.Length > 0 ? options.Group : baseName);
            var deferredFiles = plan.DeferredFiles;
            var geo = document.Settings.Geo;
            // Reading runs under a cancellable progress dialog and returns points, a group name,
            // positions and messages as one tuple.
            var loaded = await RunProgressAsync(title: "Batch point import", work: (WorkItem workItem) =>
                // Missing files and unread lines come back as notes; the second item is the packed point text.
                ReadSurfacePoints(deferredFiles, geo, profile, options, plan, invariant)
            , cancellable: true).ConfigureAwait(continueOnCapturedContext: true);
            List<SurfacePoint> points = loaded.Item1;
            string groupName = loaded.Item2;
            List<Vector3d> positions = loaded.Item3;
            List<string> messages = loaded.Item4;
            foreach (string message in messages)
            {
                WriteLine(message);
            }
            // Returning before Commit leaves the transaction uncommitted when it is disposed.
            if (points.Count == 0)
            {
                WriteLine(cpk.iqh.cgV());
                return;
            }
            Insert insert = PointGroups.CreateCompact(session, transaction, importName, string.Join(cpk.iqh.lQ(), (plan.DeferredFiles ?? Array.Empty<string>()).Select((string file) => Path.GetFileName(file))), points.Count, groupName, positions);
            PointGroups.Remember(insert, points);
            // The group is switched to the compact import's name so the surface step below reads
            // this cloud.
            options = options with
            {
                Group = importName
            };
            bounds = BoundingBox3d.FromPoints(positions);
            WriteLine(string.Create(invariant, $"Compact point cloud '{importName}': {points.Count:N0} points."));
        }
        else
        {
            PointImportResult importResult;
            var reading = plan.Reading;
            var files = plan.DeferredFiles;
            if (files != null)
            {
                // Deferred files are read again here, and the result replaces the plan's reading.
                reading = await RunProgressAsync(title: "Load raw points", work: (workItem) => ReadPointFiles(document, profile, files), cancellable: false);
            }
            // Readings with at least fYg points import under a progress dialog, and smaller ones
            // import directly.
            if (reading.Points.Count >= fYg)
            {
                importResult = await RunProgressAsync(title: "Batch point import", work: (workItem) => ImportPointReading(session, transaction, reading, options), cancellable: false);
            }
            else
            {
                importResult = PointSurvey.Import(session, transaction, reading, options, null);
            }
            double? symbolScale = options.SymbolScale;
            if (symbolScale.HasValue)
            {
                PointProfiles.SymbolScale = symbolScale.GetValueOrDefault();
            }
            string credential = plan.Credential;
            if (credential != null)
            {
                var projectSettings = document.Settings.Project;
                // The credential goes into a clone, so the undo delegate can restore the original
                // settings object and the redo delegate can reapply the clone.
                var project = projectSettings.Clone();
                project[cpk.iqh.bXv()] = credential;
                document.Settings.Project = project;
                transaction.Record(delegate
                {
                    document.Settings.Project = projectSettings;
                }, delegate
                {
                    document.Settings.Project = project;
                }, false);
                WriteLine(cpk.iqh.cgX() + credential + cpk.iqh.cgx());
            }
            // One summary line, extended with skipped files, drawn lines, a traverse note and the
            // group name only when each applies.
            WriteLine($"{importResult.Summary}{((reading.Errors.Count > 0) ? $"  Skipped {reading.Errors.Count} file(s) with problems." : string.Empty)}{((importResult.Lines.Count > 0) ? $"  {importResult.Lines.Count} line feature(s) drawn." : string.Empty)}{((importResult.Traverse != null) ? cpk.iqh.cgZ() : string.Empty)}{((options.Group.Length > 0) ? (cpk.iqh.cgz() + options.Group + cpk.iqh.atY()) : string.Empty)}");
            if (importResult.ScaleDefined > 0)
            {
                WriteLine(ProjectScale.DefinedMessage(importResult.ScaleDefined));
            }
            if (importResult.LabelsSkipped)
            {
                WriteLine(string.Create(invariant, $"A dense survey: {importResult.Inserts.Count:N0} labels were skipped as placement results; run pmtext to add only the labels you want."));
            }
            if (importResult.Inserts.Count > 0)
            {
                // Bounds stay null when nothing was inserted, which turns off the zoom below.
                bounds = BoundingBox3d.FromPoints((from insert in importResult.Inserts
                        select insert.InsertPoint).ToArray());
            }
        }
        if (plan.GenerateSurface)
        {
            TerrainDefinition definition = new TerrainDefinition
            {
                Name = TerrainSurfaces.UniqueName(document, options.Group),
                Kind = TerrainKind.Tin,
                Points = new TerrainPointSource
                {
                    Groups = [options.Group]
                },
                Labels = new TerrainLabels
                {
                    AutoContours = true
                }
            };
            // Creates the surface inside the same transaction, so it commits or is discarded
            // together with the points.
            Insert surface = await TerrainSurfaces.CreateAsync(session, transaction, definition, null, null, cpk.iqh.cHB());
            TerrainBuild model = TerrainSurfaces.Model(document, surface);
            using IEnumerator<string> enumerator = model.Warnings.GetEnumerator();
            while (enumerator.MoveNext())
            {
                string current = enumerator.Current;
                WriteLine(current);
            }
            // The surface is only reported when a model was built; warnings are written either
            // way.
            if (model.Model != null)
            {
                TerrainDefinition terrainDefinition = TerrainSurfaces.Read(surface);
                if (terrainDefinition != null)
                {
                    TerrainPick.Report(session, new TerrainSurface(surface, terrainDefinition), model.Model);
                    // The label spacing is Interval times MajorEvery, so 0.5 with MajorEvery 5
                    // prints labels every 2.5.
                    WriteLine(string.Create(invariant, $"Surface displayed: contours every {terrainDefinition.Style.Interval:g6} (labelled every {terrainDefinition.Style.Interval * (double)terrainDefinition.Style.MajorEvery:g6})."));
                }
            }
        }
        // Committed only after the points and any surface have been added.
        transaction.Commit();
        WriteLine(cpk.iqh.cHD());
        // The profile is remembered only if it is still registered under that name.
        if (PointProfiles.Find(plan.Reading.Profile.Name) != null)
        {
            PointProfiles.LastUsed = plan.Reading.Profile.Name;
        }
        RefreshStatusBarToggles();
        await RebuildDisplayListAsync();
        if (plan.Zoom && bounds.HasValue)
        {
            BoundingBox3d valueOrDefault = bounds.GetValueOrDefault();
            // The margin is 10% of the larger side, but at least 10. A 400 by 150 extent gets 40,
            // and a 50 by 20 extent gets 10.
            double num = Math.Max(10.0, Math.Max(valueOrDefault.Max.X - valueOrDefault.Min.X, valueOrDefault.Max.Y - valueOrDefault.Min.Y) * 0.1);
            GaW.ZoomWindow(valueOrDefault.Min.X - num, valueOrDefault.Min.Y - num, valueOrDefault.Max.X + num, valueOrDefault.Max.Y + num);
        }
        // The points panel is reloaded only if it exists.
        _pointsPanel?.Reload();
    }
}
