namespace JalteTia.IO;

/// <summary>What <see cref="DxfRepair.TryRepair"/> changed while copying a damaged DXF.</summary>
public sealed class DxfRepairReport
{
    /// <summary>Group-code/value line pairs that could not be read and were skipped.</summary>
    public int DamagedLines { get; set; }

    /// <summary>Dropped entities and objects by their type name.</summary>
    public System.Collections.Generic.Dictionary<string, int> Dropped { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Total of <see cref="Dropped"/>.</summary>
    public int DroppedTotal => Dropped.Values.Sum();

    /// <summary>The file ended before its end-of-file marker; the missing ends were added.</summary>
    public bool Truncated { get; set; }

    /// <summary>The file had entities but no TABLES section.</summary>
    public bool MissingTables { get; set; }

    /// <summary>The repairs, one line each.</summary>
    public IEnumerable<string> Details =>
    [
        .. DamagedLines > 0 ? [$"{DamagedLines} damaged line(s) skipped"] : Array.Empty<string>(),
        .. Dropped.Select(d => $"{d.Value} {d.Key} dropped"),
        .. Truncated ? ["file ended early; the missing ends were added"] : Array.Empty<string>(),
        .. MissingTables ? ["no TABLES section"] : Array.Empty<string>(),
    ];
}
