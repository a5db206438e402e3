using Localization;
using JalteTia.Assistant.Engineering.Reurb;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Editor.Lots;
using JalteTia.Geo;

namespace JalteTia.Assistant.Engineering.Urban;

/// <summary>
/// Exigência "2.1 Situação do local" dos CRIs urbanos, desenhada por cima do mesmo
/// Google Maps do REURB.
/// </summary>
public static class UrbanSituationMap
{
    public const string Drawing = "";

    public const string NotLocated = "O desenho não está geolocalizado (sem sistema de "
        + "coordenadas UTM): a imagem do Google precisa saber onde o imóvel fica. "
        + "Geolocalize o desenho e escolha de novo.";
    public const string NoKey = "Sem chave do Google Maps: cadastre a chave em "
        + "Opções › Sistema para usar a imagem na situação.";

    /// <summary>Tipos do mapa oferecidos para a situação.</summary>
    public static IReadOnlyList<ReurbOption> All { get; } =
    [
        new ReurbOption(MapType.Roadmap, MapType.RoadmapLabel),
        new ReurbOption(MapType.Satellite, MapType.SatelliteLabel),
        new ReurbOption(MapType.Hybrid, MapType.HybridLabel),
        new ReurbOption(MapType.Terrain, MapType.TerrainLabel),
    ];

    public static string Label(string key) =>
        All.FirstOrDefault(o => o.Key == Normalize(key))?.Label ?? All[0].Label;

    /// <summary>O tipo guardado (vazio = desenho sem imagem; desconhecido sai como o primeiro do catálogo).</summary>
    public static string Normalize(string key) =>
        string.IsNullOrWhiteSpace(key) ? Drawing
            : All.FirstOrDefault(o => o.Key == key.Trim())?.Key ?? All[0].Key;

    /// <summary>
    /// Monta o pedido da imagem estática em volta do contorno do lote. Sem geolocalização,
    /// sem contorno ou com contorno inválido devolve <see langword="null"/>.
    /// </summary>
    public static GeoStaticMap? Request(Document d, UrbanItem item, string mapType)
    {
        var frame = GeoSheetBlocks.Frame(d);
        var outline = item.Outline;
        if (frame == null || outline == null)
            return null;
        // This returns null when the polyline does not form a valid lot outline.
        var lot = LotOutline.FromPolyline(outline, 0.01);
        if (lot == null)
            return null;

        // Each lot vertex goes from drawing coordinates to the UTM grid, then to latitude and
        // longitude.
        var context = lot!.Vertices.Select(v =>
        {
            var g = frame.ToGrid(v);
            return frame.System.ToLatLong(g.Item1, g.Item2);
        }).ToList();
        return GeoSituationMap.Plan(context, 1.45, segurança, mapType, labels: true);
    }

    private const double segurança = 2.1;

    /// <summary>
    /// Baixa a imagem do Google Maps para a situação do CRI e a grava ao lado do desenho
    /// (ou na pasta temporária, se o desenho ainda não tem arquivo) junto do world file.
    /// Devolve só o nome do arquivo quando o desenho já tem caminho.
    /// </summary>
    public static async Task<string> DownloadAsync(Document d, UrbanItem item, string mapType,
        GoogleMapsClient client, CancellationToken ct = default)
    {
        var plan = Request(d, item, mapType)
            ?? throw new InvalidOperationException(NotLocated);
        // This cannot be null here, because Request already returned a plan and that needs a
        // frame.
        var frame = GeoSheetBlocks.Frame(d)!;
        // At most the first 8 characters of the Id are used; a shorter Id is used whole.
        var name = "L-003_" + item.Data.Id[..Math.Min(8, item.Data.Id.Length)] + ".png";
        var drawing = d.FilePath;
        var folder = drawing == null ? null : Path.GetDirectoryName(drawing);
        // With no drawing folder, whether the drawing is unsaved or the path has no directory, the
        // image goes to the temporary folder.
        var path = string.IsNullOrEmpty(folder)
            ? Path.Combine(Path.GetTempPath(), StringTable.GetString903(), StringTable.GetString731() + name)
            : Path.Combine(folder, Path.GetFileNameWithoutExtension(drawing) + name);
        var bytes = await client.StaticMapAsync(plan.Lat, plan.Lon, plan.Zoom, plan.Width, plan.Height,
            plan.Scale, plan.MapType, ct, plan.Labels).ConfigureAwait(false);
        // The target folder may not exist yet, which is likely for the temporary subfolder.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        await File.WriteAllBytesAsync(path, bytes, ct).ConfigureAwait(false);
        // The world file maps latitude and longitude back into drawing units, running the chain
        // from Request in reverse: lat/long to grid to drawing.
        GeoSituationMap.Write(path, GeoSituationMap.World(plan, (lat, lon) =>
        {
            var ll = frame.System.FromLatLong(lat, lon);
            var um = frame.FromGrid(ll.Item1, ll.Item2);
            return (um.X, um.Y);
        }));
        // A saved drawing stores only the file name, so Load can resolve it against the drawing's
        // folder. An unsaved drawing keeps the full temporary path.
        return d.FilePath == null ? path : Path.GetFileName(path);
    }

    /// <summary>
    /// Carrega a imagem de situação gravada no CRI (caminho relativo à pasta do desenho)
    /// junto do world file. Arquivo ausente ou world file ilegível devolvem
    /// <see langword="null"/>: a grade fica sem a imagem, nunca derruba o desenho.
    /// </summary>
    public static UrbanSituationImage? Load(Document d, UrbanProperty data)
    {
        if (Normalize(data.SituationMap).Length == 0 || data.SituationImage.Trim().Length == 0)
            return null;
        try
        {
            var path = GeoSheetBlocks.ResolveImage(d, data.SituationImage);
            // The world file is looked up beside the image under the same name with the .jgw
            // extension; if it is missing or unreadable, the image is dropped too.
            if (!File.Exists(path) || GeoSituationMap.Read(Path.ChangeExtension(path, ".jgw")) is not { } world)
                return null;
            return new UrbanSituationImage(File.ReadAllBytes(path), world);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
