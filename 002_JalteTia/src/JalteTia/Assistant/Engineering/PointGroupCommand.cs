/*
 * Lets the user manage point groups: it lists the existing groups, then either renames a group,
 * empties one by giving its members an empty group name, or assigns survey points to a new or
 * existing group. Points for assignment are chosen by selection, number ranges, layer names or
 * description codes. Every change runs in its own session transaction, which is committed before
 * counts are reported. All lookups and edits go through PointGroups against the session's
 * document.
 */
using Localization;
using JalteTia.Assistant.Engineering.Terrain;
using JalteTia.Editor;
using JalteTia.Editor.Commands;
using JalteTia.Editor.Input;

namespace JalteTia.Assistant.Engineering;

/// <summary>
/// Organizes the survey points into named groups, chosen by selection,
/// number range, layer or code; also renames and dissolves groups.
/// </summary>
public sealed class PointGroupCommand : EditorCommand
{
    public override string Name => StringTable.Byz();
    public override string LocalName => StringTable.BZA();
    public override IReadOnlyList<string> Aliases => [StringTable.BZa()];
    public override string Description => StringTable.BZB();

    public override async Task RunAsync(EditorSession s)
    {
        TerrainSurfaces.EnsureReactor();
        var doc = s.Document;
        // With no groups in the document, the command prints a message and ends before the menu is
        // shown.
        if (!PointGroups.Any(doc))
        {
            s.WriteLine(StringTable.cVH());
            return;
        }

        s.WriteLine(StringTable.cVh()
            + string.Join(StringTable.GetString208(), PointGroups.All(doc).Select(PointGroups.Label))
            + StringTable.GetString165());
        var res = await s.GetKeywordAsync(new KeywordPrompt
        {
            Message = StringTable.cVz(),
            Keywords = KeywordList.Parse(StringTable.cvA(), StringTable.cva()),
            Default = StringTable.cvB()
        });
        // Cancelling or choosing this keyword ends with no change. Any keyword other than the two
        // handled below falls through to the assignment path.
        if (res.IsCancel || res.IsKeyword(StringTable.cVa()))
            return;
        if (res.IsKeyword(StringTable.cvb()))
        {
            var orig = await s.GetStringAsync(StringTable.cvC(), allowSpaces: true);
            // The pattern rejects unknown names, where Find returns null, and also the group
            // flagged IsAll, so that group can never be renamed. A message is printed only when
            // the prompt itself succeeded.
            if (!orig.IsOk || PointGroups.Find(doc, orig.Text) is not { IsAll: false } grp)
            {
                if (orig.IsOk)
                    s.WriteLine(StringTable.cVi() + orig.Text.Trim() + StringTable.cvc());
                return;
            }

            var name = await s.GetStringAsync(StringTable.cvD(), allowSpaces: true);
            if (!name.IsOk || name.Text.Trim().Length == 0)
                return;
            var n = name.Text.Trim();
            // The new name must not match any group Find can return, so renaming onto an existing
            // group is refused.
            if (PointGroups.Find(doc, n) is not null)
            {
                s.WriteLine(StringTable.uG() + n + StringTable.GetString199());
                return;
            }

            using var t1 = s.StartTransaction(StringTable.cvd());
            // Rename receives the open transaction, and its return value is printed as the number
            // of items changed.
            var renamed = PointGroups.Rename(s, t1, grp.Name, n);
            t1.Commit();
            s.WriteLine(StringTable.uH() + grp.Name + StringTable.YT() + n + StringTable.YW() + renamed + StringTable.cvE());
            return;
        }

        if (res.IsKeyword(StringTable.cve()))
        {
            var ddel = await s.GetStringAsync(StringTable.cvF(), allowSpaces: true);
            if (!ddel.IsOk || PointGroups.Find(doc, ddel.Text) is not { IsAll: false } dg)
            {
                if (ddel.IsOk)
                    s.WriteLine(StringTable.cVi() + ddel.Text.Trim() + StringTable.GetString199());
                return;
            }

            // Compact groups are refused here and stay unchanged.
            if (dg.Compact)
            {
                s.WriteLine(StringTable.cvf());
                return;
            }

            using var tu = s.StartTransaction(StringTable.cvG());
            // Dissolving reassigns every member to the empty group name. The count that Assign
            // returns is what gets reported.
            var unassigned = PointGroups.Assign(tu, PointGroups.Members(doc, dg.Name), string.Empty);
            tu.Commit();
            s.WriteLine(StringTable.uH() + dg.Name + StringTable.cvg() + unassigned + StringTable.cvH());
            return;
        }

        var group = await s.GetStringAsync(StringTable.cvh(), allowSpaces: true);
        if (!group.IsOk || group.Text.Trim().Length == 0)
            return;
        var name2 = group.Text.Trim();
        var existing = PointGroups.Find(doc, name2);
        // Naming an existing ordinary group is allowed and adds points to it. Only Compact or
        // IsAll groups are refused.
        if (existing is not null && (existing.Compact || existing.IsAll))
        {
            s.WriteLine(StringTable.GetString103() + name2 + StringTable.cvI());
            return;
        }

        var mode = await s.GetKeywordAsync(new KeywordPrompt
        {
            Message = StringTable.cvi(),
            Keywords = KeywordList.Parse(StringTable.cvJ(), StringTable.cvj()),
            Default = StringTable.cvK()
        });
        if (mode.IsCancel)
            return;

        // The survey points are listed once, and every mode filters this list, so targets are only
        // point inserts and never other entities.
        var points = PointSurvey.Points(doc).ToList();
        IEnumerable<JalteTia.Core.Entities.Insert> targets;
        if (mode.IsKeyword(StringTable.Cjz()))
        {
            // A pick-first selection is used if one exists. Otherwise the user selects
            // interactively, and a null result ends the command.
            var picked = s.Ui.TakePickFirstSelection();
            if (picked.Count == 0)
            {
                s.WriteLine(StringTable.cvk());
                var chosen = await JalteTia.Editor.ObjectSelector.SelectAsync(s);
                if (chosen is null)
                    return;
                picked = chosen;
            }

            // Selected entities that are not Insert objects, or that are not survey points, fall
            // out of the match.
            var set = picked.OfType<JalteTia.Core.Entities.Insert>().ToHashSet();
            targets = points.Where(x => set.Contains(x.Insert)).Select(x => x.Insert);
        }
        else if (mode.IsKeyword(StringTable.cvL()))
        {
            var ranges = await s.GetStringAsync(StringTable.cvl(), allowSpaces: true);
            if (!ranges.IsOk)
                return;
            var spec = PointGroups.ParseRanges(ranges.Text);
            if (spec.Count == 0)
            {
                s.WriteLine(StringTable.cvM());
                return;
            }

            // Ranges are inclusive. A point whose NumberOf result is 12 matches a range with Low
            // 10 and High 20. Points whose name yields no number are skipped.
            targets = points
                .Where(x => PointGroups.NumberOf(x.Point.Name) is { } n && spec.Any(r => n >= r.Low && n <= r.High))
                .Select(x => x.Insert);
        }
        else if (mode.IsKeyword(StringTable.cvm()))
        {
            var layers = await s.GetStringAsync(StringTable.cvN(), allowSpaces: true);
            if (!layers.IsOk)
                return;
            // Layer names are split on commas or semicolons, trimmed and matched
            // case-insensitively, so "Topo; trees" matches a layer named "TOPO".
            var names = layers.Text.Split([',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            targets = points.Where(x => names.Contains(x.Insert.Layer.Name)).Select(x => x.Insert);
        }
        else
        {
            // The distinct, non-empty codes found on the points are shown sorted as a hint before
            // asking.
            var codes = points.Select(x => TerrainSurfaces.CodeOf(x.Point.Description))
                .Where(c => c.Length > 0).Distinct().Order().ToList();
            if (codes.Count > 0)
                s.WriteLine(StringTable.cvn() + string.Join(StringTable.GetString205(), codes));
            var ans = await s.GetStringAsync(StringTable.cvO(), allowSpaces: true);
            if (!ans.IsOk)
                return;
            // Spaces also separate entries here. Typed codes are upper-cased, then compared
            // exactly with the result of CodeOf.
            var wanted = ans.Text.Split([',', ';', ' '], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(c => c.ToUpperInvariant()).ToHashSet();
            targets = points.Where(x => wanted.Contains(TerrainSurfaces.CodeOf(x.Point.Description))).Select(x => x.Insert);
        }

        // The list forces the deferred query before any transaction starts. An empty result leaves
        // the document untouched.
        var chosenList = targets.ToList();
        if (chosenList.Count == 0)
        {
            s.WriteLine(StringTable.cvo());
            return;
        }

        using var tr = s.StartTransaction(StringTable.cvP());
        var count = PointGroups.Assign(tr, chosenList, name2);
        tr.Commit();
        // The group's total point count comes from a fresh Find and falls back to this run's count
        // if no group is found. This run's count is printed alongside it.
        s.WriteLine(StringTable.uH() + name2 + StringTable.Ty()
            + (PointGroups.Find(doc, name2)?.Points ?? count)
            + StringTable.cvp() + count + StringTable.cvQ());
    }
}
