/*
 * Builds a scaled on-screen preview of one sheet of a layout plan as an Avalonia canvas wrapped in
 * a bordered paper control. Create picks one scale that fits the paper into the given box, and a
 * local helper turns paper rectangles into theme-bound shapes on that canvas. Frame, column
 * scheme, stamp, first-sheet viewport content, tables and blocks are added in that order, so later
 * shapes paint over earlier ones. The returned record keeps the scale and paper height so callers
 * can map further paper coordinates the same way.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using JalteTia.Assistant.Engineering;
using JalteTia.Core.Geometry;

namespace JalteTia.App.Dialogs;

/// <summary>绘图区布局缩略图：一张 GeoSheet 按比例缩放后的屏幕预览。
/// 单位换算直接用 plan 的 PaperPerUnit。</summary>
public sealed record GeoSheetThumb(Border Paper, Canvas Canvas, double Scale, double PaperHeight);

public static class GeoSheetThumbnail
{
    public static GeoSheetThumb Create(GeoSheetPlan plan, int n, IReadOnlyList<IReadOnlyList<Vector3d>> outlines, double maxWidth, double maxHeight, string name, IReadOnlyDictionary<(int, string), Vector3d>? positions = null)
    {
        var (w, h) = plan.Format.Size(plan.Landscape);
        // The smaller ratio keeps the aspect ratio: a 420×297 sheet in a 210×210 box gives
        // min(0.5, 0.707) = 0.5, so the canvas is 210×148.5.
        var s = Math.Min(maxWidth / w, maxHeight / h);
        var canvas = new Canvas { Width = w * s, Height = h * s };

        // Width and height are clamped to at least one pixel so very small boxes stay visible; Y
        // is flipped because paper Y grows upward, so with h = 297 a box whose MaxY is 287 gets
        // top 10·s.
        Rectangle rect(Rect2d r, string b, string? fill = null, bool dash = false)
        {
            var rc = new Rectangle { Width = Math.Max(1d, r.Width * s), Height = Math.Max(1d, r.Height * s), StrokeThickness = 1d };
            if (dash) rc.StrokeDashArray = [3d, 2d];
            // Brushes are bound by resource key rather than set once, so they follow theme
            // changes.
            rc.Bind(Shape.StrokeProperty, rc.GetResourceObservable(b));
            if (fill is not null) rc.Bind(Shape.FillProperty, rc.GetResourceObservable(fill));
            Canvas.SetLeft(rc, r.MinX * s);
            Canvas.SetTop(rc, (h - r.MaxY) * s);
            canvas.Children.Add(rc);
            return rc;
        }

        rect(plan.Frame, ThemeKeys.IconStroke);

        var schemeC = plan.Scheme;
        if (schemeC is not null && schemeC.IsColumn)
        {
            var col = rect(schemeC.Column, ThemeKeys.IconStroke);
            col.Name = "pingBtn";
            ToolTip.SetTip(col, "Ping — hover lights the frame it names");

            if (n == 1 && schemeC.Text is { } t)
            {
                var textRc = rect(t, ThemeKeys.NoteText, dash: true);
                textRc.Name = "autotextFrame";
                ToolTip.SetTip(textRc, "Title-block auto-text — pasted anchored to the azimuth bar (BOTTOM-RIGHT)");
            }
        }

        rect(plan.Stamp, ThemeKeys.IconStroke, ThemeKeys.CanvasBg);

        // Viewport, model outlines and detail boxes are drawn only on sheet 1.
        if (n == 1)
        {
            var vp = plan.Viewport;
            rect(vp, ThemeKeys.AccentStroke, dash: true);

            // Model points are offset from ModelCenter, scaled by PaperPerUnit and placed around
            // the viewport centre; with PaperPerUnit 0.01, a point 500 units right of centre lands
            // 5 paper units right of it.
            var vcx = (vp.MinX + vp.MaxX) / 2d; var vcy = (vp.MinY + vp.MaxY) / 2d;
            foreach (var poly in outlines)
            {
                var pl = new Polygon()
                {
                    Points = [.. poly.Select(pt => new Point(
                        (vcx + (pt.X - plan.ModelCenter.X) * plan.PaperPerUnit) * s,
                        (h - (vcy + (pt.Y - plan.ModelCenter.Y) * plan.PaperPerUnit)) * s))],
                    StrokeThickness = 1d,
                };
                pl.Bind(Shape.StrokeProperty, pl.GetResourceObservable(ThemeKeys.IconStroke));
                canvas.Children.Add(pl);
            }

            foreach (var db in plan.Details)
            {
                var bd = rect(db.Box, ThemeKeys.AccentStroke, ThemeKeys.CanvasBg);
                bd.Name = "detailBbox" + db.Letter;
            }
        }

        foreach (var tb in plan.Tables.Where(tb => tb.Sheet == n))
            rect(tb.Box, ThemeKeys.IconStroke, ThemeKeys.TableFill);

        // GeoBlockKind has no "none" kind, so every block of the sheet is drawn.
        // 位置走 Positions 登记簿的实测 (sheet,key) 包络，无记录退回名义位置
        foreach (var b in plan.Blocks.Where(b => b.Sheet == n))
        {
            var key = "block:" + GeoSheetBlocks.Key(b.Kind);
            Rect2d box;
            // A recorded position is treated as the lower-left corner, and the block keeps its
            // nominal width and height.
            if (positions is not null && positions.TryGetValue((n, key), out var lo))
                box = new Rect2d(lo.X, lo.Y, lo.X + b.Box.Width, lo.Y + b.Box.Height);
            else
                box = b.Box;
            var blk = rect(box, ThemeKeys.IconStroke, ThemeKeys.CanvasBg, dash: true);
            blk.Name = "block:" + GeoSheetBlocks.Key(b.Kind);
            blk.Tag = key;
            ToolTip.SetTip(blk, GeoSheetBlocks.Label(b.Kind));
        }

        var paper = new Border
        {
            Name = name, Child = canvas, BorderThickness = new Thickness(1d),
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        // Both paper brushes are theme-bound, like the shapes.
        paper.Bind(Border.BackgroundProperty, paper.GetResourceObservable(ThemeKeys.PasteHoverBg));
        paper.Bind(Border.BorderBrushProperty, paper.GetResourceObservable(ThemeKeys.NoteText));

        return new GeoSheetThumb(paper, canvas, s, h);
    }
}
