/*
 * Groups a text measurer, style and layer; the scale defaults to 1 and the colour may stay null.
 */
using JalteTia.Core.Colors;
using JalteTia.Core.Model;
using JalteTia.Core.Text;

namespace AreaTracing
{
    internal sealed record TextAnnotation(ITextMeasurer Measurer, TextStyle Style, Layer Layer)
    {
        public double TextScale { get; init; } = 1d;

        public CadColor? TextColor { get; init; }
    }
}
