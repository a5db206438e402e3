namespace JalteTia.Editor.Geometry;
using System.Collections.Generic;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;

/// <summary>
/// Boundary loops of a hatch and the entities they were taken from.
/// </summary>
/// <param name="Loops">Boundary loops</param>
/// <param name="Objects">Source entities</param>
public sealed record HatchBoundaryResult(List<CurvePath> Loops, List<Entity> Objects);
