/*
 * Copies each given layout into the target document inside one transaction batch, renaming it when
 * the name already exists and bringing its block's entities over from the source.
 */
using System.Collections.Generic;
using JalteTia.Core.Entities;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;

namespace JalteTia.Editor.Commands;

/// <summary>
/// Imports layouts from another document as new layouts to a given
/// document, undoably.
/// </summary>
public static class LayoutImport
{
    public static List<Layout> Import(Transaction tr, Document target,
        Document source, IEnumerable<Layout> layouts)
    {
        return tr.Batch(target, () =>
        {
            var created = new List<Layout>();
            foreach (var layout in layouts)
            {
                // When the target already has a layout with this name, CopyName derives a new one
                // from the target; otherwise the source name is kept.
                var name = target.FindLayout(layout.Name) is null
                    ? layout.Name
                    : LayoutEdits.CopyName(target, layout.Name);

                var entities = DrawingExtractor.ImportEntities(target, source,
                    layout.Block.Entities);

                created.Add(LayoutEdits.Create(tr, target, name, layout, entities));
            }
            // The created layouts are listed in the order the input sequence gave them.
            return created;
        });
    }
}
