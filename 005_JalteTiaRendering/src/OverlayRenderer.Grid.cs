using SkiaSharp;
using JalteTia.Core.Colors;
using System.Linq;

namespace JalteTia.Rendering;

/*
The adaptive rectangular grid: the Grid and Snap base (origin and pitches)
plus the spacing search that thins the grid out as the zoom drops below the legibility
floor and, when Adaptive, subdivides it back in.
*/
public sealed partial class OverlayRenderer
{
    /// <summary>
    /// Draws the grid: rasterized directly for an unskewed canvas, otherwise line by line; an
    /// isometric grid as three families 60 degrees apart. Returns <see langword="false"/> when the
    /// spacing search found the grid too dense to draw.
    /// </summary>
    public bool DrawGrid(SKCanvas canvas, Viewport viewport, GridSpec grid)
    {
        SKMatrix matrix = canvas.TotalMatrix;

        // The fast raster path needs a plain positive-scale matrix. A skewed or flipped canvas
        // falls back to stroking each line.
        if (matrix.SkewX == 0 && matrix.SkewY == 0 &&
            matrix.ScaleX > 0 && matrix.ScaleY > 0 &&
            TryRasterizeGrid(viewport, grid,
                (int)Math.Round(viewport.Width * matrix.ScaleX),
                (int)Math.Round(viewport.Height * matrix.ScaleY),
                out GridRaster? raster, out bool tooDense))
        {
            if (raster is not null)
            {
                // Blit resets the matrix, so the canvas translation is passed in separately to
                // position the raster.
                Blit(canvas, raster, matrix.TransX, matrix.TransY);
            }

            return !tooDense;
        }

        if (!grid.Isometric)
        {
            return DrawGridFamily(canvas, viewport, grid, constantSlope: false);
        }

        // A hexagon side equal to the Y spacing, so the rotated families' lines meet.
        double side = grid.SpacingY * Math.Sqrt(3) / 2;
        bool dense = true;

        foreach (double shift in new[] { 0.0, Math.PI / 3, -Math.PI / 3 })
        {
            // The grid counts as drawn only if every family was. One family too dense makes the
            // whole result false.
            dense &= DrawGridFamily(canvas, viewport,
                grid with { SpacingX = side, SpacingY = side, Angle = grid.Angle + shift },
                constantSlope: true);
        }

        return dense;
    }

    /// <summary>The smallest grid cell drawn, in device pixels.</summary>
    public const double GridMinStepPx = 7.6;

    /// <summary>
    /// The spacings the grid is drawn at: the set spacings, on an adaptive grid multiplied by the major-line count (or 5)
    /// until a cell spans <see cref="GridMinStepPx"/> device pixels, and on an adaptive grid that
    /// subdivides, divided back while a subdivided cell still spans 24 pixels. Returns
    /// <see langword="false"/> for a grid that is not adaptive and whose cells span under 4 pixels.
    /// </summary>
    private static bool AdaptGridSpacing(GridSpec grid, double scale,
        double pixelsPerScreenUnit, out double stepX, out double stepY)
    {
        int major = Math.Max(1, grid.Major);
        // Without major lines it grows and shrinks by 5, so one minor cell becomes five, then
        // twenty-five, and so on.
        int factor = major > 1 ? major : 5;

        stepX = grid.SpacingX;
        stepY = grid.SpacingY;

        // A non-adaptive grid is never thinned. If its cells are under 4 device pixels it is
        // refused outright.
        if (!grid.Adaptive && Math.Min(stepX, stepY) * scale < 4)
        {
            return false;
        }

        // The floor is turned from device pixels into viewport units. For example, at 2 device
        // pixels per unit a 7.6-pixel minimum becomes 3.8 units.
        double minStep = GridMinStepPx / (pixelsPerScreenUnit > 0 ? pixelsPerScreenUnit : 1);

        // Both axes grow together, so the X to Y ratio is kept while thinning.
        while (grid.Adaptive && Math.Min(stepX, stepY) * scale < minStep)
        {
            stepX *= factor;
            stepY *= factor;
        }

        // The spacing is divided back only while the smaller cell still spans 24 pixels, which
        // keeps it well above the 7.6 floor and avoids swinging back and forth with the loop
        // above.
        while (grid.Adaptive && grid.Subdivide && Math.Min(stepX, stepY) / factor * scale >= 24)
        {
            stepX /= factor;
            stepY /= factor;
        }

        return true;
    }

    /// <summary>
    /// Rasterizes the adapted grid into a <see cref="GridRaster"/>: one color per pixel column and
    /// row for an unrotated view, or a list of screen lines for a rotated, twisted or isometric
    /// one. <paramref name="raster"/> stays <see langword="null"/> when there is nothing to draw;
    /// <paramref name="tooDense"/> reports a grid too dense to draw.
    /// </summary>
    public bool TryRasterizeGrid(Viewport viewport, GridSpec grid,
        int widthPx, int heightPx, out GridRaster? raster, out bool tooDense)
    {
        raster = null; tooDense = false;

        if (grid.SpacingX <= 0 || grid.SpacingY <= 0 || viewport.Scale <= 0 || widthPx <= 0 || heightPx <= 0)
        {
            // A degenerate spacing, scale or target size leaves nothing to draw. That still counts
            // as handled, so the caller does not fall back to the line path.
            return true;
        }

        if (grid.Isometric || grid.Angle != 0 || viewport.IsTwisted)
        {
            var lines = new GridRaster(widthPx, heightPx);

            if (!grid.Isometric)
            {
                tooDense = !RasterizeGridFamily(lines, viewport, grid, constantSlope: false);
            }
            else
            {
                double side = grid.SpacingY * Math.Sqrt(3) / 2;

                foreach (double shift in new[] { 0.0, Math.PI / 3, -Math.PI / 3 })
                {
                    tooDense |= !RasterizeGridFamily(lines, viewport,
                        grid with { SpacingX = side, SpacingY = side, Angle = grid.Angle + shift },
                        constantSlope: true);
                }
            }

            // A raster with no lines is dropped, so the caller blits nothing.
            raster = tooDense || lines.Lines.Count == 0 ? null : lines;
            return true;
        }

        // The window's extent relative to the grid base, clipped to the limits.
        (double left, double top) = viewport.ScreenToWorld(0, 0);
        (double right, double bottom) = viewport.ScreenToWorld(viewport.Width, viewport.Height);

        double u0 = left - grid.BaseX, u1 = right - grid.BaseX;
        // Screen Y grows downward, so the bottom of the screen gives the smaller world v.
        double v0 = bottom - grid.BaseY, v1 = top - grid.BaseY;

        if (grid.Limits is { } limits)
        {
            u0 = Math.Max(u0, limits.MinX - grid.BaseX);
            u1 = Math.Min(u1, limits.MaxX - grid.BaseX);
            v0 = Math.Max(v0, limits.MinY - grid.BaseY);
            v1 = Math.Min(v1, limits.MaxY - grid.BaseY);

            if (u0 > u1 || v0 > v1)
            {
                return true;
            }
        }

        if (!AdaptGridSpacing(grid, viewport.Scale, widthPx / viewport.Width,
                out double stepU, out double stepV))
        {
            tooDense = true;
            return true;
        }

        long iFirst = (long)Math.Ceiling(u0 / stepU), iLast = (long)Math.Floor(u1 / stepU);
        long jFirst = (long)Math.Ceiling(v0 / stepV), jLast = (long)Math.Floor(v1 / stepV);

        // More than 4000 lines either way counts as too dense, which limits the work per frame
        // however far the view is zoomed out.
        if (iLast - iFirst > 4000 || jLast - jFirst > 4000)
        {
            tooDense = true;
            return true;
        }

        double xScale = widthPx / viewport.Width;
        double yScale = heightPx / viewport.Height;

        int major = Math.Max(1, grid.Major);

        (SKColor minor, SKColor majorColor, SKColor axis) = GridColors();

        raster = new GridRaster(widthPx, heightPx);

        if (grid.Limits.HasValue)
        {
            raster.Left = Math.Clamp(ColumnOf(u0), 0, widthPx);
            raster.Right = Math.Clamp(ColumnOf(u1) + 1, 0, widthPx);
            raster.Top = Math.Clamp(RowOf(v1), 0, heightPx);
            raster.Bottom = Math.Clamp(RowOf(v0) + 1, 0, heightPx);
        }

        for (long i = iFirst; i <= iLast; i++)
        {
            int column = ColumnOf(i * stepU);

            if (column >= 0 && column < widthPx)
            {
                // Index 0 is the line through the grid base, the axis. Every major-th line is a
                // major, the rest are minors.
                raster.Columns[column] = i == 0 ? axis : i % major == 0 ? majorColor : minor;
            }
        }

        for (long j = jFirst; j <= jLast; j++)
        {
            int row = RowOf(j * stepV);

            if (row >= 0 && row < heightPx)
            {
                raster.Rows[row] = j == 0 ? axis : j % major == 0 ? majorColor : minor;
            }
        }

        // The tinted stretch of each axis: the Y axis above the origin, the X axis right of it.
        if (TintGridAxes)
        {
            int axisColumn = ColumnOf(0);
            int axisRow = RowOf(0);

            if (iFirst <= 0 && iLast >= 0 &&
                axisColumn >= raster.Left && axisColumn < raster.Right)
            {
                // The extra slot past the last column holds the tint color for the axis stretch.
                // GridRaster must allocate that one more entry.
                raster.Columns[widthPx] = GridAxisBase(axis, 1);
                // The tinted stretch runs from the top of the visible grid down to the origin row,
                // so only the positive Y half is tinted.
                raster.TintedColumn = (axisColumn, raster.Top, Math.Clamp(axisRow, raster.Top, raster.Bottom));
            }

            if (jFirst <= 0 && jLast >= 0 &&
                axisRow >= raster.Top && axisRow < raster.Bottom)
            {
                raster.Rows[heightPx] = GridAxisBase(axis, 0);
                // The X stretch starts one column right of the axis column, so it does not
                // overdraw the axis.
                raster.TintedRow = (axisRow, Math.Clamp(axisColumn + 1, raster.Left, raster.Right), raster.Right);
            }
        }

        return true;

        int ColumnOf(double u) =>
            (int)Math.Floor(viewport.WorldToScreen(grid.BaseX + u, viewport.CenterY).Item1 * xScale);

        int RowOf(double v) =>
            (int)Math.Floor(viewport.WorldToScreen(viewport.CenterX, grid.BaseY + v).Item2 * yScale);
    }

    /// <summary>
    /// Adds one rotated family of grid lines to <paramref name="raster"/> as screen lines; a
    /// <paramref name="constantSlope"/> family adds only its constant-U lines. Returns
    /// <see langword="false"/> when it is too dense to draw.
    /// </summary>
    private bool RasterizeGridFamily(GridRaster raster, Viewport viewport, GridSpec grid, bool constantSlope)
    {
        double cos = Math.Cos(grid.Angle);
        double sin = Math.Sin(grid.Angle);

        double minU = double.MaxValue, minV = double.MaxValue;
        double maxU = double.MinValue, maxV = double.MinValue;

        foreach ((double x, double y) in new[]
        {
            (0.0, 0.0), (viewport.Width, 0.0), (0.0, viewport.Height),
            (viewport.Width, viewport.Height)
        })
        {
            (double wx, double wy) = viewport.ScreenToWorld(x, y);
            (double u, double v) = ToGrid(wx, wy);

            minU = Math.Min(minU, u);
            maxU = Math.Max(maxU, u);
            minV = Math.Min(minV, v);
            maxV = Math.Max(maxV, v);
        }

        if (grid.Limits is { } limits)
        {
            (double U, double V)[] corners = new[]
            {
                (limits.MinX, limits.MinY), (limits.MaxX, limits.MinY),
                (limits.MaxX, limits.MaxY), (limits.MinX, limits.MaxY)
            }.Select(corner => ToGrid(corner.Item1, corner.Item2)).ToArray();

            minU = Math.Max(minU, corners.Min(corner => corner.U));
            maxU = Math.Min(maxU, corners.Max(corner => corner.U));
            minV = Math.Max(minV, corners.Min(corner => corner.V));
            maxV = Math.Min(maxV, corners.Max(corner => corner.V));

            if (minU > maxU || minV > maxV)
            {
                return true;
            }
        }

        if (!AdaptGridSpacing(grid, viewport.Scale, raster.Width / viewport.Width,
                out double stepU, out double stepV))
        {
            return false;
        }

        long iFirst = (long)Math.Ceiling(minU / stepU);
        long iLast = (long)Math.Floor(maxU / stepU);
        long jFirst = (long)Math.Ceiling(minV / stepV);
        long jLast = (long)Math.Floor(maxV / stepV);

        if (iLast - iFirst > 4000 || jLast - jFirst > 4000)
        {
            return false;
        }

        float xScale = (float)(raster.Width / viewport.Width);
        float yScale = (float)(raster.Height / viewport.Height);
        int major = Math.Max(1, grid.Major);

        (SKColor minor, SKColor majorColor, SKColor axis) = GridColors();
        bool tint = TintGridAxes;

        for (long i = iFirst; i <= iLast; i++)
        {
            // The axis line is split at v = 0, the part below the origin in the axis color and
            // above it tinted. This matches the unrotated raster.
            if (i == 0 && tint && maxV > 0)
            {
                AddLine(0, minV, 0, Math.Max(minV, 0), axis);
                AddLine(0, Math.Max(minV, 0), 0, maxV, GridAxisBase(axis, 1));
            }
            else
            {
                AddLine(i * stepU, minV, i * stepU, maxV, LineColor(i));
            }
        }

        for (long j = jFirst; j <= jLast && !constantSlope; j++)
        {
            if (j == 0 && tint && maxU > 0)
            {
                AddLine(minU, 0, Math.Max(minU, 0), 0, axis);
                AddLine(Math.Max(minU, 0), 0, maxU, 0, GridAxisBase(axis, 0));
            }
            else
            {
                AddLine(minU, j * stepV, maxU, j * stepV, LineColor(j));
            }
        }

        return true;

        (double U, double V) ToGrid(double x, double y)
        {
            double dx = x - grid.BaseX;
            double dy = y - grid.BaseY;
            return (dx * cos + dy * sin, -dx * sin + dy * cos);
        }

        void AddLine(double u0, double v0, double u1, double v1, SKColor color)
        {
            (double x0, double y0) = viewport.WorldToScreen(grid.BaseX + u0 * cos - v0 * sin, grid.BaseY + u0 * sin + v0 * cos);
            (double x1, double y1) = viewport.WorldToScreen(grid.BaseX + u1 * cos - v1 * sin, grid.BaseY + u1 * sin + v1 * cos);

            raster.Lines.Add(((float)x0 * xScale, (float)y0 * yScale, (float)x1 * xScale, (float)y1 * yScale, color));
        }

        SKColor LineColor(long index)
        {
            if (index == 0)
            {
                return axis;
            }

            return index % major != 0 ? minor : majorColor;
        }
    }

    /// <summary>
    /// Paints a rasterized grid in device pixels: its screen lines when it has any, otherwise its
    /// column and row colors and the tinted axis stretches.
    /// </summary>
    private void Blit(SKCanvas canvas, GridRaster raster, float offsetX, float offsetY)
    {
        canvas.Save();
        canvas.ResetMatrix();

        float ox = MathF.Round(offsetX);
        float oy = MathF.Round(offsetY);

        foreach ((float x1, float y1, float x2, float y2, SKColor color) in raster.Lines)
        {
            _gridLine.Color = color;
            canvas.DrawLine(ox + x1, oy + y1, ox + x2, oy + y2, _gridLine);
        }

        // A raster of lines has no column or row colors to fill, so it returns here, after its
        // lines are drawn.
        if (raster.Lines.Count > 0)
        {
            canvas.Restore();
            return;
        }

        int rows = raster.Bottom - raster.Top;

        for (int x = raster.Left; x < raster.Right; x++)
        {
            if (raster.Columns[x].Alpha != 0)
            {
                _gridBit.Color = raster.Columns[x];
                // Each line is a 1-pixel filled rectangle, not a stroke, so it covers exactly one
                // device column.
                canvas.DrawRect(ox + x, oy + raster.Top, 1, rows, _gridBit);
            }
        }

        if (raster.TintedColumn is { } column && column.Item3 > column.Item2)
        {
            _gridBit.Color = raster.Columns[raster.Width];
            canvas.DrawRect(ox + column.Item1, oy + column.Item2, 1, column.Item3 - column.Item2, _gridBit);
        }

        int columns = raster.Right - raster.Left;

        for (int y = raster.Top; y < raster.Bottom; y++)
        {
            if (raster.Rows[y].Alpha != 0)
            {
                _gridBit.Color = raster.Rows[y];
                canvas.DrawRect(ox + raster.Left, oy + y, columns, 1, _gridBit);
            }
        }

        if (raster.TintedRow is { } row && row.Item3 > row.Item2)
        {
            _gridBit.Color = raster.Rows[raster.Height];
            canvas.DrawRect(ox + row.Item2, oy + row.Item1, row.Item3 - row.Item2, 1, _gridBit);
        }

        canvas.Restore();
    }

    /// <summary>
    /// Strokes one grid family through the canvas, rotated by the view's twist and the grid angle
    /// and clipped to the limits; a <paramref name="constantSlope"/> family strokes only its
    /// constant-U lines. Returns <see langword="false"/> when it is too dense to draw.
    /// </summary>
    private bool DrawGridFamily(SKCanvas canvas, Viewport viewport, GridSpec grid, bool constantSlope)
    {
        if (grid.SpacingX <= 0 || grid.SpacingY <= 0 || viewport.Scale <= 0)
        {
            return true;
        }

        double cos = Math.Cos(grid.Angle);
        double sin = Math.Sin(grid.Angle);

        double minU = double.MaxValue, minV = double.MaxValue;
        double maxU = double.MinValue, maxV = double.MinValue;

        foreach ((double x, double y) in new[]
        {
            (0.0, 0.0), (viewport.Width, 0.0), (0.0, viewport.Height),
            (viewport.Width, viewport.Height)
        })
        {
            (double wx, double wy) = viewport.ScreenToWorld(x, y);
            (double u, double v) = ToGrid(wx, wy);

            minU = Math.Min(minU, u);
            maxU = Math.Max(maxU, u);
            minV = Math.Min(minV, v);
            maxV = Math.Max(maxV, v);
        }

        if (grid.Limits is { } limits)
        {
            (double U, double V)[] corners = new[]
            {
                (limits.MinX, limits.MinY), (limits.MaxX, limits.MinY),
                (limits.MaxX, limits.MaxY), (limits.MinX, limits.MaxY)
            }.Select(corner => ToGrid(corner.Item1, corner.Item2)).ToArray();

            minU = Math.Max(minU, corners.Min(corner => corner.U));
            maxU = Math.Min(maxU, corners.Max(corner => corner.U));
            minV = Math.Max(minV, corners.Min(corner => corner.V));
            maxV = Math.Min(maxV, corners.Max(corner => corner.V));

            if (minU > maxU || minV > maxV)
            {
                return true;
            }
        }

        int major = Math.Max(1, grid.Major);
        SKMatrix matrix = canvas.TotalMatrix;

        // The scale taken is the length of the canvas's first column, so it stays right under
        // rotation, where ScaleX alone shrinks.
        if (!AdaptGridSpacing(grid, viewport.Scale,
                Math.Sqrt(matrix.ScaleX * matrix.ScaleX + matrix.SkewY * matrix.SkewY),
                out double stepU, out double stepV))
        {
            return false;
        }

        long iFirst = (long)Math.Ceiling(minU / stepU);
        long iLast = (long)Math.Floor(maxU / stepU);
        long jFirst = (long)Math.Ceiling(minV / stepV);
        long jLast = (long)Math.Floor(maxV / stepV);

        if (iLast - iFirst > 4000 || jLast - jFirst > 4000)
        {
            return false;
        }

        // An untwisted view of the grid's own frame; the canvas rotation puts it back in place.
        Viewport frame = viewport.Clone();
        // The frame is centered in grid coordinates with no twist, so lines of constant u and v
        // come out axis-aligned. The canvas rotation below then puts them back at the right angle.
        frame.Twist = 0;

        (double centerU, double centerV) = ToGrid(viewport.CenterX, viewport.CenterY);
        frame.CenterX = centerU;
        frame.CenterY = centerV;

        canvas.Save();
        // The rotation is about the viewport center, which matches the frame centered there.
        canvas.RotateDegrees((float)(-(viewport.Twist + grid.Angle) * 180 / Math.PI),
            (float)(viewport.Width / 2), (float)(viewport.Height / 2));

        SKPoint topLeft = ToScreen(minU, maxV);
        SKPoint bottomRight = ToScreen(maxU, minV);
        SKRect clip = canvas.LocalClipBounds;
        SKRect area = grid.Limits is null
            ? clip
            : new SKRect(Math.Max(clip.Left, topLeft.X), Math.Max(clip.Top, topLeft.Y),
                Math.Min(clip.Right, bottomRight.X), Math.Min(clip.Bottom, bottomRight.Y));

        (SKColor minor, SKColor majorColor, SKColor axis) = GridColors();

        _gridMinor.Color = minor;
        _gridMajor.Color = majorColor;
        _gridAxis.Color = axis;

        bool tint = TintGridAxes;
        SKPoint origin = ToScreen(0, 0);

        for (long i = iFirst; i <= iLast; i++)
        {
            // Snapped to pixel centers in the rotated space, so that an unrotated grid stays one
            // crisp pixel wide.
            float x = MathF.Floor(ToScreen(i * stepU, 0).X) + 0.5f;

            canvas.DrawLine(x, area.Top, x, area.Bottom, GridPaint(i));

            // The tinted Y stretch runs from the top down to the origin, drawn over the plain axis
            // line.
            if (i == 0 && tint && origin.Y > area.Top)
            {
                _gridAxis.Color = GridAxisBase(axis, 1);
                canvas.DrawLine(x, area.Top, x, Math.Min(origin.Y, area.Bottom), _gridAxis);
                _gridAxis.Color = axis;
            }
        }

        for (long j = jFirst; j <= jLast && !constantSlope; j++)
        {
            float y = MathF.Floor(ToScreen(0, j * stepV).Y) + 0.5f;

            canvas.DrawLine(area.Left, y, area.Right, y, GridPaint(j));

            if (j == 0 && tint && origin.X < area.Right)
            {
                _gridAxis.Color = GridAxisBase(axis, 0);
                canvas.DrawLine(Math.Max(origin.X, area.Left), y, area.Right, y, _gridAxis);
                _gridAxis.Color = axis;
            }
        }

        canvas.Restore();
        return true;

        (double U, double V) ToGrid(double x, double y)
        {
            double dx = x - grid.BaseX;
            double dy = y - grid.BaseY;
            return (dx * cos + dy * sin, -dx * sin + dy * cos);
        }

        SKPoint ToScreen(double u, double v)
        {
            (double x, double y) = frame.WorldToScreen(u, v);
            return new SKPoint((float)x, (float)y);
        }

        SKPaint GridPaint(long index)
        {
            if (index == 0)
            {
                return _gridAxis;
            }

            return index % major != 0 ? _gridMinor : _gridMajor;
        }
    }

    /// <summary>Tints <paramref name="color"/> toward axis <paramref name="axis"/> (0 for X, 1 for Y), keeping its alpha.</summary>
    public static SKColor TintAxis(SKColor color, int axis)
    {
        // Tinting goes through the color scheme's own RGB type, and the original alpha is put back
        // afterward.
        RgbColor tinted = WindowColorScheme.Tint(new RgbColor(color.Red, color.Green, color.Blue), axis);

        return new SKColor(tinted.R, tinted.G, tinted.B, color.Alpha);
    }
}
