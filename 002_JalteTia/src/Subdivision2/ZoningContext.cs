/*
 * Groups the document, text measurer, options and the planning geometry into a single record, so
 * that these inputs are passed as one value.
 */
using System.Collections.Generic;
using NetTopologySuite.Geometries;
using JalteTia.Core.Entities;

namespace Subdivision2;

/// <summary>
/// Each lot keeps its source polyline, its vertex list and its NetTopologySuite polygon; Streets
/// maps each entity to its geometry.
/// </summary>
internal sealed record ZoningContext(
    JalteTia.Core.Model.Document Document,
    JalteTia.Core.Text.ITextMeasurer Measurer,
    PlanningParameters Options,
    Polygon Gleba,
    List<(Polyline Poly, List<JalteTia.Core.Geometry.Vector3d> Verts, Polygon Poly2)> Lots,
    List<(Polyline Poly, Polygon Poly2)> Quadras,
    List<(string Label, Entity E, Geometry Geo)> Zones,
    Dictionary<Entity, Geometry> Streets);
