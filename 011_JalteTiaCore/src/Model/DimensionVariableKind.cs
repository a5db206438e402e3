/*
 * Declares nine value kinds; Real is the zero default.
 */
using System.Numerics;

namespace JalteTia.Core.Model;

public enum DimensionVariableKind
{
    Real,
    Integer,
    OnOff,
    Color,
    Text,
    Block,
    LineType,
    Angle,
    Character
}
