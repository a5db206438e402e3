/*
 * A record that carries three groups of point contours (Shops, Bad, Highlight) and one separate
 * Ghost contour, all for preview drawing. The constructor and Deconstruct cover only the three
 * groups, so Ghost is set only through an initializer or a with expression.
 */
using System;
using System.Collections.Generic;

namespace JalteTia.Assistant.Engineering.Loteamento;

/// <summary>
/// Contornos de pré-visualização entregues ao renderizador durante o loteamento.
/// </summary>
public sealed record LoteamentoPreviewMarks
{
    /// <summary>
    /// Stores the given lists as they are, with no copy and no null check.
    /// </summary>
    public LoteamentoPreviewMarks(
        IReadOnlyList<IReadOnlyList<JalteTia.Core.Geometry.Vector3d>> Shops,
        IReadOnlyList<IReadOnlyList<JalteTia.Core.Geometry.Vector3d>> Bad,
        IReadOnlyList<IReadOnlyList<JalteTia.Core.Geometry.Vector3d>> Highlight) {
        this.Shops     = Shops;
        this.Bad       = Bad;
        this.Highlight = Highlight;
    }

    /// <summary>Estado vazio, uma única instância compartilhada.</summary>
    public static LoteamentoPreviewMarks None { get; } = new(
        Array.Empty<IReadOnlyList<JalteTia.Core.Geometry.Vector3d>>(),
        Array.Empty<IReadOnlyList<JalteTia.Core.Geometry.Vector3d>>(),
        Array.Empty<IReadOnlyList<JalteTia.Core.Geometry.Vector3d>>());

    public IReadOnlyList<IReadOnlyList<JalteTia.Core.Geometry.Vector3d>> Shops     { get; init; }
    public IReadOnlyList<IReadOnlyList<JalteTia.Core.Geometry.Vector3d>> Bad       { get; init; }
    public IReadOnlyList<IReadOnlyList<JalteTia.Core.Geometry.Vector3d>> Highlight { get; init; }

    /// <summary>
    /// Holds a single contour rather than a list of contours, and stays null unless it is
    /// initialized.
    /// </summary>
    public IReadOnlyList<JalteTia.Core.Geometry.Vector3d> Ghost { get; init; }

    /// <summary>
    /// Yields only the three groups, so a positional pattern never exposes Ghost.
    /// </summary>
    public void Deconstruct(
        out IReadOnlyList<IReadOnlyList<JalteTia.Core.Geometry.Vector3d>> Shops,
        out IReadOnlyList<IReadOnlyList<JalteTia.Core.Geometry.Vector3d>> Bad,
        out IReadOnlyList<IReadOnlyList<JalteTia.Core.Geometry.Vector3d>> Highlight) {
        Shops     = this.Shops;
        Bad       = this.Bad;
        Highlight = this.Highlight;
    }
}
