namespace JalteTia.Editor.Input;

/// <summary>
/// Result returned by the HATCH / GRADIENT dialog window.
/// </summary>
/// <param name="Action">Which dialog button the user pressed.</param>
/// <param name="State">Dialog state at the time the dialog closed.</param>
public sealed record HatchDialogResult(HatchDialogAction Action, HatchDialogState State);
