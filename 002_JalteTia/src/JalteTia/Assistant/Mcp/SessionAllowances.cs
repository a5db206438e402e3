/*
 * Session permission flags that can be combined.
 */
using System;

namespace JalteTia.Assistant.Mcp;

[Flags]
public enum SessionAllowances
{
    None = 0,

    ExportFiles = 1,

    ErasePreexisting = 2,
    /// <summary>
    /// ExportFiles | Save combines to 5.
    /// </summary>
    Save = 4,
}
