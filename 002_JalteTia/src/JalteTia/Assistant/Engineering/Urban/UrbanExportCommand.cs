using JalteTia.Editor.Commands;

namespace JalteTia.Assistant.Engineering.Urban;

/// <summary>
/// Command with name, local name and description only; it overrides no run method here.
/// </summary>
public sealed class UrbanExportCommand : EditorCommand
{
    public override string Name => Localization.StringTable.GetString830();
    public override string LocalName => Localization.StringTable.GetString835();
    public override string Description => Localization.StringTable.biN();
}
