using JalteTia.App.Dialogs;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;

namespace JalteTia.App.Commands;

/// <summary>Starts a new observation point for the geo panel's action: the tracked points begin again.</summary>
public sealed class ChangeObservationPointCommand(Document document, GeoPanelAction action)
{
    public GeoPanelAction Action { get; } = action;

    public void Execute() => document.Settings.OPTracking.Clear();
}

/// <summary>Moves the observation point of the given name to the picked point.</summary>
public sealed class GoToObservationPointCommand(Document document, string name, Vector3d point)
{
    public string Name { get; } = name;

    public void Execute() => document.Settings.OPOverride = point;
}
