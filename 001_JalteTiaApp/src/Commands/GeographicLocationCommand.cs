using JalteTia.Editor;

namespace JalteTia.App.Commands;

/// <summary>
/// GEOGRAPHICLOCATION — opens the dialog that associates the drawing with a real
/// place, or edits that association.
/// </summary>
/// <remarks>
/// The command only asks the platform (<see cref="ICadHost.ShowGeographicLocationAsync"/>).
/// </remarks>
public sealed class GeographicLocationCommand : CadCommand
{
	public override string Name => cpk.iqh.cAn();

	public override IReadOnlyList<string> Aliases => new[] { cpk.iqh.cAO() };

	public override string Description => cpk.iqh.cAo();

	/// <summary>
	/// No prompting happens here; the returned task completes when the host's dialog flow does.
	/// </summary>
	public override Task ExecuteAsync(CommandContext context) => context.Host.ShowGeographicLocationAsync();
}
