/*
 * Scales the selected entities about a picked base point by a typed factor or by the ratio of a
 * new length to a reference length, optionally scaling copies and keeping the originals. After
 * selection and the base-point prompt, a loop asks for the factor; the copy keyword sets a flag
 * and asks again, and the reference keyword leads to two distance prompts. Previews treat the
 * distance from the base point to the cursor as the factor. The final matrix is applied or copied
 * inside one transaction, and reference answers are kept in the session defaults.
 */
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Editor.Input;

namespace JalteTia.Editor.Commands;

/// <summary>
/// <c>SCALE</c> — prompts a base point, then a scale factor (or a reference
/// length and a new length); the preview uses the distance from the base
/// point to the cursor. The copy keyword keeps the originals.
/// </summary>
public sealed class ScaleCommand : EditorCommand
{
    public override string Name => App.sde.Wt();
    public override string LocalName => App.sde.ip();
    public override IReadOnlyList<string> Aliases => new[] { App.sde.jv() };
    public override string Description => App.sde.WU();

    private static readonly KeywordList InnerKeywords =
        KeywordList.Parse(App.sde.Wr(), App.sde.WS());

    private static readonly KeywordList NewLengthKeywords =
        KeywordList.Parse(App.sde.Ws(), App.sde.WT());

    public override async Task RunAsync(EditorSession s)
    {
        var ss = await ObjectSelector.SelectAsync(s).ConfigureAwait(false);
        List<Entity>? selection = ss;
        // A null or empty selection ends the command before any further prompt.
        if (selection is null || selection.Count == 0) return;

        var bp = await s.GetPointAsync(new PointPrompt { Message = App.sde.Tx() }).ConfigureAwait(false);
        if (!bp.IsOk) return;

        var preserveOriginal = false;

        while (true)
        {
            // During this prompt the cursor's distance from the base point is the previewed
            // factor, so a cursor 2.5 units away previews a scale of 2.5.
            var distR = await s.GetDistanceAsync(new DistancePrompt
            {
                Message = App.sde.afI(),
                Keywords = InnerKeywords,
                BasePoint = bp.Point,
                AllowNone = true,
                Preview = _ =>
                {
                    // Target point i -> factor = |base->i| / 1.0.
                    var d = ArcMath.Distance2d(bp.Point, _);
                    // Distances at or below 1e-12 preview nothing instead of collapsing the
                    // selection to a point.
                    return d <= 1e-12
                        ? Array.Empty<Entity>()
                        : LinearTransforms.Preview(selection!, Matrix3d.Scale(bp.Point, d), s.TextOptions);
                }
            }).ConfigureAwait(false);

            if (distR.IsKeyword(App.sde.iu()))
            {
                // The flag stays set for the rest of this run, and continue asks for the factor
                // again.
                preserveOriginal = true;
                s.WriteLine(App.sde.afi());
                continue;
            }

            double distance;
            // The keyword from iX() asks for a reference length and a new length; their ratio
            // becomes the factor.
            if (distR.IsKeyword(App.sde.iX()))
            {
                var defaults = s.Defaults;
                // Ref.
                var refR = await s.GetDistanceAsync(new DistancePrompt
                {
                    Message = App.sde.Tz() + s.FormatLinear(defaults.ScaleReference) + App.sde.pi(),
                    Default = defaults.ScaleReference,
                }).ConfigureAwait(false);
                if (!refR.IsOk) break;
                var newR = await s.GetDistanceAsync(new DistancePrompt
                {
                    Message = App.sde.afJ() + s.FormatLinear(defaults.ScaleNewLength) + App.sde.pi(),
                    Keywords = NewLengthKeywords,
                    BasePoint = bp.Point,
                    Default = defaults.ScaleNewLength,
                    Preview = _ =>
                    {
                        var dd = ArcMath.Distance2d(bp.Point, _);
                        if (dd <= 1e-12) return Array.Empty<Entity>();
                        // With a reference of 4 and the cursor 6 units from the base point, the
                        // preview scales by 1.5.
                        var factor = dd / refR.Value;
                        return LinearTransforms.Preview(selection!, Matrix3d.Scale(bp.Point, factor), s.TextOptions);
                    }
                }).ConfigureAwait(false);

                if (newR.IsKeyword(App.sde.WT()))
                {
                    // This distance prompt has no base point, and its whole result replaces newR,
                    // so a cancel here reaches the check below.
                    var ptR = await s.GetDistanceAsync(new DistancePrompt
                    {
                        Message = App.sde.aCF(),
                    }).ConfigureAwait(false);
                    newR = ptR;
                }
                if (!newR.IsOk) break;
                // These defaults change only once both lengths succeed.
                defaults.ScaleReference = refR.Value;
                defaults.ScaleNewLength = newR.Value;

                // For example, a reference of 4 and a new length of 10 give a factor of 2.5.
                distance = newR.Value / refR.Value;
            }
            else
            {
                if (!distR.IsOk) break;
                // A typed factor is used unchanged.
                distance = distR.Value;
            }

            var matrix = Matrix3d.Scale(bp.Point, distance);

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
            // One committed scale ends the loop.
            break;
        }
    }
}
