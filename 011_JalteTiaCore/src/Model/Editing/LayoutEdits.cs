using JalteTia.Core.Entities;

namespace JalteTia.Core.Model.Editing;

/// <summary>Undoable edits to a document's layouts: creating, renaming, deleting and
/// reordering them.</summary>
public static class LayoutEdits
{
    /// <summary>Characters a layout name may not contain.</summary>
    public const string InvalidChars = "<>/\\\":;?*|,=`";

    /// <summary>The maximum length of a layout name.</summary>
    public const int MaxNameLength = 255;

    /// <summary>Null when the name is acceptable for a layout, else why it is rejected. A new
    /// name may not be empty or contain any of <see cref="InvalidChars"/>, may not be Model
    /// (case-insensitive), may not be longer than <see cref="MaxNameLength"/> characters,
    /// and may not collide with another layout (<paramref name="except"/> is the layout being
    /// renamed, which keeps its own name).</summary>
    public static string? ValidateName(Document doc, string name, Layout? except = null)
    {
        // All checks run on the trimmed name, so " Sheet " and "Sheet" count as the same name.
        // Create and Rename store the trimmed form to match.
        var n = name.Trim();
        if (n.Length == 0 || n.Length > MaxNameLength || n.IndexOfAny(InvalidChars.ToCharArray()) >= 0 ||
            string.Equals(n, JalteTia.Core.Strings.Layout_Model, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(n, JalteTia.Core.Strings.Space_ModelSpace, StringComparison.OrdinalIgnoreCase))
            return JalteTia.Core.Strings.Layout_InvalidName;
        // A match on the layout being renamed is accepted, so a layout may keep its own name.
        var owner = doc.FindLayout(n);
        return (owner is null || owner == except) ? null : string.Format(JalteTia.Core.Strings.Layout_NameExists, owner.Name);
    }

    /// <summary>The first free generated layout name for the document (<i>Layout</i> followed
    /// by the first number that does not clash with another layout).</summary>
    public static string NextName(Document doc)
    {
        // Counting starts one past the layout count, so lower free numbers are skipped. With 2
        // layouts the first try is Layout3, then Layout4 if Layout3 is taken.
        for (var i = doc.Layouts.Count + 1; ; i++)
        {
            var name = $"Layout{i}";
            if (doc.FindLayout(name) is null) return name;
        }
    }

    /// <summary>The default name for a copy of the named source: the source name with a
    /// number appended, the first one that does not clash with another layout.</summary>
    public static string CopyName(Document doc, string source)
    {
        // Numbering starts at 2, treating the source as the first copy. Copying "Sheet" gives
        // "Sheet (2)", or "Sheet (3)" if that is taken.
        for (var i = 2; ; i++)
        {
            var name = $"{source} ({i})";
            if (doc.FindLayout(name) is null) return name;
        }
    }

    /// <summary>Creates a new layout — its own block space plus the layout itself, next in
    /// the tab order. With a <paramref name="source"/> its entities are cloned (with fresh
    /// handles, never echoing the source), the page setup is copied, and the name is trimmed.
    /// The name must already be validated.</summary>
    public static Layout Create(Transaction tr, Document doc, string name, Layout? source = null)
    {
        var content = new List<Entity>();
        if (source is not null)
            foreach (var e in source.Block.Entities)
            {
                var clone = e.Clone();
                // Each clone gets a new handle so no entity in the document shares a handle with
                // its source.
                clone.Handle = doc.AllocateHandle();
                if (clone is Insert ins)
                    foreach (var a in ins.Attributes) a.Handle = doc.AllocateHandle();
                content.Add(clone);
            }
        return Create(tr, doc, name, source, content);
    }

    /// <summary>Creates a new layout with the given content. The entities must be fresh
    /// (brand-new handles, no prior owner); each is prepared through
    /// <see cref="Entity.PrepareForAdd"/> before it is added to the layout's block. With a
    /// <paramref name="source"/> the page setup, limits and paper-space linetype scale are
    /// copied. The name is trimmed and must already be validated.</summary>
    public static Layout Create(Transaction tr, Document doc, string name, Layout? source,
        IEnumerable<Entity> entities)
    {
        // The block name is chosen while the block is not yet in the document, so it is checked
        // only against existing and removed blocks.
        var block = new BlockDefinition(UniqueBlockName(doc));
        var layout = new Layout(name.Trim(), block)
        {
            TabOrder = doc.Layouts.Select(l => l.TabOrder).DefaultIfEmpty(0).Max() + 1,
        };
        if (source is not null)
        {
            layout.Page.CopyFrom(source.Page);
            // The layout's own page setup stays unnamed even when the source's setup has a name.
            layout.Page.Name = string.Empty;
            layout.LimitsMin = source.LimitsMin;
            layout.LimitsMax = source.LimitsMax;
            layout.PaperSpaceLineTypeScale = source.PaperSpaceLineTypeScale;
        }
        foreach (var e in entities)
        {
            // Entities are prepared before they join the block.
            e.PrepareForAdd();
            block.Entities.Add(e);
        }
        // The edit is applied once now; undo and redo then reuse the same block and layout
        // objects, so references to them stay valid.
        Add();
        tr.Record(Remove, Add, false);
        return layout;

        void Add()
        {
            doc.Blocks.Add(block);
            doc.Layouts.Add(layout);
            doc.RaiseLayoutsChanged();
        }

        void Remove()
        {
            // The active layout is cleared first so the document never points at a layout it no
            // longer holds.
            if (doc.ActiveLayout == layout) doc.SetActiveLayout(null);
            doc.Layouts.Remove(layout);
            doc.Blocks.Remove(block);
            doc.RaiseLayoutsChanged();
        }
    }

    /// <summary>Adds empty layouts with the given names, each with its own block space and
    /// next in the tab order, without recording an edit.</summary>
    public static void AddInitial(Document doc, params string[] names)
    {
        foreach (var name in names)
        {
            var block = new BlockDefinition(UniqueBlockName(doc));
            var layout = new Layout(name, block) { TabOrder = doc.Layouts.Select(l => l.TabOrder).DefaultIfEmpty(0).Max() + 1 };
            doc.Blocks.Add(block);
            doc.Layouts.Add(layout);
        }
    }

    /// <summary>The first free block name in the <c>*Paper_Space</c> series for the document.</summary>
    private static string UniqueBlockName(Document doc)
    {
        var used = new HashSet<string>(doc.Blocks.Select(b => b.Name), StringComparer.OrdinalIgnoreCase);
        // Blocks of deleted layouts keep their names reserved, so undoing a delete can re-add its
        // block without a name clash.
        used.UnionWith(doc.RemovedLayouts.Select(l => l.Block.Name));
        for (var n = 0; ; n++)
        {
            var name = $"*Paper_Space{n}";
            if (!used.Contains(name)) return name;
        }
    }

    /// <summary>Renames a layout (its block space keeps its own name). The name must already
    /// be validated; a no-op when unchanged.</summary>
    public static void Rename(Transaction tr, Document doc, Layout layout, string name)
    {
        var oldName = layout.Name;
        var newName = name.Trim();
        // The comparison is ordinal, so a change of case alone is still recorded as a rename.
        if (string.Equals(oldName, newName, StringComparison.Ordinal)) return;
        Set(newName);
        tr.Record(() => Set(oldName), () => Set(newName), false);

        void Set(string n)
        {
            layout.Name = n;
            doc.RaiseLayoutsChanged();
        }
    }

    /// <summary>Deletes a layout and its block space. Deleting the last remaining layout
    /// immediately adds a fresh standard one, so the document never ends without a layout;
    /// the replacement is part of the same edit.</summary>
    public static void Delete(Transaction tr, Document doc, Layout layout)
    {
        if (doc.ActiveLayout == layout) doc.SetActiveLayout(null);
        // The position is captured before removal so Restore can put the layout back in its old
        // slot.
        var index = doc.Layouts.IndexOf(layout);
        if (index < 0) return;
        Remove();
        tr.Record(Restore, Remove, false);
        // The replacement layout is recorded in the same transaction after the delete, so both
        // belong to one edit.
        if (doc.Layouts.Count == 0) Create(tr, doc, NextName(doc), null);

        void Remove()
        {
            if (doc.ActiveLayout == layout) doc.SetActiveLayout(null);
            doc.Layouts.Remove(layout);
            doc.Blocks.Remove(layout.Block);
            // The layout is kept in RemovedLayouts so its block name stays reserved while it can
            // still be restored.
            doc.RemovedLayouts.Add(layout);
            doc.RaiseLayoutsChanged();
        }

        void Restore()
        {
            doc.RemovedLayouts.Remove(layout);
            doc.Blocks.Add(layout.Block);
            // The index is clamped because the list may be shorter than when the layout was
            // removed.
            doc.Layouts.Insert(Math.Min(index, doc.Layouts.Count), layout);
            doc.RaiseLayoutsChanged();
        }
    }

    /// <summary>Moves a layout to <paramref name="index"/> in the tab order, reassigning the
    /// tab orders of all layouts (so equal or removed orders are normalized). No-op when the
    /// layout is already at that index.</summary>
    public static void Move(Transaction tr, Document doc, Layout layout, int index)
    {
        var before = doc.OrderedLayouts.ToList();
        var after = before.ToList();
        if (!after.Remove(layout)) return;
        // Out-of-range indexes are clamped; with 3 layouts, index 99 moves the layout to the end.
        after.Insert(Math.Clamp(index, 0, after.Count), layout);
        if (after.SequenceEqual(before)) return;
        // The exact old tab orders are kept, so undo restores them even if they were duplicated or
        // had gaps.
        var beforeOrders = before.Select(l => (l, l.TabOrder)).ToList();
        // The new orders are renumbered from 1: the first tab gets 1, the second 2, and so on.
        var afterOrders = after.Select((l, i) => (l, i + 1)).ToList();
        Apply(afterOrders);
        tr.Record(() => Apply(beforeOrders), () => Apply(afterOrders), false);

        void Apply(List<(Layout Layout, int Order)> orders)
        {
            foreach (var (l, order) in orders) l.TabOrder = order;
            doc.RaiseLayoutsChanged();
        }
    }
}
