/*
 * Sizes the signature seals of a geo stamp and gathers the figures a stamp shows for one sheet of
 * a drawing. SignerRoles gives the role letters per signer count, SealColumns says how many seals
 * fit across a width, and SealsHeight sums the height of each row of seals; WithSignatureAreas
 * feeds that height into the model's trailing signature rows. Context collects the glebas, their
 * areas and perimeters and the zone label, which Zone and ZoneName derive from a central meridian
 * or the mean vertex longitude.
 */
using System.Globalization;

namespace JalteTia.Assistant.Engineering;

public static partial class GeoStamp
{
    public const string TextField = "texto";
    public const string StripField = "faixa";
    public const string ProjectionField = "projecao";
    public const string BlockPrefix = "UMB-GEO-CARIMBO-";
    public const string PendingLayer = "UMB-CARIMBO-PENDENTE";
    public const string GovBrField = "assinaturas_govbr";
    public const string SignatureGuideLayer = "UMB-ASSINATURA-GOVBR";
    public const double SealWidth = 64;
    public const double SealHeight = 20;
    public const string SealSizeText = "64 × 20 mm";
    public const double SealTitleBand = 3.5;
    public const double SealText = 1.8;
    public const double SealLine = 2.6;
    private const double CaptionGap = 1.2;
    public const double SealRowHeight = 35.1;
    private const double CellInset = 0.8;
    private const double BulgeFactor = 0.41421356237309503;
    public const int ColumnSketchStampColor = 5;

    /// <summary>
    /// Spans below 2 count as two signers and spans above 6 as six: Span 0 gives 2, Span 9 gives 6.
    /// </summary>
    public static int Signers(GeoStampCell cell) => Math.Clamp(cell.Span < 2 ? 2 : cell.Span, 2, 6);

    /// <summary>
    /// Any n of two or less still yields two roles; above three, n−2 'P' come before 'R' and 'O',
    /// so n=5 gives P,P,P,R,O.
    /// </summary>
    public static IReadOnlyList<char> SignerRoles(int n) => n switch
    {
        <= 2 => ['P', 'R'],
        3 => ['P', 'R', 'O'],
        _ => [.. Enumerable.Repeat('P', n - 2), 'R', 'O']
    };

    /// <summary>
    /// The span is the caption line count SealsHeight uses: four for 'R', two for every other role.
    /// </summary>
    private static int RoleSpan(char r) => r == 'R' ? 4 : 2;

    /// <summary>
    /// The small epsilon keeps a width that is an exact multiple of 64 from flooring one column
    /// short; the result is at least 1 and never more than n, so width 140 with n=3 gives 2.
    /// </summary>
    public static int SealColumns(double width, int n) =>
        Math.Clamp((int)Math.Floor((width + 1e-6) / SealWidth), 1, n);

    public static double SealsHeight(double width, int n)
    {
        var roles = SignerRoles(n);
        // Roles are cut into rows of that many seals, and each row adds 35.1 plus 1.2 per caption
        // line beyond the first. Width 140, n=3: rows [P,R] and [O] give 38.7 + 36.3 = 75.0.
        return roles.Chunk(SealColumns(width, roles.Count)).Select(k => k.Max(RoleSpan)).Sum(r => SealRowHeight + (r - 1) * CaptionGap);
    }

    public static bool IsSignatureRow(GeoStampRow row) => row.Cells.Any(c => c.Field is "signature" or "signature-visible");

    public static bool HasSignatureAreas(GeoStampModel m) => m.Rows.Any(IsSignatureRow);

    public static int TrailingSignatureRows(IReadOnlyList<GeoStampRow> rows)
    {
        int k = 0;
        while (k < rows.Count && rows[rows.Count - 1 - k].Cells.All(c => c.Field is "signature" or "signature-visible")) k++;
        return k;
    }

    public static GeoStampModel WithSignatureAreas(GeoStampModel m, double width)
    {
        if (!HasSignatureAreas(m)) return m;
        // The seals get the width minus the shadow, the strip and every left accent, plus a margin
        // of 2 only when something was taken off: strip 10 and a 1.5 accent remove 13.5.
        double baseWidth = width - m.Shadow;
        double reduction = m.StripWidth + m.Accents.Where(a => a.Side == GeoStampSide.Left).Sum(a => a.Thickness);
        reduction += reduction > 0 ? 2 : 0;
        int signatureStart = m.Rows.Count - TrailingSignatureRows(m.Rows);
        // The trailing signature rows take the height their seals need across the width left.
        List<GeoStampRow> rows = m.Rows.Select((row, index) => index >= signatureStart && IsSignatureRow(row)
            ? row with { Height = row.Cells.Max(c => SealsHeight(baseWidth - reduction, Signers(c))) }
            : row).ToList();
        return m with { Rows = rows };
    }

    public static IReadOnlyList<GeoStampField> Fields => FieldDefinitions;

    /// <summary>
    /// An unknown key gives the default value of GeoStampField.
    /// </summary>
    public static GeoStampField Field(string key) => Fields.FirstOrDefault(f => f.Key == key);

    public static GeoStampContext Context(JalteTia.Core.Model.Document d, int scale, int sheet, int sheets,
        IReadOnlyList<GeoGleba> glebas = null)
    {
        // Without given glebas, each gleba with at least one geographic vertex is used.
        glebas ??= GeoGlebas.All(d).Where(g => SigefVertices(g).Count > 0).ToList();
        var state = GeoPerimeter.Read(d, null);
        var property = SigefSheet.PropertyOf(state);
        // Only glebas of positive area are listed and totalled; areas are listed in hectares but
        // totalled in square metres.
        var areas = glebas.Where(g => g.Area > 0).ToList();
        // The figures are the official (SGL) ones only when every gleba has one; an empty gleba
        // list never counts.
        bool comparison = glebas.Count > 0 && glebas.All(g => g.Official is not null);
        return new(
            CompanyProfile.Effective(d),
            property,
            [.. areas.Select(g => (g.Name, g.Area / 10000, Perimeter(g)))],
            areas.Sum(g => g.Area),
            areas.Sum(Perimeter),
            comparison,
            Zone(d, glebas, property),
            d.FilePath is null ? string.Empty : Path.GetFileName(d.FilePath),
            scale, sheet, sheets,
            sheet == 1 ? Localization.StringTable.BUF() : Localization.StringTable.BUe(),
            DateTime.Now)
        {
            ImagePath = id => GeoStampResources.PathFor(d, id),
            Projection = GeoSheetBlocks.North(d, glebas, GeoSheetBlocks.Options(d)) is { } n
                ? GeoSheetBlocks.ProjectionLine(n) : string.Empty,
            Surface = JalteTia.Assistant.Engineering.Terrain.TerrainSheet.Data(d)
        };
    }

    public static string Zone(JalteTia.Core.Model.Document d, IReadOnlyList<GeoGleba> glebas, SigefProperty property)
    {
        var vertices = glebas.SelectMany(SigefVertices).ToList();
        if (vertices.Count == 0) return string.Empty;
        var meridian = (SigefSheet.Zone(d).Meridiano ?? property.Meridiano).Trim();
        double lon = vertices.Average(v => v.Lon);
        // A meridian m is used only when m+183 is a multiple of six: −51 gives 132/6 = 22.
        // Otherwise a mean longitude of −47.9 gives floor(132.1/6)+1 = 23.
        int zone = int.TryParse(meridian, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out int m) && (m + 183) % 6 == 0
            ? (m + 183) / 6
            : (int)Math.Floor((lon + 180) / 6) + 1;
        return ZoneName(zone, vertices.Average(v => v.Lat));
    }

    /// <summary>The gleba's vertices in latitude and longitude; those with no geographic position are left out.</summary>
    private static List<(double Lat, double Lon)> SigefVertices(GeoGleba g) =>
        [.. Enumerable.Range(0, g.State.Vertices.Count).Select(g.State.LatLong).OfType<(double Lat, double Lon)>()];

    /// <summary>The gleba's perimeter in metres: the official one, else the plane one.</summary>
    private static double Perimeter(GeoGleba g) => g.Official?.Perimeter ?? g.State.PlaneLength;

    public static string ZoneName(int zone, double latitude)
    {
        // Latitude is clamped to −80..84 and cut into 8° bands from −80, so −23.5 gives band 7;
        // the band index is then clamped to the table's last entry.
        int band = (int)Math.Floor((Math.Clamp(latitude, -80, 84) + 80) / 8);
        return zone.ToString(CultureInfo.InvariantCulture) + Localization.StringTable.BUf()[Math.Clamp(band, 0, Localization.StringTable.BUf().Length - 1)];
    }

    public static bool Applies(string key, GeoStampContext c)
    {
        // These two keys apply only to registered properties and the next one only outside
        // possession; every other key applies.
        if (key == Localization.StringTable.aeZ() || key == Localization.StringTable.aGL())
            return c.Registered;
        if (key == Localization.StringTable.GetString41())
            return !c.Possession;
        return true;
    }
}
