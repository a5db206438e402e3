/*
 * Finds the property fill hatches in model space, which carry the RecordName app-data record, and
 * provides helpers to colour them, fingerprint them and place them on a layer. Follow runs after
 * an edit. It collects the entities the transaction touched or added, and calls Sync only when a
 * perimeter polyline tagged with GeoPerimeter.RecordName is among them and the document already
 * has sheet pages or fills.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using Subdivision2;
using JalteTia.Core.Colors;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Editor;

namespace JalteTia.Assistant.Engineering;

public static partial class GeoPropertyFill
{
    public const string LayerName = "UMB-GEO-IMOVEL-HACHURA";

    public const string RecordName = "UMB_GEO_HACHURA_IMOVEL";

    /// <summary>
    /// Hachuras do imóvel; as que nascem sem o registro são ignoradas.
    /// </summary>
    public static List<Hatch> Fills(Document d)
    {
        return d.ModelSpace.Entities.OfType<Hatch>()
            .Where(h => h.GetAppData(RecordName) is not null)
            .ToList();
    }

    /// <summary>
    /// Cor da hachura a partir da paleta ACI, convertida para RGB.
    /// </summary>
    public static CadColor Paint(int index)
    {
        // Clamping maps an index of 0 to 1 and an index of 300 to 255, so the lookup stays inside
        // the palette.
        var c = AciPalette.ToRgb(Math.Clamp(index, 1, 255));
        return CadColor.FromRgb(c.R, c.G, c.B);
    }

    public static void Follow(Transaction tr, EditorSession s)
    {
        var d = s.Document;
        var ids = tr.TouchedEntities.Concat(tr.AddedEntities).ToList();
        // When every changed entity is a tagged fill, the method returns, so a transaction that
        // only rewrote fills does not start another sync.
        if (ids.Count == 0 || ids.All(e => e.GetAppData(RecordName) is not null))
        {
            return;
        }
        if (ids.Any(e => e is Polyline b && b.GetAppData(GeoPerimeter.RecordName) is not null))
        {
            // With no pages and no fills yet, a perimeter edit changes nothing here.
            if (GeoSheet.Pages(d).Count > 0 || Fills(d).Count > 0)
            {
                Sync(s, tr, null);
            }
        }
    }

    private static string Sig(Polyline p, List<Vector3d> ring, CadColor color, int hatch)
    {
        // Each point is rounded to two decimals in the invariant culture, so (1.234, 5.6) becomes
        // "1.23,5.60" whatever the locale.
        var rings = string.Join(FillSeparator.ToString(),
            ring.Select(c => string.Create(CultureInfo.InvariantCulture, $"{c.X:F2},{c.Y:F2}")));
        return p.Handle.ToString("X", CultureInfo.InvariantCulture) + FillSeparator
            + GeoSheetBlocks.Fnv1aHash(rings + FillSeparator + color + FillSeparator + hatch.ToString(CultureInfo.InvariantCulture));
    }

    private static Layer AltLayer(Document d, Transaction tr)
    {
        // An existing layer with this name is reused; otherwise a plottable one is created and
        // registered through the given transaction.
        var l = d.Layers[LayerName];
        if (l is not null)
        {
            return l;
        }
        var nl = new Layer(LayerName) { Color = CadColor.FromIndex(254), IsPlottable = true };
        ToolCatalog3.AddNamedItem(tr, d.Layers, nl);
        return nl;
    }
}
