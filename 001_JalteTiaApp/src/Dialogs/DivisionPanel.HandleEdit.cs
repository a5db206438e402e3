using JalteTia.Assistant.Engineering.Division;
using JalteTia.Core.Geometry;

namespace JalteTia.App.Dialogs;

public sealed partial class DivisionPanel
{
    /// <summary>Starts the edit of a saved division's handle: the panel shows it again; the edit is the record.</summary>
    public Task<DivisionRecord?> StartHandleEdit(DivisionRecord record)
    {
        Refresh();
        return Task.FromResult<DivisionRecord?>(record);
    }

    /// <summary>Starts the edit of a pending division's handle at <paramref name="point"/>: the panel shows it
    /// again; no saved record is edited.</summary>
    public Task<DivisionRecord?> StartHandleEdit(Vector3d point, int qIndex)
    {
        Refresh();
        return Task.FromResult<DivisionRecord?>(null);
    }
}
