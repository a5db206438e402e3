using JalteTia.Geo;

namespace JalteTia.Assistant.Engineering.Imagery;

/// <summary>
/// Google map tiles, served through a <see cref="MapTileService"/>, as a <see cref="TileImagery"/> source.
/// </summary>
public sealed class GoogleTileSource(MapTileService service) : ITileSource
{
	/// <inheritdoc />
	public string Name
		=> "Google Maps";

	/// <inheritdoc />
	public string Attribution
		=> "Imagery © Google";

	/// <inheritdoc />
	public int MaxZoom
		=> 21;

	/// <inheritdoc />
	public string? LastError
		=> service.LastError;

	/// <inheritdoc />
	public Task<byte[]?> GetTileAsync(TileKey key, CancellationToken ct = default)
		=> service.GetTileAsync(key, ct);
}
