/*
 * Turns elevated polylines that each lie in one plane into breaklines of a triangulated terrain
 * surface, either merging them into an existing TIN surface or creating a new one. The command
 * gathers polylines from the pick-first selection, or prompts for them, and keeps only usable
 * contours. It then picks the target surface and asks for the contour spacing. It adds breaklines
 * that the target does not already hold and either rebuilds the target or creates a new surface
 * inside a transaction.
 */
using JalteTia.Core.Entities;
using JalteTia.Core.Terrain;
using JalteTia.Editor;
using JalteTia.Editor.Commands;

namespace JalteTia.Assistant.Engineering.Terrain;

/// <summary>
///  Befehl <c>SIGMACON</c>: aus gewählten Höhenlinien eine Geländeoberfläche erzeugen.
///  Die Linien dienen als Bruchlinien.
///  Ohne Auswahl werden beliebige Polylinien gewählt; ist eine Oberfläche
///  ausgewählt, kommen weitere Höhenlinien als Quelle hinzu.
/// </summary>
public sealed class SurfaceContourDataCommand : EditorCommand
{
    public override string Name => "SIGMACON";
    public override string LocalName => "SIGMACON";
    public override IReadOnlyList<string> Aliases => ["GELan", "GELLATO"];
    public override string Description => "Höhenlinien in eine Dreiecksfläche umformen";

    public override async Task RunAsync(EditorSession s)
    {
        TerrainSurfaces.EnsureReactor();
        var document  = s.Document;
        // The same selection feeds two roles: its polylines become sources, and a selected surface
        // insert becomes the target.
        var selection = s.Ui.TakePickFirstSelection();

        // Only when the selection holds no polyline (for example just a surface) is the user
        // prompted; a cancelled pick ends the command.
        var sources = selection.Where(d => d is Polyline).ToList();
        if (sources.Count == 0)
        {
            s.WriteLine("Kontur-Polylinie auswählen:");
            var picked = await ObjectSelector.SelectAsync(s);
            if (picked == null) return;
            sources = picked.Where(d => d is Polyline).ToList();
        }

        var contours = new List<(Entity Source, List<Core.Geometry.Vector3d> Points)>();
        int skipped = 0;
        foreach (var e in sources)
        {
            var pts = TerrainBreaklines.Points(e, out _);
            // A contour needs at least two points, an elevation and a single level, so points[0].Z
            // later stands for the whole line.
            if (pts != null && pts.Count >= 2 && TerrainBreaklines.HasElevation(pts) && TerrainBreaklines.IsLevel(pts))
                contours.Add((e, pts));
            else
                skipped++;
        }
        if (skipped > 0)
            s.WriteLine($"{skipped} Polylinie(n) ohne Höhe oder nicht in einer Ebene übergangen.");
        if (contours.Count == 0)
        {
            s.WriteLine("Keine brauchbare Höhenlinie (Z, XData ugcadXCoordN/ugcadYCoordN/ugcadZCoordN oder Text \"Höhe 123.4\").");
            return;
        }

        var existing = TerrainSurfaces.All(document).Where(d => d.Definition.Kind == TerrainKind.Tin).ToList();
        var selected = selection.FirstOrDefault(TerrainSurfaces.IsSurface) as Insert;
        // A selected insert counts only if its definition is a TIN; otherwise the user may still
        // choose from the existing TIN surfaces.
        TerrainSurface? target = selected != null
            && TerrainSurfaces.Read(selected) is { Kind: TerrainKind.Tin } def ? new(selected, def) : null;
        // This prompt appears only when nothing usable was selected and TIN surfaces exist. Empty
        // input means a new surface, and an unknown name ends the command.
        if (target == null && existing.Count > 0)
        {
            s.WriteLine("Ziel-Oberfläche (" + string.Join(", ", existing.Select(d => d.Name)) + ")");
            var pick = await s.GetStringAsync("Ziel-Oberfläche eingeben oder Enter für neue:");
            if (pick.IsCancel) return;
            if (!string.IsNullOrWhiteSpace(pick.Text))
            {
                target = existing.FirstOrDefault(d =>
                    string.Equals(d.Name, pick.Text.Trim(), StringComparison.OrdinalIgnoreCase));
                if (target == null) { s.WriteLine($"Oberfläche \"{pick.Text.Trim()}\" nicht gefunden."); return; }
            }
        }

        var options = target?.Definition.Options ?? new TinBuildOptions();
        var spacingDefault = Math.Max(0, options.ContourSpacing);
        var spacing = await s.GetDistanceAsync(new DistancePrompt
        {
            Message      = "Kontur-Höhenintervall <Enter = bisher>:",
            RequirePositive = false,
            Default      = spacingDefault
        });
        if (spacing.IsCancel) return;
        // A reply that is neither OK nor a cancel, such as Enter, keeps the previous spacing.
        // Negative values are clamped to zero.
        options = options with { ContourSpacing = spacing.IsOk ? Math.Max(0, spacing.Value) : options.ContourSpacing };

        // Handles are compared case-insensitively. Adding each new handle to the set also drops
        // duplicates within the current selection.
        var existingHandles = target == null
            ? new HashSet<string>()
            : TerrainBreaklines.Handles(target.Definition).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var breaklines = target?.Definition.Breaklines.ToList() ?? new List<TerrainBreakline>();
        int added = 0;
        foreach (var (source, points) in contours)
        {
            if (!existingHandles.Add(TerrainBreaklines.Hex(source))) continue;
            var break_ = TerrainBreaklines.BreaklineOf(source,
                $"Höhenlinie {TerrainPick.FormatNumber(points[0].Z, 2)}",
                "Höhenlinie");
            // A contour for which no breakline can be built is skipped without counting toward
            // added.
            if (break_ == null) continue;
            breaklines.Add(break_);
            added++;
        }
        if (added == 0)
        {
            s.WriteLine("Alle gewählten Höhenlinien sind bereits Bruchlinien der Oberfläche.");
            return;
        }

        // Levels come from every usable contour, including ones already on the surface. contours
        // is non-empty here, so levels[0] and levels[^1] exist.
        var levels = contours.Select(c => c.Points[0].Z).Distinct().OrderBy(z => z).ToList();

        if (target != null)
        {
            var update = await TerrainBreaklines.ApplyBuildAsync(s, target, target.Definition with
            {
                Breaklines = breaklines,
                Options    = options
            }, "Dreieckunregelmäßiges Netz · Höhenlinien");
            if (update)
                s.WriteLine($"{added} Höhenlinie(n) als Bruchlinie in TIN {target.Name} übernommen " +
                            $"({TerrainPick.FormatNumber(levels[0], 2)} bis {TerrainPick.FormatNumber(levels[^1], 2)} m).");
            return;
        }

        // The style interval is the smallest positive step between levels; for levels 100, 100.5
        // and 102 the steps are 0.5 and 1.5, giving 0.5. A single level gives 0.
        var gap = levels.Count > 1
            ? levels.Zip(levels.Skip(1), (a, b) => b - a).Where(g => g > 1e-6).DefaultIfEmpty(0).Min() : 0;
        var surfaceDefinition = new TerrainDefinition
        {
            Name        = TerrainSurfaces.UniqueName(document),
            Kind        = TerrainKind.Tin,
            Description = "Dreieckunregelmäßiges Netz · entstanden aus Höhenlinien",
            Breaklines  = breaklines,
            Options     = options,
            Style       = new TerrainStyle { Interval = gap > 0 ? Math.Round(gap, 3) : 0 }
        };

        using var tx = s.StartTransaction("SIGMACON");
        var entity = await TerrainSurfaces.CreateAsync(s, tx, surfaceDefinition,
            title: "Dreieckunregelmäßiges Netz · entstanden aus Höhenlinien");
        var built = TerrainSurfaces.Model(document, entity);
        foreach (var w in built.Warnings) s.WriteLine(w);
        // Build warnings are shown before the check. If no model could be built, the transaction
        // is aborted and the new surface is not kept.
        if (built.Model is null) { tx.Abort(); return; }
        tx.Commit();
        s.WriteLine($"{added} Höhenlinie(n) als Bruchlinien zu {surfaceDefinition.Name} übernommen " +
                    $"({TerrainPick.FormatNumber(levels[0], 2)} bis {TerrainPick.FormatNumber(levels[^1], 2)} m).");
        // The report uses the stored definition when it can be read back, falling back to the one
        // built above.
        TerrainPick.Report(s, new(entity, TerrainSurfaces.Read(entity) ?? surfaceDefinition), built.Model);
    }
}
