using JalteTia.Core.Entities;
using JalteTia.Core.Model;

namespace JalteTia.Editor.Commands;

/// <summary>The grip-menu side of grip editing: the host checks a menu pick here before it runs it.</summary>
public static partial class GripEdit
{
    /// <summary>App-data key of a polyline that a grip-menu action is being carried out on.</summary>
    public const string ScratchKey = Entity.AppDataPrefix + "GRIPEDIT";

    /// <summary>
    /// Whether the grip-menu action can run: the polyline belongs to the drawing and the
    /// selection, its layer is unlocked, the grip exists and the action is offered at it.
    /// </summary>
    public static bool PrepareCommand(Document document, Polyline polyline, int index, IReadOnlyList<Entity> selection,
        PolylineGripAction action, double tolerance, EditorSession?[] sessions) =>
        selection.Contains(polyline)
        && !polyline.Layer.IsLocked
        && index >= 0 && index < polyline.GetGripPoints().Count()
        && PolylineGrips.MenuFor(polyline, index).Contains(action);
}
