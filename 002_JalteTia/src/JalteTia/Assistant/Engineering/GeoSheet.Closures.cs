using JalteTia.Core.Entities;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Core.Text;
using JalteTia.Core.Geometry;
using JalteTia.Editor;
using Localization;

namespace JalteTia.Assistant.Engineering;

// The small predicates and helpers the sheet extras, sheet setup, grid reference and situation
// text use.
public static partial class GeoSheet
{
    /// <summary>Whether the sheet code placed the entity (it carries the sheet tag).</summary>
    private static bool HasEntityAppData(Entity e) => e.GetAppData(StringTable.BoP()) is not null;

    /// <summary>The sheet tag's text on an insert the sheet code placed.</summary>
    private static string GetInsertHandleText(Insert i) => i.GetAppData(StringTable.BoP()) ?? string.Empty;

    /// <summary>The frame polyline of a sheet.</summary>
    private static bool IsPolylineTagged(Polyline p) => IsFrame(p);

    private static Vector3d GetPolylineVertexPosition(PolylineVertex v) => v.Location;

    private static bool IsPageFirst(GeoSheetPage p) => p.Number == 1;

    /// <summary>A text the sheet code placed.</summary>
    private static bool IsMTextTagged(MText t) => HasEntityAppData(t);

    /// <summary>The reserved situation text, as placed.</summary>
    private static bool IsMTextValueMatch(MText t) => t.Value == TextReserved;

    /// <summary>The situation text written from the registration.</summary>
    private static bool IsMTextValuePrefixed(MText t) => t.Value?.StartsWith(StringTable.BPw(), StringComparison.Ordinal) == true;

    /// <summary>Any other situation text.</summary>
    private static bool IsMTextValueOther(MText t) => !IsMTextValueMatch(t) && !IsMTextValuePrefixed(t);

    /// <summary>Where the grid reference draws: the open transaction, the sheet block, its layer and text style.</summary>
    private struct EditContext
    {
        public Transaction ActiveTransaction;
        public BlockDefinition Block;
        public Layer TargetLayer;
        public TextStyle DefaultTextStyle;
        public EditorSession Session;
    }

    private static void TagEntity(Entity entity, ref EditContext context) => TagEntity(entity, context.ActiveTransaction, context.Block);

    private static Text CreateLabelText(string value, Vector3d position, TextHorizontalAlignment horizontal, TextVerticalAlignment vertical,
        double rotation, ref EditContext context) =>
        CreateLabelText(value, position, horizontal, vertical, context.Session, context.TargetLayer, context.DefaultTextStyle, rotation);
}

/// <summary>The record key of raster blocks (a hidden string no table holds: its own name).</summary>
internal static class RasterBlocks
{
    public const string Key = nameof(RasterBlocks);
}

/// <summary>The record key of the zone (spindle) cards (a hidden string no table holds: its own name).</summary>
internal static class GeoSpindleCard
{
    public const string Key = nameof(GeoSpindleCard);
}
