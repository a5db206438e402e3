using System.Collections.Immutable;

using ACadSharp;

using ACadSharp.Objects;
using ACadSharp.Tables;

namespace JalteTia.IO;

/// <summary>One loss category: what kind, how many, and whether every format loses it.</summary>
public sealed record NotPreservedItem(string Type, int Count, LossScope Scope)
{
    public string Category => NotPreservedObjects.CategoryOf(Type);

    /// <summary>
    /// True when a save to <paramref name="format"/> loses this.
    /// </summary>
    public bool IsLostIn(CadSaveFormat format) =>
        Scope == default || format.Kind == CadFileKind.Dxf;
}
