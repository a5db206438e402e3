/*
 * Holds a categorized name-value entry with an optional string callback and option list.
 */
using System;
using System.Collections.Generic;

namespace JalteTia.Editor;
public sealed record PaletteField(string Category, string Name, string Value, Func<string, string>? Apply = null, IReadOnlyList<string>? Options = null)
{
    /// <summary>
    /// No Apply callback means read-only.
    /// </summary>
    public bool IsReadOnly => Apply is null;
}
