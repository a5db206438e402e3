/*
 * Moves the drawing's true-north marker and changes its direction. It prompts for a base point and
 * then a direction, and stores the reoriented georeference on the document. Cancelling either
 * prompt leaves the georeference unchanged.
 */
using JalteTia.Editor;
using JalteTia.Editor.Commands;

namespace JalteTia.App.Commands;

/// <summary>
/// GEOREORIENTMARKER — changes the angle of the drawing's 'true north' marker.
/// </summary>
public sealed class GeoReorientMarkerCommand : EditorCommand
{
    public override string Name => cpk.iqh.atd();

    public override string LocalName => cpk.iqh.atd();

    public override string Description => cpk.iqh.atE();

    public override async Task RunAsync(EditorSession s)
    {
        var georeference = GeoMessages.Resolve(s);
        if (georeference is null)
            return;

        var location = georeference.Location;
        PromptResult pointResult = await s.GetPointAsync(new PointPrompt
        {
            Message = cpk.iqh.cAS() + s.FormatPoint(location.DesignPoint) + cpk.iqh.cAs(),
            AllowNone = true
        });
        if (pointResult.IsCancel)
            return;

        // Enter without a point keeps the current design point.
        var point = pointResult.IsOk ? pointResult.Point : location.DesignPoint;
        // Turns the stored north angle into the direction shown in the prompt. For example,
        // NorthAngle 0 gives π/2, shown as 90°.
        var currentAngle = 1.5707963267948966 - location.NorthAngle;
        PromptResult angleResult = await s.GetAngleAsync(new AnglePrompt
        {
            Message = cpk.iqh.cAT() + s.FormatDegrees(currentAngle * 180.0 / Math.PI) + cpk.iqh.cAs(),
            BasePoint = point,
            IsDirection = true,
            Default = currentAngle
        });
        if (angleResult.IsCancel)
            return;

        var angle = angleResult.IsOk ? angleResult.Value : currentAngle;
        s.Document.SetGeoLocation(georeference.Reorient(point, 1.5707963267948966 - angle), LocalName);
    }
}
