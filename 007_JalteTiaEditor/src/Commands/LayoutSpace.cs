using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;

namespace JalteTia.Editor.Commands;

/// <summary>The viewport selection and model-space isolation MS/PS verbs share.</summary>
public static class LayoutSpace
{
    /// <summary>
    /// Runs a body on the active layout's paper space, with no viewport current.
    /// Afterwards the viewport that was current before is restored, however the
    /// body ends. The restore happens only while the same layout is still active
    /// and the layout allows that viewport to be activated.
    /// </summary>
    public static async Task InPaperAsync(EditorSession s, System.Func<Layout, Task> body)
    {
        Document doc = s.Document;
        Layout? pap = doc.ActiveLayout;
        if (pap is null)
        {
            s.WriteLine(Strings.R("E209_NoActiveLayout"));
            return;
        }

        // Captured before the switch so the finally block knows which viewport to give back; null
        // means the body already started in paper space and nothing is restored.
        PaperViewport? before = doc.ActiveViewport;
        doc.SetActiveViewport(null);
        try
        {
            await body(pap);
        }
        finally
        {
            // The body may change layouts or delete viewports, so restoring blindly could activate
            // a viewport on a sheet no longer shown.
            if (before is not null
                && doc.ActiveLayout == pap && pap.CanActivate(before))
                doc.SetActiveViewport(before);
        }
    }

    /// <summary>The viewport whose outline holds a paper point, newest wins.</summary>
    public static PaperViewport? ViewportAt(Layout layout, Vector3d paper) =>
        layout.Viewports.LastOrDefault(v => v.Width > 0 && v.Height > 0
            && paper.X >= v.Bounds.MinX && paper.X <= v.Bounds.MaxX
            && paper.Y >= v.Bounds.MinY && paper.Y <= v.Bounds.MaxY);

    /// <summary>
    /// The ordinary viewports in a selection. Entities that are no viewport and
    /// paper views are left out, each kind with a message; a selection holding
    /// only those yields an empty list.
    /// </summary>
    public static List<PaperViewport> Viewports(EditorSession s,
        IReadOnlyList<Entity> selection)
    {
        var list = selection.OfType<PaperViewport>()
            .Where(v => !v.IsPaperView).ToList();
        // Counted over the whole selection, so paper views are not in this number and get their
        // own message below.
        int skipped = selection.Count(e => e is not PaperViewport);
        if (skipped > 0)
            s.WriteLine(skipped == 1
                ? Strings.R("E210_NotViewportSkippedOne")
                : $"{skipped}{Strings.R("E211_NotViewportSkipped")}");
        if (selection.Any(e => e is PaperViewport v && v.IsPaperView))
            s.WriteLine(Strings.R("E212_PaperViewHasNoGeometry"));
        return list;
    }
}
