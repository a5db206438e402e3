using ACadSharp;
using ACadSharp.Tables;
using ACadSharp.XData;

namespace CadConversion;

/// <summary>
/// The one place the AcCmTransparency layer-XDATA is understood. The value is
/// ALPHA, not transparency: 0x02000000 | alpha, alpha 0..255 with 255 opaque;
/// transparency 0..90 is stored as alpha = 255 * (100 - t) / 100, truncated.
/// </summary>
internal static class LayerTransparency
{
    private const string AppIdName = "AcCmTransparency";

    private const int AlphaPresentFlag = 0x02000000;

    /// <summary>0 (opaque) .. 90.</summary>
    public static int GetTransparency(Layer layer)
    {
        if (!layer.ExtendedData.TryGet(AppIdName, out ExtendedData? data))
        {
            return 0;
        }

        foreach (ExtendedDataRecord? record in data.Records)
        {
            if (record is not ExtendedDataInteger32 integer)
            {
                continue;
            }

            var value = integer.Value;

            // Only a value carrying the alpha flag holds a transparency.
            if ((value & AlphaPresentFlag) == 0)
            {
                continue;
            }

            // The alpha lives in the low byte, 0..255 with 255 opaque.
            var alpha = value & 0xFF;
            // Reverses the stored alpha to a percentage and clamps it to 0..90; alpha 127 gives
            // round(50.2) = 50.
            return Math.Clamp((int)Math.Round(100.0 - (alpha * 100.0 / 255.0)), 0, 90);
        }

        return 0;
    }

    /// <summary>0 clears it; 1..90 set it. The appid is added once, on demand.</summary>
    public static void SetTransparency(Layer layer, int transparency, CadDocument document)
    {
        transparency = Math.Clamp(transparency, 0, 90);
        // Truncates toward zero; transparency 50 gives alpha 127, which reads back as 50.
        var alpha = (int)(255 * (100 - transparency) / 100.0);

        // An existing record is rewritten even for 0, so clearing leaves an opaque alpha of 255
        // behind instead of removing the data.
        if (layer.ExtendedData.TryGet(AppIdName, out ExtendedData? data))
        {
            data.Records.Clear();
            data.Records.Add(new ExtendedDataInteger32(AlphaPresentFlag | alpha));
            return;
        }

        if (transparency == 0)
        {
            return; // opaque and absent are the same layer
        }

        // The appid is registered in the document table before the layer refers to it, and only
        // once per document.
        if (!document.AppIds.TryGetValue(AppIdName, out AppId? appId))
        {
            appId = new AppId(AppIdName);
            document.AppIds.Add(appId);
        }

        layer.ExtendedData.Add(appId, new ExtendedData(
        [
            new ExtendedDataInteger32(AlphaPresentFlag | alpha),
        ]));
    }
}
