/*
 * Swaps colour values in an ODS document using a palette map read from an embedded resource. The
 * palette is parsed on first use of UmbrellaMap and kept for later calls. ApplyUmbrella walks
 * every element under the office body of content.xml and rewrites only the attributes in
 * ColorAttributes whose lowercased value has an entry in the map, leaving text untouched.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Localization;

namespace JalteTia.Geo.Sigef;

public static class SigefModelColors
{
    /// <summary>Somente atributos de cor são traduzidos; os textos têm de ficar intactos.</summary>
    public static readonly IReadOnlySet<XName> ColorAttributes = new HashSet<XName>
    {
        OdsDocument.Fo + StringTable.ColorAttributeBackground(),
        OdsDocument.Fo + StringTable.GetString197()
    };

    /// <summary>
    /// Null until UmbrellaMap is first read; a failed load leaves it null.
    /// </summary>
    private static IReadOnlyDictionary<string, string>? umbrellaMap;

    public static IReadOnlyDictionary<string, string> UmbrellaMap => umbrellaMap ??= LoadPalette();

    /// <summary>Troca as cores dos atributos de cor do corpo do content.xml pelas do mapa.</summary>
    public static void ApplyUmbrella(OdsDocument doc)
    {
        var body = doc.Content.Root?.Element(OdsDocument.Office + StringTable.GetString170());
        // A document without the body element is left unchanged.
        if (body is null) return;
        foreach (var attribute in body.Descendants().Attributes().Where(a => ColorAttributes.Contains(a.Name)))
            if (UmbrellaMap.TryGetValue(attribute.Value.ToLowerInvariant(), out var color))
                attribute.Value = color;
    }

    private static Dictionary<string, string> LoadPalette()
    {
        using var stream = typeof(SigefModelColors).Assembly.GetManifestResourceStream(StringTable.PaletteResource())
            ?? throw new SigefModelException(StringTable.PaletteResourceMissing());
        using var reader = new StreamReader(stream);
        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        // Only lines whose first two tokens are seven characters long and start with '#' count;
        // other lines are skipped, and a repeated source colour keeps its last mapping.
        while (reader.ReadLine() is { } line)
        {
            var tokens = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (tokens.Length >= 2 && tokens[0].Length == 7 && tokens[0][0] == '#' && tokens[1].Length == 7 && tokens[1][0] == '#')
                map[tokens[0].ToLowerInvariant()] = tokens[1].ToLowerInvariant();
        }
        return map;
    }
}
