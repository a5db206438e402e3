/*
 * Imports LandXML surfaces into the drawing or exports the drawing's surfaces to a LandXML file,
 * depending on the flag given at construction. On import, it prompts for a path and parses the
 * file inside a work call. It then creates one terrain surface per parsed entry inside a single
 * transaction. On export, it proposes a file next to the drawing, lets the user override it, and
 * writes every surface whose model resolves.
 */
using System.IO;
using System.Xml;
using JalteTia.Core.Entities;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Core.Terrain;
using JalteTia.Core.Work;
using JalteTia.Editor;
using JalteTia.Editor.Commands;

namespace JalteTia.Assistant.Engineering.Terrain;

/// <summary>LANDXML — imports surfaces from a LandXML file or exports the drawing's surfaces to one.</summary>
public sealed class LandXmlCommand(bool import) : EditorCommand
{
    /// <summary>
    /// Two instances exist, one per direction, so each reports its own Name, LocalName and
    /// Description from this flag.
    /// </summary>
    private readonly bool import = import;
    public override string Name => import ? Localization.StringTable.GetString9305() : Localization.StringTable.GetString9304();
    public override string LocalName => import ? Localization.StringTable.GetString9307() : Localization.StringTable.GetString9306();
    public override string Description => import ? Localization.StringTable.GetString9309() : Localization.StringTable.GetString9308();

    public override async Task RunAsync(EditorSession s)
    {
        // Runs on every invocation, before either branch.
        TerrainSurfaces.EnsureReactor();
        var document = s.Document;
        if (import)
        {
            var path = await TerrainFileInput.PathAsync(
                s, Localization.StringTable.GetString16239(), Localization.StringTable.GetString16240(),
                new System.Collections.ObjectModel.ReadOnlyCollection<string>(new[] { Localization.StringTable.GetString16241(), Localization.StringTable.GetString16242() }));
            // A null path means the prompt was cancelled, and the command ends with the drawing
            // untouched.
            if (path is null) return;
            List<LandXmlSurface> imported;
            try
            {
                imported = await s.WorkAsync(Localization.StringTable.GetString16073() + Path.GetFileName(path), work =>
                {
                    // The stream is disposed when the lambda returns, so the file is closed before
                    // any surface is created.
                    using var file = new ProgressReadStream(File.OpenRead(path), 0, 1);
                    return LandXml.Read(file);
                }, true);
            }
            catch (Exception ex) when (ex is IOException or XmlException or UnauthorizedAccessException)
            {
                // Only I/O, XML parse and access errors end here with a message; other exceptions
                // propagate, and no transaction exists yet.
                s.WriteLine(Localization.StringTable.GetString16243() + ex.Message);
                return;
            }
            // A readable file with no surfaces opens no transaction.
            if (imported.Count == 0)
            {
                s.WriteLine(Localization.StringTable.GetString16244());
                return;
            }

            // All imported surfaces share one transaction, so they commit together; if CreateAsync
            // throws, Commit is never reached.
            using var trn = s.StartTransaction(Localization.StringTable.GetString16245());
            foreach (var lx in imported)
            {
                // UniqueName keeps the imported name from clashing with surfaces already in the
                // drawing, and only the file name (no folder) is stored as the source.
                var definition = new TerrainDefinition
                {
                    Name = TerrainSurfaces.UniqueName(document, lx.Name),
                    Description = lx.Description,
                    LandXmlFile = Path.GetFileName(path),
                };
                var insert = await TerrainSurfaces.CreateAsync(
                    s, trn, definition, lx.Points, lx.Faces, Localization.StringTable.GetString16246() + definition.Name);
                // The point and triangle summary is written only when the created insert resolves
                // to a model; otherwise the surface is still created, silently.
                if (TerrainSurfaces.Model(document, insert).Model is { } created)
                    s.WriteLine(Localization.StringTable.GetString9205() + definition.Name
                                + Localization.StringTable.GetString2025() + created.Statistics.Points.ToString(Localization.StringTable.GetString4450())
                                + Localization.StringTable.GetString9206() + created.Statistics.Triangles.ToString(Localization.StringTable.GetString4450()) + Localization.StringTable.GetString9207());
            }
            trn.Commit();
            return;
        }

        // Export branch: the list is materialised once so the empty check and the work lambda see
        // the same surfaces.
        var surfaces = TerrainSurfaces.All(document).ToList();
        if (surfaces.Count == 0)
        {
            s.WriteLine(Localization.StringTable.GetString4508());
            return;
        }
        // Default LandXML file: folder and name from the drawing.
        var parent = string.IsNullOrEmpty(document.FilePath)
            ? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
            : Path.GetDirectoryName(document.FilePath)!;
        // An unsaved drawing (empty FilePath) falls back to the Documents folder and a fixed base
        // name instead of the drawing's folder and name.
        var baseName = string.IsNullOrEmpty(document.FilePath)
            ? Localization.StringTable.GetString2080() : Path.GetFileNameWithoutExtension(document.FilePath);
        var defaultPath = Path.Combine(parent, baseName + Localization.StringTable.GetString16247());
        var chosen = await s.GetStringAsync(Localization.StringTable.GetString16248() + defaultPath + Localization.StringTable.GetString15741(), true);
        if (chosen.IsCancel) return;
        // Blank input takes the default; otherwise whitespace and then surrounding quotes are
        // stripped, e.g. `  "D:\a b.xml" ` becomes `D:\a b.xml`.
        var target = string.IsNullOrWhiteSpace(chosen.Text)
            ? defaultPath : chosen.Text.Trim().Trim('"');
        try
        {
            var count = await s.WorkAsync(Localization.StringTable.GetString16249() + Path.GetFileName(target), _ =>
            {
                // Surfaces whose model does not resolve are dropped, so the written count can be
                // lower than surfaces.Count.
                var entries = surfaces
                    .Select(d => (d.Name, d.Definition.Description,
                        (JalteTia.Core.Terrain.ISurfaceModel?)TerrainSurfaces.Model(document, d.Insert).Model))
                    .Where(x => x.Item3 is not null)
                    .Select(x => (x.Name, x.Description, x.Item3!))
                    .ToList();
                // File.Create overwrites an existing file at the target.
                using var file = File.Create(target);
                LandXml.Write(file, entries, Localization.StringTable.GetString314());
                return entries.Count;
            }, false);
            s.WriteLine(count + Localization.StringTable.GetString16250() + target + Localization.StringTable.GetString165());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only I/O and access errors are caught here, not XmlException.
            s.WriteLine(Localization.StringTable.GetString16251() + ex.Message);
        }
    }
}
