/*
 * Immutable value-equal record bundling a decision, clockwise index, hint vector and three
 * strings.
 */
using JalteTia.Core.Geometry;

namespace JalteTia.Assistant.Engineering.Reurb;

public sealed record ReurbFrontClass(
    ReurbFrontDecision Decision,
    int ClockwiseIndex,
    Vector3d Hint,
    string Origin,
    string Via,
    string Message);
