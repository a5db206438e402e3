/*
 * Works out a UTM zone and hemisphere for the CSV reader in two ways: from free text before the
 * header (an EPSG code, a central meridian or a zone mention), and from a row's own zone and
 * hemisphere cells. Each returns null when it cannot settle on a zone from 1 to 60. The three word
 * sets are matched by ClassifyHeader against a whole sanitized header.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using App.Parsing;
using Localization;

namespace JalteTia.Geo.Sigef;

public static partial class SigefParcelCsv
{
    /// <summary>
    /// Exact, case-sensitive matches for a whole sanitized header that ClassifyHeader falls back to
    /// for a vertex code column when no other rule claimed it.
    /// </summary>
    private static readonly HashSet<string> VERTEX_WORDS =
        new HashSet<string>(StringComparer.Ordinal)
        { StringTable.GetString410(), StringTable.GetString411(), StringTable.GetString412(), StringTable.GetString413(), StringTable.GetString169(), StringTable.GetString401(), StringTable.GetString363(), StringTable.GetString414(), StringTable.GetString415(), StringTable.GetString416(), StringTable.GetString417() };

    /// <summary>
    /// Whole-header matches that ClassifyHeader checks before its first-word rule for an easting
    /// column.
    /// </summary>
    private static readonly HashSet<string> EAST_WORDS =
        new HashSet<string>(StringComparer.Ordinal)
        { StringTable.GetString346(), StringTable.GetString347(), StringTable.GetString348(), StringTable.GetString418(), StringTable.GetString345(), StringTable.GetString419(), StringTable.GetString420(), StringTable.GetString421(), StringTable.GetString422(), StringTable.GetString423(), StringTable.GetString424(), StringTable.GetString425(), StringTable.GetString426() };

    /// <summary>
    /// Whole-header matches that ClassifyHeader checks before its first-word rule for a northing
    /// column.
    /// </summary>
    private static readonly HashSet<string> NORTH_WORDS =
        new HashSet<string>(StringComparer.Ordinal)
        { StringTable.GetString352(), StringTable.GetString353(), StringTable.GetString427(), StringTable.GetString351(), StringTable.GetString428(), StringTable.GetString429(), StringTable.GetString430(), StringTable.GetString431(), StringTable.GetString432(), StringTable.GetString433(), StringTable.GetString434(), StringTable.GetString435() };

    // --- value parsing -------------------------------------------------------------

    // Zone and hemisphere from an EPSG code, a central meridian or a zone mention.
    private static (int Zone, bool South)? ZoneFromDatum(string text)
    {
        var raw = ValueParsing.Sanitize(text);
        // The EPSG search runs on the unsanitized text with IgnoreCase, while the meridian and
        // zone patterns run on the sanitized copy.
        var epsg = EpsgRegex().Match(text);

        // A recognised EPSG code settles the answer; a code outside both ranges returns null
        // without trying the meridian or zone forms.
        if (epsg is { Success: true })
        {
            var value = int.Parse(epsg.Groups[1].Value, CultureInfo.InvariantCulture);

            if (value is >= 31978 and <= 31985)
            {
                // For example, 31982 - 31960 gives zone 22, south.
                return (value - 31960, true);
            }

            if (value is >= 31972 and <= 31976)
            {
                // For example, 31974 - 31954 gives zone 20, north.
                return (value - 31954, false);
            }

            return null;
        }

        var central = CentralRegex().Match(raw);

        if (central is { Success: true } && int.TryParse(central.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var meridian))
        {
            // Integer division turns a meridian into its zone; for example, meridian 51 gives (-51
            // + 183) / 6 = 22, and the sign of the match is ignored.
            var value = (Math.Abs(meridian) * -1 + 183) / 6;
            return (value is < 1 or > 60) ? null : (value, !raw.Contains(StringTable.GetString407(), StringComparison.Ordinal));
        }

        var zone = ZoneRegex().Match(raw);

        if (zone is { Success: true } && int.TryParse(zone.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number) && number is >= 1 and <= 60)
        {
            var hemisphere = zone.Groups[2].Value;
            var northWord = hemisphere == StringTable.GetString352() || hemisphere == StringTable.GetString353();
            // The zone mention is south unless its hemisphere word is one of the two north forms
            // or the text contains the same marker that the meridian branch checks.
            return (number, !northWord && !raw.Contains(StringTable.GetString407(), StringComparison.Ordinal));
        }

        return null;
    }

    private static (int Zone, bool South)? InferZone(string zone, string hemisphere)
    {
        var zoneText = ValueParsing.Sanitize(zone);

        if (zoneText.Length == 0)
        {
            return null;
        }

        // The row is south unless its hemisphere cell starts with 'n' or the zone text itself
        // matches the pattern.
        var south = !ValueParsing.Sanitize(hemisphere).StartsWith('n') && !Regex.IsMatch(zoneText, StringTable.GetString408());
        var match = Regex.Match(zone, StringTable.GetString409());

        // When the pattern does not match, Value is empty and TryParse fails, so the row gets no
        // zone.
        if (!int.TryParse(match.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value))
        {
            return null;
        }

        // A negative value or one above 60 is a central meridian.
        if (zone.Trim().StartsWith('-') || value > 60)
        {
            // For example, "-45" gives (-45 + 183) / 6 = 23; a result outside 1 to 60 yields null.
            var number = (-Math.Abs(value) + 183) / 6;
            return (number is < 1 or > 60) ? null : (number, south);
        }

        return (value is < 1 or > 60) ? null : (value, south);
    }

    [GeneratedRegex("EPSG\\D{0,3}(\\d{5})", RegexOptions.IgnoreCase)]
    private static partial Regex EpsgRegex();

    [GeneratedRegex("meridiano central\\D{0,6}(\\d{2})")]
    private static partial Regex CentralRegex();

    [GeneratedRegex("\\b(?:utm|fuso|zona|zone)\\s*(?:zone\\s*)?(\\d{1,2})\\s*(norte|sul|[ns])?\\b")]
    private static partial Regex ZoneRegex();
}
