using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;

namespace JalteTia.Editor.Commands;

/* Paste family. The three differ only in placement and how the clipboard's contents
 * enter the document:
 *   PASTECLIP  — pick a base point; contents placed relative to their copy base there.
 *   PASTEORIG  — contents placed at the coordinates the copy had.
 *   PASTEBLOCK — pick a base point; contents become a single new Insert of a new
 *                anonymous block definition. */

/// <summary>PASTECLIP: prompt for a base point, paste relative to it.</summary>
public sealed class PasteClipCommand : EditorCommand {
    public override string Name => Res.CmdPasteClipName;
    public override string LocalName => Res.CmdPasteClipName;
    public override string Description => Res.CmdPasteClipDesc;

    public override async Task RunAsync(EditorSession s) {
        if (!PasteClipSupport.TryGetContent(s, out Document? doc)) return;
        PromptResult r = await s.GetPointAsync(new PointPrompt {
            Message = Res.MsgPastePoint,
            // The paste content follows the cursor as a placement preview.
            Preview = p => PasteClipSupport.PlaceAligned(doc!, p)
        });
        if (!r.IsOk) return;
        using Transaction tr = s.StartTransaction(LocalName);
        // The offset moves the copy base onto the picked point; for example, a copy base of
        // (10,5,0) picked at (30,5,0) shifts every entity by (20,0,0).
        List<Entity> added = PasteClipSupport.ImportInto(s, tr, doc!, r.Point - doc!.Settings.InsertionBase);
        tr.Commit();
        s.PreviousSelection = added;
    }
}

/// <summary>PASTEORIG: paste content at the coordinates the copy had — paste-to-original.</summary>
public sealed class PasteOrigCommand : EditorCommand {
    public override string Name => Res.CmdPasteOrigName;
    public override string LocalName => Res.CmdPasteOrigName;
    public override string Description => Res.CmdPasteOrigDesc;

    public override Task RunAsync(EditorSession s) {
        if (!PasteClipSupport.TryGetContent(s, out Document? doc)) return Task.CompletedTask;
        // The check runs before a transaction starts, so refusing a paste onto the source document
        // leaves no empty undo step behind.
        if (CadClipboard.CameFrom(s.Document)) {
            // Zero offset onto itself: every copied entity would land exactly on its original.
            s.WriteLine(Res.MsgPasteOriginSameDoc);
            return Task.CompletedTask;
        }
        using Transaction tr = s.StartTransaction(LocalName);
        List<Entity> added = PasteClipSupport.ImportInto(s, tr, doc!, Vector3d.Zero);
        s.PreviousSelection = added;
        tr.Commit();
        return Task.CompletedTask;
    }
}

/// <summary>
/// PASTEBLOCK: prompt for a base point, paste as one Insert of a freshly created
/// anonymous block defined by the clipboard contents.
/// </summary>
public sealed class PasteBlockCommand : EditorCommand {
    public override string Name => Res.CmdPasteBlockName;
    public override string LocalName => Res.CmdPasteBlockName;
    public override string Description => Res.CmdPasteBlockDesc;

    public override async Task RunAsync(EditorSession s) {
        if (!PasteClipSupport.TryGetContent(s, out Document? doc)) return;
        PromptResult r = await s.GetPointAsync(new PointPrompt {
            Message = Res.MsgPastePoint,
            Preview = p => PasteClipSupport.PlaceAligned(doc!, p)
        });
        if (!r.IsOk) return;

        // The clipboard's insertion base becomes the new block's base point. Contents are
        // imported before the block is registered; the whole change is recorded in the
        // transaction together with the new Insert.
        Document current = s.Document;
        using Transaction tr = s.StartTransaction(LocalName);
        // Track records the document-level changes made in the callback, both the new block
        // definition and the imported entities, so that undo removes them along with the Insert.
        Entity ins = BlockSupport.RecordTableAdditions(tr, current, () => {
            BlockDefinition block = new(NewName(current)) {
                BasePoint = doc!.Settings.InsertionBase,
                Units = doc!.Settings.InsertionUnits
            };
            foreach (Entity e in DrawingExtractor.ImportEntities(current, doc!, doc!.ModelSpace.DrawOrder()))
                block.Entities.Add(e);
            // The block is registered only once it is filled, so nothing can find a half-built
            // definition under this name.
            current.Blocks.Add(block);
            return tr.Add(new Insert(current.CurrentLayer, block, r.Point));
        });
        tr.Commit();
        s.PreviousSelection = [ins];
    }

    /// <summary>
    /// A unique anonymous block name, retried until no block of that name exists.
    /// </summary>
    public static string NewName(Document doc) {
        string name;
        // Random names can collide, so the loop keeps drawing until the lookup finds no block of
        // that name; it never ends only if every formatted name is already taken.
        do {
            name = Res.FmtAnonBlockName
                + System.Random.Shared.Next().ToString(Res.FmtNumberD6, CultureInfo.InvariantCulture);
        } while (doc.Blocks[name] != null);
        return name;
    }
}
