using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using System;
using System.Collections.Generic;

using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Tasks;
using JalteTia.Assistant.Engineering.Areas;
using JalteTia.Geo.Areas;

namespace JalteTia.App.Dialogs;

/// <summary>Callbacks from the Areas panel back into the app shell.</summary>
public sealed class AreasWindowActions
{
    /// <summary>
    /// Null when the host offers no import; awaited so the panel can wait for the import to finish.
    /// </summary>
    public Func<AreaImportRequest, Task>? Import { get; init; }

    /// <summary>
    /// Null leaves the land-registry link without a handler.
    /// </summary>
    public Action<Uri>? OpenSigef { get; init; }

    public Action? PickPolygon { get; init; }
}

/// <summary>Initial data for the Areas window — current drawing, outline, extracted polygon.</summary>
public sealed record AreasWindowStart(
    GeoBox? Drawing,
    IReadOnlyList<IReadOnlyList<LonLat>> Outline,
    AreaDrawingPolygon? Polygon = null)
{
    /// <summary>
    /// Shared empty start: no drawing bounds, zero outline rings and no polygon, so the window
    /// opens with nothing preselected.
    /// </summary>
    public static AreasWindowStart None { get; } = new((GeoBox?)null, Array.Empty<IReadOnlyList<LonLat>>());
}
