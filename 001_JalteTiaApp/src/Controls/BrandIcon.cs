/*
 * Draws a vector glyph, chosen by Kind, scaled to fit and centered in the control's bounds. Render
 * asks BrandIcons for a drawing, using the small variant when the shorter side is 24 or less. It
 * then paints each shape with its own clip, transform, fill and stroke. Parsed path geometries go
 * into a static cache that all instances share. The static WindowIcon property loads the "app"
 * image once and keeps it for later calls.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using JalteTia.App.Services;

namespace JalteTia.App.Controls
{
    public sealed class BrandIcon : Control
    {
        public static readonly StyledProperty<string> KindProperty =
            AvaloniaProperty.Register<BrandIcon, string>(nameof(Kind), "app");

        /// <summary>
        /// Shared across all instances and threads, keyed by the raw path string; entries are never
        /// removed, so it grows with each distinct path.
        /// </summary>
        private static readonly ConcurrentDictionary<string, Geometry> Geometries = new();
        /// <summary>
        /// Set only after a successful load; a failed load returns null and is tried again on the
        /// next access.
        /// </summary>
        private static WindowIcon? windowIcon;

        static BrandIcon()
        {
            AffectsRender<BrandIcon>(KindProperty);
        }

        public string Kind
        {
            get => GetValue(KindProperty);
            set => SetValue(KindProperty, value);
        }

        /// <summary>
        /// A 24x40 control counts as small, while a 25x25 one does not.
        /// </summary>
        public bool IsSmall =>
            Math.Min(Bounds.Width, Bounds.Height) <= 24;

        public static WindowIcon? WindowIcon
        {
            get
            {
                if (windowIcon is not null)
                    return windowIcon;

                try
                {
                    using var stream = BrandIcons.Open("app");
                    // The source stream is disposed when the block ends, so its bytes go into a
                    // separate stream that stays open for the icon.
                    var copy = new MemoryStream();
                    stream.CopyTo(copy);
                    // Rewind after copying, or the icon would read from the end and see no data.
                    copy.Position = 0;
                    windowIcon = new WindowIcon(copy);
                    return windowIcon;
                }
                catch (Exception ex) when (ex is InvalidOperationException or
                                                NotSupportedException or
                                                IOException or
                                                ArgumentException)
                {
                    return null;
                }
            }
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            // Takes all the space offered; an unbounded axis falls back to 16.
            return new Size(
                double.IsFinite(availableSize.Width) ? availableSize.Width : 16,
                double.IsFinite(availableSize.Height) ? availableSize.Height : 16);
        }

        public override void Render(DrawingContext context)
        {
            if (Bounds.Width <= 0 || Bounds.Height <= 0)
                return;

            BrandDrawing drawing = BrandIcons.Drawing(Kind, IsSmall);
            // Uniform fit: 48x32 bounds with a 24x24 drawing give scale min(2, 1.333) = 1.333, a
            // 32x32 result, offsetX (48-32)/2 = 8 and offsetY 0.
            double scale = Math.Min(
                Bounds.Width / drawing.Width,
                Bounds.Height / drawing.Height);
            double offsetX = (Bounds.Width - drawing.Width * scale) / 2;
            double offsetY = (Bounds.Height - drawing.Height * scale) / 2;

            using var viewport = context.PushTransform(
                Matrix.CreateScale(scale, scale) *
                Matrix.CreateTranslation(offsetX, offsetY));

            foreach (BrandShape shape in drawing.Shapes)
            {
                // With no clip, the default value makes the using statement a no-op.
                using var clip = shape.Clip is null
                    ? default
                    : context.PushGeometryClip(GeometryFor(shape.Clip));
                // The six values map to M11, M12, M21, M22, M31, M32 in drawing units, because the
                // viewport transform is already pushed.
                double[] m = shape.Matrix;
                using var transform = context.PushTransform(
                    new Matrix(m[0], m[1], m[2], m[3], m[4], m[5]));
                IBrush? brush = shape.Fill is null
                    ? null
                    : new ImmutableSolidColorBrush(Color.Parse(shape.Fill));
                IPen? pen = shape.Stroke is null
                    ? null
                    : new ImmutablePen(new ImmutableSolidColorBrush(Color.Parse(shape.Stroke)), shape.StrokeWidth);

                context.DrawGeometry(brush, pen, GeometryFor(shape.Data));
            }
        }

        private static Geometry GeometryFor(string data)
        {
            // The path data must begin with the fill-rule digit that follows the prepended F.
            return Geometries.GetOrAdd(data, value => StreamGeometry.Parse("F" + value));
        }
    }
}
