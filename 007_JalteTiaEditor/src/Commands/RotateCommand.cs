/*
 * Rotates the selected entities about a picked base point, either by one angle or by the
 * difference between a reference angle and a new angle, optionally leaving the originals and
 * rotating copies. Control flows from a header line showing the angle convention, through object
 * selection and a base-point prompt, into a prompt loop whose previews redraw the selection as the
 * cursor moves. The angles used are stored in the session defaults so the next run offers them. A
 * single transaction applies or copies the final rotation matrix.
 */
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Editor.Input;

namespace JalteTia.Editor.Commands;

/// <summary>
/// <c>ROTATE</c> — rotates the selection about a base point, either by a
/// typed angle or by a reference angle and a new angle. The copy keyword
/// keeps the originals and rotates copies instead.
/// </summary>
public sealed class RotateCommand : EditorCommand
{
    public override string Name => App.sde.Wp();
    public override string LocalName => App.sde.WQ();
    public override IReadOnlyList<string> Aliases => new[] { App.sde.Wq() };
    public override string Description => App.sde.WR();

    private static readonly KeywordList InnerKeywords =
        KeywordList.Parse(App.sde.Wr(), App.sde.WS());

    private static readonly KeywordList NewAngleKeywords =
        KeywordList.Parse(App.sde.Ws(), App.sde.WT());

    public override async Task RunAsync(EditorSession s)
    {
        var convention = s.Angles;
        // AngleBase is held in radians and converted to degrees here only for the header text.
        var unitName = s.FormatDegrees(s.Document.Settings.AngleBase * 180.0 / Math.PI);
        s.WriteLine(
            App.sde.afe()
            + (convention.Clockwise ? App.sde.aff() : App.sde.afF())
            + App.sde.afG()
            + unitName);

        var ss = await ObjectSelector.SelectAsync(s).ConfigureAwait(false);
        List<Entity>? selection = ss;
        // A null or empty selection ends the command before any further prompt.
        if (selection is null || selection.Count == 0) return;

        var bp = await s.GetPointAsync(new PointPrompt { Message = App.sde.Tx() }).ConfigureAwait(false);
        if (!bp.IsOk) return;

        var preserveOriginal = false;

        // The loop repeats only after the copy keyword; every other path ends with break, either
        // on a failed prompt or after one committed rotation.
        while (true)
        {
            var defaults = s.Defaults;
            // The preview rotates by the world angle from the base point to the cursor; the shown
            // default passes through WorldToRelative while Default keeps the world value.
            var angleR = await s.GetAngleAsync(new AnglePrompt
            {
                Message = App.sde.afg()
                          + s.FormatDegrees(convention.WorldToRelative(defaults.RotateAngle))
                          + App.sde.pi(),
                Keywords = InnerKeywords,
                BasePoint = bp.Point,
                Default = defaults.RotateAngle,
                InvalidMessage = App.sde.kT(),
                Preview = _ => LinearTransforms.Preview(selection!,
                    Matrix3d.Rotation(bp.Point, ArcMath.AngleOf(bp.Point, _)), s.TextOptions),
            }).ConfigureAwait(false);

            if (angleR.IsKeyword(App.sde.iu()))
            {
                // The flag stays set for the rest of this run, and continue asks for the angle
                // again.
                preserveOriginal = true;
                s.WriteLine(App.sde.afH());
                continue;
            }

            double absoluteAngle;
            // The keyword from iX() switches to two answers, a reference angle and a new angle,
            // whose difference becomes the rotation.
            if (angleR.IsKeyword(App.sde.iX()))
            {
                var refR = await s.GetAngleAsync(new AnglePrompt
                {
                    Message = App.sde.Tv()
                              + s.FormatDegrees(convention.WorldToRelative(defaults.RotateReference))
                              + App.sde.pi(),
                    Default = defaults.RotateReference,
                }).ConfigureAwait(false);
                if (!refR.IsOk) break;
                // Its preview subtracts the reference angle, so the cursor direction is where the
                // reference direction ends up.
                var newR = await s.GetAngleAsync(new AnglePrompt
                {
                    Message = App.sde.afh()
                              + s.FormatDegrees(convention.WorldToRelative(defaults.RotateNewAngle))
                              + App.sde.pi(),
                    Keywords = NewAngleKeywords,
                    BasePoint = bp.Point,
                    Default = defaults.RotateNewAngle,
                    Preview = _ => LinearTransforms.Preview(selection!,
                        Matrix3d.Rotation(bp.Point, ArcMath.AngleOf(bp.Point, _) - refR.Value), s.TextOptions)
                }).ConfigureAwait(false);

                // Here the new angle is measured from two picked points, and a synthesized Ok
                // result carries that angle so the shared check below treats it like a typed
                // angle.
                if (newR.IsKeyword(App.sde.WT()))
                {
                    var ptR = await s.GetPointAsync(new PointPrompt { Message = App.sde.aCF() }).ConfigureAwait(false);
                    if (!ptR.IsOk) break;
                    var ptR2 = await s.GetPointAsync(new PointPrompt
                    {
                        Message = App.sde.kx(),
                        BasePoint = ptR.Point
                    }).ConfigureAwait(false);
                    if (!ptR2.IsOk) break;
                    newR = new PromptResult(
                        PromptStatus.Ok,
                        default,
                        ArcMath.AngleOf(ptR.Point, ptR2.Point),
                        null,
                        App.sde.Bb());
                }
                if (!newR.IsOk) break;
                // These defaults change only once both answers succeed, so a cancel leaves the
                // previous ones in place.
                defaults.RotateReference = refR.Value;
                defaults.RotateNewAngle = newR.Value;

                // For example, a reference of 30° and a new angle of 90° (0.5236 and 1.5708 rad)
                // rotate by 1.0472 rad, that is 60°.
                absoluteAngle = newR.Value - refR.Value;
            }
            else
            {
                if (!angleR.IsOk) break;
                absoluteAngle = angleR.Value;
            }

            // The net angle is stored even on the reference path, so it becomes the next run's
            // plain default.
            s.Defaults.RotateAngle = absoluteAngle;

            var matrix = Matrix3d.Rotation(bp.Point, absoluteAngle);

            // If Copy or Apply throws, Commit is skipped while the finally block still disposes
            // the transaction.
            var tx = s.StartTransaction(LocalName);
            try
            {
                if (preserveOriginal)
                    LinearTransforms.Copy(
                        tx, s.Document, selection, matrix, s.TextOptions);
                else
                    LinearTransforms.Apply(
                        tx, selection, matrix, s.TextOptions);
                tx.Commit();
            }
            finally
            {
                tx.Dispose();
            }
            break;
        }
    }
}
