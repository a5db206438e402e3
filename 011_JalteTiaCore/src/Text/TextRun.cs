using JalteTia.Core.Colors;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;

namespace JalteTia.Core.Text;

// A unidade de texto renderizado: texto, transformação local→mundo, altura, fator de largura,
// ângulo oblíquo, estilo e `Color` como override opcional por run.
public sealed record TextRun(
    string Text,
    Matrix3d LocalToWorld,
    double Height,
    double WidthFactor,
    double ObliqueAngle,
    TextStyle Style,
    CadColor? Color = null);
