/*
 * Asks which base map the Geo-Map panel shows and hands the choice to the host through
 * SetGeoMapMode. The current mode is turned into a label for the prompt. Input is then read in a
 * loop until it is cancelled, empty, or a recognised keyword.
 */
using JalteTia.Core.Model;
using JalteTia.Editor.Input;
using JalteTia.Geo;

namespace JalteTia.App.Commands;

/// <summary>
/// GEOMAP — which base map the Geo-Map panel shows.
/// </summary>
/// <remarks>
/// The choice goes through <see cref="ICadHost.SetGeoMapMode"/>.
/// </remarks>
public sealed class GeoMapCommand : CadCommand
{
	public override string Name => cpk.iqh.Boz();

	public override string Description => cpk.iqh.cAP();

	public override async Task ExecuteAsync(CommandContext context)
	{
		var current = context.Host.GeoMapMode switch
		{
			MapKind.Aerial => cpk.iqh.BXS(),
			MapKind.Hybrid => cpk.iqh.BXs(),
			_ => cpk.iqh.BXr()
		};

		// Only unrecognised text loops. A null result ends the command without changing the mode.
		while (true)
		{
			var input = (await context.GetStringAsync(cpk.iqh.cOK() + Keywords.Display + cpk.iqh.cOk() + current + cpk.iqh.cAs()))
			                       ?.Trim();
			if (input is null)
				break;
			var keyword = input.Length == 0 ? null : Keywords.Match(input);
			// Text that matches no keyword gets a message and the prompt is asked again.
			if (input.Length > 0 && keyword is null)
			{
				context.WriteLine(cpk.iqh.cOL());
				continue;
			}

			var host = context.Host;
			// Empty input keeps the current mode, except that None becomes Road. Pressing Enter
			// therefore always leaves a base map showing.
			var mapKind = (keyword == cpk.iqh.cGg()
				              ? MapKind.Aerial
				              : keyword == cpk.iqh.cOl()
					              ? MapKind.Hybrid
					              : keyword == cpk.iqh.cOM()
						              ? MapKind.None
						              : keyword == cpk.iqh.cOm()
							              ? MapKind.Road
							              : context.Host.GeoMapMode == MapKind.None
								              ? MapKind.Road
								              : context.Host.GeoMapMode);
			host.SetGeoMapMode(mapKind);
			break;
		}
	}

	/// <summary>
	/// The subcommands shown between angle brackets.
	/// </summary>
	private static readonly KeywordList Keywords = KeywordList.Parse(cpk.iqh.cAp(), cpk.iqh.cAQ());
}
