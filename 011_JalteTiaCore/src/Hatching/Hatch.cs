/*
 * Declares hatch style and pattern-type choices, defaulting to Normal and UserDefined.
 */
using System.Buffers.Binary;

namespace JalteTia.Core.Hatching;

public enum HatchStyle { Normal, Outer, Ignore }
public enum HatchPatternType { UserDefined, Predefined, Custom }
