using System.Collections.Generic;
using System.Linq;
using JalteTia.Core.Geometry;

namespace JalteTia.Editor.Drafting;

/// <summary>
/// Catálogo dos modos de OSNAP, com rótulo, apelido curto e palavra-chave usada por
/// <c>OSNAP</c> / <c>OSMODE</c>.
/// </summary>
public static class OsnapCatalog
{
    /// <summary>
    /// This is the menu text for the settings dialog. It is not one of the modes, so Describe never
    /// uses it.
    /// </summary>
    public const string SettingsMenuText = "Configurações de ajuste de objetos...";

    /// <summary>Todos os modos na ordem canônica.</summary>
    public static IReadOnlyList<Entry> Modes => _all;

    /// <summary>Metadados de um modo isolado.</summary>
    public static Entry Of(OsnapModes mode) => _all.First(e => e.Mode == mode);

    /// <summary>Lista os apelidos dos modos de <paramref name="modes"/> em uma string curta.</summary>
    public static string Describe(OsnapModes modes)
    {
        // Filtering is by bit overlap, so this assumes each entry's Mode is a flag value. The
        // output is ordered by numeric Mode value rather than by catalog order. For example,
        // Center plus Endpoint lists Endpoint first only if Endpoint has the lower value.
        IReadOnlyList<string> list = _all
            .Where(e => (modes & e.Mode) != 0)
            .OrderBy(e => (int)e.Mode)
            .Select(e => e.ShortName)
            .ToList();
        // An empty set, zero or bits matching no entry give "none" rather than an empty string.
        // This way a menu or status bar label is never blank.
        return list.Count == 0 ? "none" : string.Join(", ", list);
    }

    /// <summary>
    /// Of returns the first entry whose Mode equals the argument exactly. A combined set or a mode
    /// missing from this list makes First throw InvalidOperationException. A duplicate Mode here
    /// would leave the later entry unreachable through Of.
    /// </summary>
    private static readonly IReadOnlyList<Entry> _all = new[]
    {
        new Entry(OsnapModes.Endpoint, "Endpoint", "Endpoint", "_END"),
        new Entry(OsnapModes.Midpoint, "Midpoint / Midpoint", "Mid", "_MID"),
        new Entry(OsnapModes.Center, "Center", "Center", "_CEN"),
        new Entry(OsnapModes.GeometricCenter, "Geometric Center", "Geometric Center", "_GCEN"),
        new Entry(OsnapModes.Node, "Node", "Node", "_NOD"),
        new Entry(OsnapModes.Quadrant, "Quadrant", "Quadrant", "_QUA"),
        new Entry(OsnapModes.Intersection, "Intersection", "Intersection", "_INT"),
        new Entry(OsnapModes.Extension, "Extension / Extensão", "Ext", "_EXT"),
        new Entry(OsnapModes.Insertion, "Insertion", "Insertion", "_INS"),
        new Entry(OsnapModes.Perpendicular, "Perpendicular", "Perpendicular", "_PER"),
        new Entry(OsnapModes.Tangent, "Tangent", "Tangent", "_TAN"),
        new Entry(OsnapModes.Nearest, "Nearest", "Nearest", "_NEA"),
        new Entry(OsnapModes.ApparentIntersection, "Apparent Intersection", "App", "_APP"),
        new Entry(OsnapModes.Parallel, "Parallel / Paralelo", "Parallel / Paralelo", "_PAR"),
    };

    /// <summary>Metadados de um modo de OSNAP.</summary>
    /// <param name="Mode">Modo a que a entrada se refere.</param>
    /// <param name="Label">Rótulo legível.</param>
    /// <param name="ShortName">Apelido usado no resumo de <see cref="Describe"/>.</param>
    /// <param name="Keyword">Palavra-chave aceita por <c>OSNAP</c>/<c>OSMODE</c>.</param>
    public sealed record Entry(OsnapModes Mode, string Label, string ShortName, string Keyword);
}

/// <summary>
/// Resultado de uma detecção de OSNAP: o ponto encaixado, o modo que o produziu e, quando
/// houver, um ponto-guia.
/// </summary>
/// <param name="Point">Ponto final do encaixe.</param>
/// <param name="Mode">Modo de OSNAP que produziu o encaixe.</param>
/// <param name="Guide">Ponto-guia do encaixe; <c>null</c> se não houver.</param>
public readonly record struct SnapResult(Vector3d Point, OsnapModes Mode, Vector3d? Guide = null);
