using JalteTia.Geo.Areas;

namespace JalteTia.Assistant.Engineering.Areas;

/// <summary>
/// Areas carried from the CONSULTARAREAS form to the import.
/// </summary>

public sealed record AreaImportRequest(System.Collections.Generic.IReadOnlyList<AreaFeature> Features)
{
	/// <summary>
	/// Layer themes chosen in the form. Empty = no theme pass.
	/// </summary>

public System.Collections.Generic.IReadOnlyCollection<string> Themes { get; init; } = System.Array.Empty<string>();

	/// <summary>
	/// Loads the chosen themes for the features to draw.
	/// </summary>

public System.Func<string, global::System.Collections.Generic.IReadOnlyCollection<string>, System.Threading.CancellationToken, System.Threading.Tasks.Task<JalteTia.Geo.Areas.AreaThemeResult>>? LoadThemes { get; init; }
}
