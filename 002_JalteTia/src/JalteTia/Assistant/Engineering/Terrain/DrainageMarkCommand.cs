/*
 * Lets the user pick a surface, one of its drainage studies and one accumulation by number, then
 * set that accumulation's class and flag by keyword. The resulting decisions are saved into the
 * surface's drainage settings inside one transaction. The study is redrawn only when an insert in
 * model space carries the surface's name as its study record. A cancelled or invalid prompt ends
 * the command with no change.
 */
namespace JalteTia.Assistant.Engineering.Terrain;

using System.Linq;
using JalteTia.Core.Terrain;

/// <summary>
/// Records a decision for one accumulation of a surface's drainage study.
/// </summary>
public sealed class DrainageMarkCommand : JalteTia.Editor.Commands.EditorCommand
{
    public override string Name => global::Localization.StringTable.GetString857();

    public override string LocalName => global::Localization.StringTable.DrainageMarkLocalName();

    public override string Description => global::Localization.StringTable.DrainageMarkDescription();

    public override async System.Threading.Tasks.Task RunAsync(JalteTia.Editor.EditorSession s)
    {
        var surface = await DrainagePick.SurfaceAsync(s);
        if (surface is null)
        {
            return;
        }

        var study = await DrainagePick.StudyAsync(s, surface);
        // The pattern rejects a null result and binds the second tuple element; the first element
        // is not used.
        if (study is not (_, var found))
        {
            return;
        }

        // Max is held at 1 or more so the prompt range stays valid for an empty study: zero
        // accumulations gives 1..1, Find then yields null and the command exits.
        var number = await s.GetIntegerAsync(new JalteTia.Editor.IntegerPrompt
        {
            Message = global::Localization.StringTable.CachedString16313(),
            Min = 1,
            Max = System.Math.Max(1, found.All.Count),
        });
        // Find can return null for a number that matches no accumulation.
        if (!number.IsOk || found.Find((int)number.Value) is not { } item)
        {
            return;
        }

        s.WriteLine(DrainagePick.Line(item));
        var action = await s.GetKeywordAsync(new JalteTia.Editor.KeywordPrompt
        {
            Message = global::Localization.StringTable.CachedString16314(),
            Keywords = JalteTia.Editor.Input.KeywordList.Parse(
                global::Localization.StringTable.CachedString16315(),
                global::Localization.StringTable.CachedString16316()),
        });
        if (action.Status != JalteTia.Editor.PromptStatus.Ok)
        {
            return;
        }

        // Each keyword picks a class and a nullable flag; one keyword clears the class, and any
        // other keyword falls back to the item's suggested class with the flag false.
        var next = action.Keyword switch
        {
            var v when v == global::Localization.StringTable.CachedString16317()
                => found.With(item.Id, AccumulationClass.Pond, false),
            var v when v == global::Localization.StringTable.CachedString16318()
                => found.With(item.Id, AccumulationClass.Trap, default(bool?)),
            var v when v == global::Localization.StringTable.CachedString16319()
                => found.With(item.Id, AccumulationClass.Level, false),
            var v when v == global::Localization.StringTable.CachedString16320()
                => found.With(item.Id, AccumulationClass.Trap, true),
            var v when v == global::Localization.StringTable.CachedString16321()
                => found.With(item.Id, default(AccumulationClass?), false),
            _ => found.With(item.Id, item.Suggested, false),
        };
        using var tx = s.StartTransaction(global::Localization.StringTable.CachedString16322());
        // The stored settings are copied with only Decisions replaced, so every other setting
        // keeps its saved value.
        TerrainDrainage.SaveSettings(
            s,
            tx,
            surface,
            TerrainDrainage.Settings(s.Document, surface.Name) with { Decisions = next.Decisions() });
        // The name comparison ignores case, so "Site" in the record still matches a surface named
        // "SITE".
        if (s.Document.ModelSpace.Entities.OfType<JalteTia.Core.Entities.Insert>().Any(
                insert => string.Equals(
                    insert.GetAppData(TerrainDrainage.StudyRecord),
                    surface.Name,
                    System.StringComparison.OrdinalIgnoreCase)))
        {
            TerrainDrainage.DrawStudy(s, tx, surface, next);
        }

        tx.Commit();
        // The item is looked up again in next, so the printed line shows the new decision rather
        // than the old one.
        s.WriteLine(DrainagePick.Line(next.Find(item.Id)));
    }
}
