using System.Globalization;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Terrain;
using JalteTia.Editor;
using JalteTia.Editor.Commands;

namespace JalteTia.Assistant.Engineering.Terrain;

/// <summary>
/// `топоплан` / `topoplan` — generates the topographic sheet for the
/// terrain in the document and reports its summary and warnings. It also
/// notes a contour interval far coarser than the usual one for the
/// sheet's scale, an empty altitude setting and a missing frame.
///
/// This command — and only this command — decides to activate the
/// new sheet.
/// </summary>
public sealed class TopoSheetCommand : EditorCommand
{
    public override string Name => "TOPOPLAN";
    public override string LocalName => "TOPOPLAN";
    public override IReadOnlyList<string> Aliases => ["TOPOPLAN", "TOPO"];
    public override string Description => "Make the topographic sheet from the terrain.";

    public override Task RunAsync(EditorSession s)
    {
        try
        {
            // Make with a null second argument; made is the count of drawn sheets, and the suffix
            // is left off when it is zero.
            var (result, made) = TerrainSheet.Make(s, null);
            var plan = result.Plan;

            // One sheet reads "(1 drawn sheet)" and more read "(3 drawn sheets)".
            s.WriteLine("Topographic sheet: " + plan.Summary
                + (made > 0 ? $" ({made} drawn sheet{(made == 1 ? string.Empty : "s")})" : string.Empty)
                + " \u0e17\u0e21\u0e25\u0e17\u0e23\u0e07 (\u0e41\u0e1c\u0e19\u0e17\u0e35\u0e48)\r\n");

            foreach (var w in plan.Warnings)
            {
                s.WriteLine(EditorColours.Warn + w);
            }

            // A contour interval far coarser than the usual one for the scale is worth a note.
            var main = TerrainSheet.Main(s.Document);
            if (main is not null)
            {
                // Only the first interval is used; zero or less skips the check, so a missing
                // interval never gets the note.
                var (intervalM, _) = TerrainSheet.Intervals(main);
                if (intervalM > 0)
                {
                    double iso = ContourIntervals.ForScale(plan.Scale);

                    // The note appears only beyond 2.5 times the usual interval: if ForScale gave
                    // 1 m, then 2.5 m stays silent and 3 m gets the note.
                    if (intervalM > iso * 2.5)
                    {
                        // Numbers are formatted with a fixed culture, so the note's numbers do not
                        // depend on the session culture.
                        var ci = CultureInfo.GetCultureInfo("th-TH");
                        s.WriteLine(
                            $"\u0e02\u0e49\u0e2d\u0e2a\u0e31\u0e07\u0e40\u0e01\u0e15: \u0e0a\u0e31\u0e49\u0e19\u0e23\u0e35\u0e1a {intervalM.ToString("0.##", ci)} \u0e21. / {intervalM.ToString("0.##", ci)} \u0e21. "
                            + $"\u0e17\u0e35\u0e48\u0e43\u0e0a\u0e49\u0e17\u0e35\u0e48 {ProjectScale.Format(plan.Scale)} \u0e19\u0e49\u0e2d\u0e22\u0e01\u0e27\u0e48\u0e32 {iso.ToString("0.##", ci)} \u0e21. / {iso.ToString("0.##", ci)} \u0e21."
                            + "\u0e41\u0e1c\u0e19\u0e17\u0e35\u0e48\u0e25\u0e30\u0e40\u0e2d\u0e35\u0e22\u0e14\u0e19\u0e35\u0e49\u0e43\u0e0a\u0e49\u0e40\u0e17\u0e48\u0e32\u0e19\u0e31\u0e49\u0e19\u0e44\u0e14\u0e49\r\n");
                    }
                }
            }

            {
                // Only an empty string counts; a null Altitude or missing data gives no note.
                if (TerrainSheet.Data(s.Document) is TerrainSheetData terrainData
                    && terrainData.Altitude is { Length: 0 })
                {
                    s.WriteLine("\u0e02\u0e49\u0e2d\u0e2a\u0e31\u0e07\u0e40\u0e01\u0e15: \u0e15\u0e31\u0e49\u0e07\u0e21\u0e32\u0e15\u0e23\u0e32\u0e44\u0e27\u0e49\u0e41\u0e15\u0e48\u0e22\u0e31\u0e07\u0e44\u0e21\u0e48\u0e44\u0e14\u0e49 — \u0e15\u0e31\u0e49\u0e07\u0e04\u0e48\u0e32 \"Altitude\" \u0e43\u0e19\u0e15\u0e31\u0e49\u0e07\u0e04\u0e48\u0e32\u0e41\u0e1c\u0e19\u0e17\u0e35\u0e48\r\n");
                }
            }

            // A missing frame does not stop the command; it only adds a note.
            if (GeoSheetBlocks.Frame(s.Document) is null)
            {
                s.WriteLine("ข้อสังเกต: ร่าง viewport ไม่สำเร็จ — สร้างเฉพาะเงา (CREATEBLOCK) ร่าง viewport ด้วยมือ.\r\n");
            }

            // The command activates the first new sheet.
            if (result.Layouts.Count > 0
                && s.Document.Layouts.FirstOrDefault(l => l.Name == result.Layouts[0]) is { } fresh
                && !ReferenceEquals(s.Document.ActiveLayout, fresh))
            {
                // The sheet is switched only when the first new layout is found by name and is not
                // already active.
                s.Document.SetActiveLayout(fresh);
            }
        }
        catch (InvalidOperationException ex)
        {
            // InvalidOperationException is reported as a message and the command still completes.
            s.WriteLine(ex.Message);
        }

        return Task.CompletedTask;
    }
}
