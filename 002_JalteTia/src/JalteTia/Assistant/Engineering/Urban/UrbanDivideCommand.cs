/*
 * Divides the active urban parcel into parts through one of four interactive methods: by target
 * area, by a two-point cut line, by picking existing lots as rings, or by frontage width.
 * `RunAsync` first checks that the active item has a valid outline and the required service type.
 * It then gathers the input for the chosen method into one of `area`, `line0`/`line1`, `rings` or
 * `frontage`. The split whose input is set runs inside one transaction. Afterwards the item is
 * reloaded by id and `UrbanSplit.Check` reports the part count, the area sum, the difference and
 * any notes.
 */
using JalteTia.Assistant.Engineering.Reurb;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Editor;
using JalteTia.Editor.Commands;
using JalteTia.Editor.Input;
using JalteTia.Editor.Lots;

namespace JalteTia.Assistant.Engineering.Urban;

public sealed class UrbanDivideCommand : EditorCommand
{
    public override string Name => Localization.StringTable.GetString743();
    public override string LocalName => Localization.StringTable.GetString744();
    public override string Description => Localization.StringTable.GetString9019();

    /// <summary>
    /// The keyword list offered by the method prompt, built from two localized strings.
    /// </summary>
    private static readonly KeywordList Methods = KeywordList.Parse(
        Localization.StringTable.GetString9020(),
        Localization.StringTable.GetString9021());

    /// <summary>
    /// Pergunta um valor em metros, aceitando o formato da cultura configurada ou o invariante.
    /// </summary>
    private static async Task<double?> PromptMetersAsync(EditorSession session, string prompt, double defaultValue)
    {
        PromptResult result = await session.GetStringAsync(prompt, true);
        if (result.IsCancel) return null;
        if (result.Text.Length == 0) return defaultValue;
        string text = result.Text.Trim();
        if (double.TryParse(text, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.GetCultureInfo(Localization.StringTable.GetString1097()), out double value) ||
            double.TryParse(text, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out value))
        {
            return value;
        }
        session.Ui.WriteLine(Localization.StringTable.GetString15883());
        return null;
    }

    public override async Task RunAsync(EditorSession s)
    {
        Document document = s.Document;
        UrbanItem? item = UrbanStore.Active(document);
        // The outline must convert to a lot outline with a 0.01 tolerance; otherwise the command
        // reports an error and exits.
        if (item?.Outline is null || LotOutline.FromPolyline(item.Outline, 0.01) is not {} lot)
        {
            s.Ui.WriteLine(Localization.StringTable.GetString4670()); return;
        }
        // Only items whose service matches this one localized value may be divided.
        if (item.Data.Service != Localization.StringTable.GetString4668())
        {
            s.Ui.WriteLine(Localization.StringTable.GetString15884()); return;
        }

        PromptResult method = await s.GetKeywordAsync(new KeywordPrompt
        {
            Message = Localization.StringTable.GetString15885(),
            Keywords = Methods,
            Default = Localization.StringTable.GetString11971(),
        });
        if (method.IsCancel) return;

        // Pressing Enter without a keyword gives the same default as the prompt's `Default`.
        string choice = method.Keyword ?? Localization.StringTable.GetString11971();
        double? area = null;
        double? frontage = null;
        Vector3d? line0 = null, line1 = null;
        List<IReadOnlyList<Vector3d>>? rings = null;

        if (choice.Equals(Localization.StringTable.GetString15886(), StringComparison.OrdinalIgnoreCase))
        {
            // The suggested area is half the parcel in square meters; a 1000 m² parcel proposes
            // 500, which is returned if the user just presses Enter.
            double half = ReurbContext.Of(document).SquareMeters(lot.Area) / 2;
            area = await PromptMetersAsync(s, Localization.StringTable.GetString15887() + ReurbMemorial.Meters(half) + Localization.StringTable.GetString15888(), half);
            if (area is null) return;
        }
        else if (choice.Equals(Localization.StringTable.GetString15889(), StringComparison.OrdinalIgnoreCase))
        {
            PromptResult first = await s.GetPointAsync(new PointPrompt { Message = Localization.StringTable.GetString15890() });
            if (first.IsCancel) return;
            // `BasePoint` ties the second pick to the first, so the two points form the cut line.
            PromptResult second = await s.GetPointAsync(new PointPrompt { Message = Localization.StringTable.GetString15891(), BasePoint = first.Point });
            if (second.IsCancel) return;
            line0 = first.Point; line1 = second.Point;
        }
        else if (choice.Equals(Localization.StringTable.GetString15892(), StringComparison.OrdinalIgnoreCase))
        {
            // Picked lots are collected until the user presses Enter (status None). Cancelling
            // aborts the whole command with nothing changed.
            rings = new();
            List<Entity> preview = new();
            ReurbContext lots = ReurbContext.Of(document);
            double pole = lots.SquareMeters(lot.Area);
            s.Ui.WriteLine(Localization.StringTable.GetString15893());
            try
            {
                do
                {
                    PromptResult point = await s.GetPointAsync(new PointPrompt
                    {
                        Message = rings.Count == 0 ? Localization.StringTable.GetString15896() : $"{Localization.StringTable.GetString15894()}{rings.Count}{Localization.StringTable.GetString15895()}",
                        AllowNone = true,
                        Pick = ReurbCommands.CreateLotPickFilter(s, false),
                        Preview = _ => preview,
                    });
                    if (point.IsCancel) return;
                    if (point.Status == PromptStatus.None) break;
                    LotBoundaryResult? reference = ReurbCommands.PickLotAt(s, point.Point, false);
                    if (reference is null) continue;
                    // Lote de distribuição: menor que a gleba e com centróide dentro dela.
                    double plot = lots.SquareMeters(reference.Outline.Area);
                    // A pick is rejected if it is the parcel outline itself or is not at least
                    // 0.01 m² smaller than the parcel.
                    if (reference.Source?.Handle == item.Outline.Handle || plot >= pole - 0.01)
                    {
                        s.Ui.WriteLine(Localization.StringTable.GetString15897()); continue;
                    }
                    if (!lot.Contains(reference.Outline.Centroid))
                    {
                        s.Ui.WriteLine(Localization.StringTable.GetString15898()); continue;
                    }
                    // A lot whose centroid lies inside an already accepted ring counts as a
                    // duplicate and is skipped.
                    if (rings.Any(existing => LotGeometry.Contains(existing, reference.Outline.Centroid)))
                    {
                        s.Ui.WriteLine(Localization.StringTable.GetString15899()); continue;
                    }
                    rings.Add(reference.Outline.Vertices);
                    // Each accepted lot gets a solid green hatch at 60% transparency on the
                    // parcel's layer. It is added to `preview`, which the point prompt's `Preview`
                    // callback returns, so the picks so far stay visible.
                    Hatch cell = new(item.Outline.Layer)
                    {
                        IsSolid = true,
                        PatternName = Localization.StringTable.GetString1091(),
                        PatternType = JalteTia.Core.Hatching.HatchPatternType.Predefined,
                        Color = JalteTia.Core.Colors.CadColor.FromRgb(60, 170, 110),
                        Transparency = JalteTia.Core.Colors.CadTransparency.FromPercent(60),
                    };
                    cell.SetLoops([CurvePath.FromPoints([..reference.Outline.Densify(0.01)], closed: true)]);
                    preview.Add(cell);
                    // The running total sums the absolute signed area of every accepted ring,
                    // converted to square meters, and shows it against the parcel total.
                    s.Ui.WriteLine($"{Localization.StringTable.GetString15900()}{rings.Count}{Localization.StringTable.GetString15901()}{ReurbMemorial.Meters(plot)}{Localization.StringTable.GetString15902()}{ReurbMemorial.Meters(rings.Sum(ring => lots.SquareMeters(Math.Abs(LotGeometry.SignedArea(ring)))))}{Localization.StringTable.GetString15903()}{ReurbMemorial.Meters(pole)}{Localization.StringTable.GetString4112()}");
                } while (true);
            }
            finally { preview.Clear(); }
            if (rings.Count == 0) { s.Ui.WriteLine(Localization.StringTable.GetString15904()); return; }
        }
        else
        {
            // The default frontage is half the length of the lot's first edge; a 30 m edge
            // suggests 15 m.
            double depth = ReurbContext.Of(document).Meters(lot.Edges()[0].Length);
            frontage = await PromptMetersAsync(s, Localization.StringTable.GetString15905() + ReurbMemorial.Meters(depth / 2) + Localization.StringTable.GetString15888(), depth / 2);
            if (frontage is null) return;
        }

        try
        {
            using Transaction book = s.StartTransaction(LocalName);
            // The item is reloaded by id inside the transaction, falling back to the earlier
            // instance if the lookup finds nothing.
            UrbanItem source = UrbanStore.ById(document, item.Data.Id) ?? item;
            if (area is not null)
            {
                UrbanSplit.ByArea(document, book, source, s.TextMeasurer, s.AnnotationHeights, area.Value);
            }
            else if (line0 is not null && line1 is not null)
            {
                UrbanSplit.ByLine(document, book, source, s.TextMeasurer, s.AnnotationHeights, line0.Value, line1.Value);
            }
            else if (rings is not null)
            {
                UrbanSplit.FromRings(document, book, source, s.TextMeasurer, s.AnnotationHeights, rings);
            }
            else
            {
                // Reaching this branch means no other input was set, so `frontage` was filled in
                // the last input branch.
                UrbanSplit.ByFrontage(document, book, source, s.TextMeasurer, s.AnnotationHeights, frontage!.Value);
            }
            // Commit is reached only if the split did not throw; an `InvalidOperationException`
            // leaves the `using` transaction disposed without commit and prints its message.
            book.Commit();
        }
        catch (InvalidOperationException ex)
        {
            s.Ui.WriteLine(ex.Message);
            return;
        }
        // The item is read again after the commit so that the report sees the parts that were just
        // created.
        UrbanItem? generated = UrbanStore.ById(document, item.Data.Id);
        if (generated is null) return;
        UrbanSplitReport check = UrbanSplit.Check(document, generated);
        s.Ui.WriteLine($"{generated.Data.Parts.Count}{Localization.StringTable.GetString15906()}{ReurbMemorial.Meters(check.Sum)}{Localization.StringTable.GetString15907()}{ReurbMemorial.Meters(check.Difference)}{Localization.StringTable.GetString4112()}");
        foreach (string note in check.Notes) s.Ui.WriteLine(note);
        // When the check returns no notes, a single success message is printed instead.
        if (check.Notes.Count == 0) s.Ui.WriteLine(Localization.StringTable.GetString15908());
    }
}
