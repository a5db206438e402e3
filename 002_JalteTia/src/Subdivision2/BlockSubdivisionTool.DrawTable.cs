/*
 * Builds a text table out of drawing entities inside a transaction, with every size scaled by the
 * text height rh. DrawTable places a centred title, then the grid lines, then each cell's text,
 * and returns every entity it created. RunDrawTableAsync wraps RunSubdivisionCheck's result as
 * JSON in a task that is already complete.
 */
using JalteTia.Assistant.Mcp;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Editor;

namespace Subdivision2;

internal static partial class BlockSubdivisionTool
{
    /// <summary>
    /// Widths are multiples of rh. For example, with rh 2.5 and widths {4, 6}, each row is 5.5 high
    /// and the table is 25 wide.
    /// </summary>
    private static List<Entity> DrawTable(
        EditorSession session,
        Transaction tx,
        Layer layer,
        TextStyle style,
        Vector3d origin,
        double rh,
        string? title,
        List<string[]> rows,
        double[] widths)
    {
        // ctx is passed by reference to every CreateStyledText call.
        DrawingState ctx;
        ctx.CurrentLayer = layer;
        ctx.ActiveTextStyle = style;
        ctx.Editor2 = session;

        var created = new List<Entity>();
        double rowHeight = rh * 2.2;
        double totalWidth = widths.Sum() * rh;
        double yTop = origin.Y;

        created.Add(tx.Add(CreateStyledText(
            title,
            origin + new Vector3d(totalWidth / 2.0, -rowHeight / 2.0, 0),
            TextHorizontalAlignment.Center,
            rh * 1.2,
            ref ctx), null));
        // The grid starts one row below the title, so the title row gets no border lines.
        yTop -= rowHeight * 1.0;

        double leftGridX = origin.X;
        double topGridY = yTop;

        // The inclusive bound draws rows.Count + 1 horizontal lines, which closes the bottom edge.
        for (int i = 0; i <= rows.Count; i++)
        {
            double y = topGridY - i * rowHeight;
            created.Add(tx.Add(new Line(ctx.CurrentLayer,
                new Vector3d(leftGridX, y, 0),
                new Vector3d(leftGridX + totalWidth, y, 0)), null));
        }

        double x = leftGridX;
        for (int c = 0; c <= widths.Length; c++)
        {
            created.Add(tx.Add(new Line(ctx.CurrentLayer,
                new Vector3d(x, topGridY, 0),
                new Vector3d(x, topGridY - rows.Count * rowHeight, 0)), null));
            if (c < widths.Length)
            {
                x += widths[c] * rh;
            }
        }

        for (int r = 0; r < rows.Count; r++)
        {
            double cy = topGridY - r * rowHeight - rowHeight / 2.0;
            double cellX = leftGridX;
            // Cells past the last width are skipped, and rows with fewer cells leave the later
            // columns empty.
            for (int c = 0; c < widths.Length && c < rows[r].Length; c++)
            {
                double w = widths[c] * rh;
                // The first column is left-aligned, 0.6 rh in from its left edge; the other
                // columns are right-aligned 0.6 rh in from their right edge.
                var pos = c == 0
                    ? new Vector3d(cellX + rh * 0.6, cy, 0)
                    : new Vector3d(cellX + w - rh * 0.6, cy, 0);
                created.Add(tx.Add(CreateStyledText(
                    rows[r][c],
                    pos,
                    c == 0 ? TextHorizontalAlignment.Left : TextHorizontalAlignment.Right,
                    rh,
                    ref ctx), null));
                cellX += w;
            }
        }

        return created;
    }

    private static Task<ToolOutcome> RunDrawTableAsync(ToolContext c)
    {
        return Task.FromResult(ToolOutcome.Json(RunSubdivisionCheck(c, c.Args, false)));
    }
}
