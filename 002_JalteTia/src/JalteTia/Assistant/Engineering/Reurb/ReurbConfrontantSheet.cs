/*
 * Converts between a nucleus's perimeter confrontants and a spreadsheet table with one row per
 * perimeter side, using the AllFields definitions as the column layout. Columns and Rows export:
 * Columns gives titles, widths and dropdown labels, and Rows fills each side's cells from its
 * linked confrontant in the same field order. Apply imports: MapColumns matches the table headers
 * to fields, then each usable row builds a confrontant, passes it to Upsert and links it to the
 * numbered side. Both directions depend on the keys and order in AllFields.
 */
using System.Globalization;
using Localization;

namespace JalteTia.Assistant.Engineering.Reurb;

public static class ReurbConfrontantSheet
{
    public const string SheetName = "Confrontantes";

    private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

    /// <summary>
    /// Each entry holds a field key, column title, width, an optional option list for dropdowns,
    /// two flags and header aliases used by MapColumns. Order here is the export column order and
    /// also the priority order when headers are matched on import.
    /// </summary>
    private static readonly IReadOnlyList<ReurbField> AllFields = [
        new(StringTable.Ns(), StringTable.aRK(), 8, null, false, false, [StringTable.buZ(), StringTable.abN(), StringTable.buz()]), new(StringTable.Wp(), StringTable.BKa(), 12, null, false, false, [StringTable.bVA(), StringTable.bVa()]), new(StringTable.ln(), StringTable.BKA(), 18, ReurbConfrontant.Kinds, false, false, []), new(StringTable.lT(), StringTable.GetString247(), 28, null, false, false, [StringTable.GetString40(), StringTable.MF()]),
        new(StringTable.GetString36(), StringTable.bVB(), 16, null, false, false, [StringTable.GetString36(), StringTable.asK()]), new(StringTable.aeZ(), StringTable.bVb(), 24, null, false, false, []), new(StringTable.GetString33(), StringTable.bVC(), 12, null, false, false, []), new(StringTable.aev(), StringTable.bVc(), 28, null, false, false, []),
        new(StringTable.aWp(), StringTable.bVD(), 20, null, false, false, [StringTable.bVd(), StringTable.aWp()]), new(StringTable.aWl(), StringTable.bVE(), 20, null, false, false, [StringTable.ave(), StringTable.awx()]), new(StringTable.aWn(), StringTable.aWO(), 10, null, false, false, []), new(StringTable.BFB(), StringTable.bVe(), 40, null, false, false, []),
        new(StringTable.buY(), StringTable.azA(), 18, ReurbNotice.Statuses, false, false, [StringTable.kJ(), StringTable.bVF(), StringTable.bVf()]),];

    public static IReadOnlyList<ReurbField> Fields => AllFields;

    public static List<ReurbColumn> Columns() => [.. Fields.Select(f => new ReurbColumn(f.Title, f.Width, f.List?.Select(o => o.Label).ToList(), false, StringTable.os()))];

    public static List<IReadOnlyList<string>> Rows(ReurbContext ctx, ReurbNucleus? nucleus = null)
    {
        // An explicit nucleus overrides the context's one; with neither, no confrontant is looked
        // up and the rows fall back to each side's neighbor text.
        ReurbNucleus? n = nucleus ?? ctx.Nucleus;
        IReadOnlyList<ReurbSide> perimeter = ReurbConfrontantBook.PerimeterOf(ctx, n);
        List<IReadOnlyList<string>> rows = [];
        foreach (ReurbSide s in perimeter)
        {
            ReurbConfrontant? c = s.ConfrontantId is string cid && n is not null ? ReurbConfrontantBook.Find(n, cid) : null;
            // Sides without a linked confrontant still get a row: name and phrase show the side's
            // neighbor text, and the other cells are empty. Kind shows its option label, or the
            // raw key when no option matches.
            Dictionary<string, string> values = new()
            {
                [StringTable.Ns()] = (s.Index + 1).ToString(Invariant), [StringTable.Wp()] = ReurbConfrontantBook.Span(s.Index, s.Index, perimeter.Count, StringTable.uo()), [StringTable.ln()] = c is null ? string.Empty : ReurbConfrontant.Kinds.FirstOrDefault(o => o.Key == c.Kind)?.Label ?? c.Kind,
                [StringTable.lT()] = c?.Name ?? s.Neighbor, [StringTable.GetString36()] = c?.Registration ?? string.Empty, [StringTable.aeZ()] = c?.Office ?? string.Empty, [StringTable.GetString33()] = c?.Cns ?? string.Empty,
                [StringTable.aev()] = c?.Address ?? string.Empty, [StringTable.aWp()] = c?.Agency ?? string.Empty, [StringTable.aWl()] = c?.WaterName ?? string.Empty, [StringTable.aWn()] = c?.Bank ?? string.Empty,
                [StringTable.BFB()] = c?.Display() ?? s.Neighbor,
            };
            ReurbNotice? notice = c?.Notice;
            values[StringTable.buY()] = notice is null ? string.Empty : ReurbNotice.Statuses.FirstOrDefault(o => o.Key == notice.Status)?.Label ?? notice.Status;
            // Cells are emitted in Fields order so they line up with Columns(); any key missing
            // from values becomes an empty cell.
            rows.Add([.. Fields.Select(f => values.GetValueOrDefault(f.Key) ?? string.Empty)]);
        }
        return rows;
    }

    public static int Apply(ReurbNucleus n, ReurbTable table)
    {
        Dictionary<string, int> idx = MapColumns(table.Headers);
        // Without the number column or the second identifying column, no row can be placed on a
        // side, so nothing is imported.
        if (idx[StringTable.Ns()] < 0 && idx[StringTable.Wp()] < 0)
        {
            return 0;
        }

        int set = 0;
        foreach (IReadOnlyList<string> row in table.Rows)
        {
            // Gives the trimmed cell, or empty when the field has no mapped column (index -1) or
            // the row is shorter than that column.
            string Cell(string key) => idx.TryGetValue(key, out int i) && i >= 0 && i < row.Count ? row[i].Trim() : string.Empty;
            if (!int.TryParse(Cell(StringTable.Ns()), NumberStyles.Integer, Invariant, out int num) || num < 1)
            {
                string r = Cell(StringTable.Wp());
                // Fallback takes the first run of digits in the second column, e.g. "L3-4" yields
                // "3", so the row targets side index 2.
                string d = new([.. r.SkipWhile(static ch => !char.IsDigit(ch)).TakeWhile(char.IsDigit)]);
                if (!int.TryParse(d, NumberStyles.Integer, Invariant, out num) || num < 1)
                {
                    continue;
                }
            }
            int i0 = num - 1;
            string name = Cell(StringTable.lT());
            string kindLabel = Cell(StringTable.ln());
            // Kind accepts either the option label or the key, ignoring case; unknown text falls
            // back to a default key.
            string kindKey = ReurbConfrontant.Kinds.FirstOrDefault(o => string.Equals(o.Label, kindLabel, StringComparison.OrdinalIgnoreCase) || string.Equals(o.Key, kindLabel, StringComparison.OrdinalIgnoreCase))?.Key ?? StringTable.VM();
            // Rows with neither a name nor a kind are treated as blank and skipped, even when
            // other cells are filled.
            if (name.Length == 0 && kindLabel.Length == 0)
            {
                continue;
            }

            ReurbConfrontant c = new()
            {
                Kind = kindKey, Name = name, Registration = Cell(StringTable.GetString36()), Office = Cell(StringTable.aeZ()), Cns = Cell(StringTable.GetString33()),
                Address = Cell(StringTable.aev()), Agency = Cell(StringTable.aWp()), WaterName = Cell(StringTable.aWl()), Bank = Cell(StringTable.aWn()), Phrase = Cell(StringTable.BFB()), Source = StringTable.buy(),
            };
            string status = Cell(StringTable.buY());
            if (status.Length > 0)
            {
                ReurbOption? hit = ReurbNotice.Statuses.FirstOrDefault(o => string.Equals(o.Label, status, StringComparison.OrdinalIgnoreCase) || string.Equals(o.Key, status, StringComparison.OrdinalIgnoreCase));
                // An unrecognized status still creates a notice with a default status key; an
                // empty status cell leaves the notice unset.
                c.Notice = new ReurbNotice { Status = hit?.Key ?? StringTable.bTU() };
            }
            ReurbConfrontantBook.Upsert(n, c);
            // Each imported row links only the side given by its number; the return value counts
            // rows that reached this point.
            ReurbConfrontantBook.LinkPerimeter(n, [i0], new ReurbSideLink { Mode = StringTable.lO(), Id = c.Id });
            set++;
        }
        return set;
    }

    private static Dictionary<string, int> MapColumns(IReadOnlyList<string> headers)
    {
        // Headers are folded and have a fixed substring removed before comparison, so matching
        // tolerates those differences.
        List<string> folded = [.. headers.Select(h => ReurbLists.Fold(h).Replace(StringTable.acl(), string.Empty, StringComparison.Ordinal).Trim())];
        Dictionary<string, int> map = new(StringComparer.Ordinal);
        foreach (ReurbField f in Fields)
        {
            // Candidate names are the folded title, the key with underscores turned into spaces,
            // and each folded alias.
            List<string> names = [.. new[] { ReurbLists.Fold(f.Title), f.Key.Replace('_', ' '), }.Concat(f.Aliases.Select(ReurbLists.Fold))];
            int hit = folded.FindIndex(names.Contains);
            // The first header matching any name wins, but a header already claimed by an earlier
            // field is not reused, so this field gets -1. Every field key ends up in the map,
            // which lets Apply index it directly.
            map[f.Key] = hit >= 0 && !map.ContainsValue(hit) ? hit : -1;
        }
        return map;
    }
}
