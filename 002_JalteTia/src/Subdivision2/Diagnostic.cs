/*
 * Records one reported problem: type, related entities, message, hint and optional point.
 */
using System.Collections.Generic;
using JalteTia.Core.Entities;

namespace Subdivision2;

internal sealed record Diagnostic(string Type, IReadOnlyList<Entity> Handles, string Message, string Hint, JalteTia.Core.Geometry.Vector3d? Point = null);
