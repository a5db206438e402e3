using JalteTia.Core.Model;
using JalteTia.Rendering;

namespace JalteTia.App;

/// <summary>
/// One open drawing in the tab strip, not a window. Each owns its own <see cref="Document"/>,
/// and a background tab keeps a parked display list, viewport and layout so it can be shown
/// again when the user switches back to it.
///
/// <para>Fields are plain properties mutated by the window on the UI thread.</para>
/// </summary>
public sealed class DrawingTab
{
    /// <summary>
    /// The number is assigned by the caller; nothing here enforces uniqueness.
    /// </summary>
    internal DrawingTab(Document document, int number)
    {
        // The tab owns this document for its lifetime; the property has no setter, so a tab never
        // switches documents.
        Document = document;
        Number = number;
    }

    /// <summary>The tab's document — its model, file path and dirty state.</summary>
    public Document Document { get; }

    /// <summary>Creation order — a stable label so a tab does not renumber while others close.</summary>
    public int Number { get; }

    /// <summary>The tab label — the file name once saved, a creation-order "Desenho N" until then.</summary>
    public string Name => Document.FilePath is { } p
        ? Path.GetFileName(p)
        : $"Desenho {Math.Max(Number, 1)}";

    /// <summary>Whether the tab's document has unsaved changes.</summary>
    public bool IsModified => Document.IsModified;

    /// <summary>The parked display list of a background tab, taken when it stopped being active.
    /// <see langword="null"/> = not yet snapshotted.</summary>
    internal DisplayList? ParkedList { get; set; }

    /// <summary>The viewport the parked list was laid out with (<c>(cx, cy, halfHeight)</c>);
    /// <see langword="null"/> when none was recorded.</summary>
    internal (double X, double Y, double Half)? ParkedView { get; set; }

    /// <summary>The parked layout of a background tab; <see langword="null"/> when there is none.</summary>
    internal JalteTia.Core.Model.Layout? ParkedLayout { get; set; }

    /// <summary>Whether this tab's file was already restored within the open session.</summary>
    internal bool Restored { get; set; }

    /// <summary>Where this tab's unsaved changes are autosaved.</summary>
    internal string? AutoSaveFile { get; set; }
}
