namespace JalteTia.Core.Model.Editing;

/// <summary>The plot-settings half of <see cref="LayoutEdits"/>: a layout's own page setup,
/// and the document's named (reusable) page setups.</summary>
public static class PageSetupEdits
{
    /// <summary>Null when the name is acceptable for a named page setup, else why it is
    /// rejected. A new name may not be empty, may not be longer than
    /// <see cref="LayoutEdits.MaxNameLength"/> characters, may not contain any of
    /// <see cref="LayoutEdits.InvalidChars"/>, and may not collide with another named page
    /// setup (<paramref name="except"/> is the one being renamed).</summary>
    public static string? ValidateName(Document doc, string name, PageSetup? except = null)
    {
        // The rules match layout names except that Model is allowed here.
        var n = name.Trim();
        if (n.Length == 0 || n.Length > LayoutEdits.MaxNameLength || n.IndexOfAny(LayoutEdits.InvalidChars.ToCharArray()) >= 0)
            return JalteTia.Core.Strings.PageSetup_InvalidName;
        var owner = doc.FindPageSetup(n);
        return (owner is null || owner == except) ? null : string.Format(JalteTia.Core.Strings.PageSetup_NameExists, owner.Name);
    }

    /// <summary>The first free generated name for a new named page setup (<i>PageSetup</i>
    /// followed by the first number that does not clash with another named page setup).</summary>
    public static string NextName(Document doc)
    {
        // Counting starts one past the number of setups. With 3 setups the first try is
        // PageSetup4.
        for (var i = doc.PageSetups.Count + 1; ; i++)
        {
            var name = $"PageSetup{i}";
            if (doc.FindPageSetup(name) is null) return name;
        }
    }

    /// <summary>Replaces a layout's page setup values, undoably.</summary>
    public static void Apply(Transaction tr, Document doc, Layout layout, PageSetup page)
        => Change(tr, doc, layout.Page, page.Clone());

    /// <summary>Makes a named page setup current for a layout by copying its values into the
    /// layout's own page setup through <see cref="Apply"/>.</summary>
    public static void SetCurrent(Transaction tr, Document doc, Layout layout, PageSetup named)
        => Apply(tr, doc, layout, named);

    /// <summary>Adds a named page setup holding a copy of the given settings.</summary>
    public static PageSetup AddNamed(Transaction tr, Document doc, string name, PageSetup from)
    {
        // The caller's settings are cloned, so the named setup does not share an object with them.
        var page = from.Clone();
        // The trimmed name is stored, matching the trimmed name that ValidateName checks.
        page.Name = name.Trim();
        Add();
        tr.Record(Remove, Add, false);
        return page;

        void Add()
        {
            doc.PageSetups.Add(page);
            doc.RaiseLayoutsChanged();
        }

        void Remove()
        {
            doc.PageSetups.Remove(page);
            doc.RaiseLayoutsChanged();
        }
    }

    /// <summary>Replaces a named page setup's values (its name stays).</summary>
    public static void Modify(Transaction tr, Document doc, PageSetup named, PageSetup values)
    {
        var v = values.Clone();
        // The name comes from the target, so copying the values in leaves the setup's name
        // unchanged.
        v.Name = named.Name;
        Change(tr, doc, named, v);
    }

    private static void Change(Transaction tr, Document doc, PageSetup target, PageSetup values)
    {
        // A snapshot is taken before the change so undo can restore the old values. The target
        // object itself is kept, so references to it stay valid.
        var before = target.Clone();
        Set(values);
        tr.Record(() => Set(before), () => Set(values), false);

        void Set(PageSetup p)
        {
            target.CopyFrom(p);
            doc.RaiseLayoutsChanged();
        }
    }
}
