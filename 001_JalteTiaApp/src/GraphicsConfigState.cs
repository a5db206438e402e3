using System.Collections.Generic;
using JalteTia.App.Controls.Scene;

namespace JalteTia.App;

/// <summary>
/// Read-only графическая конфигурация.
/// </summary>
public sealed record GraphicsConfigState(
    RendererPreference Renderer,
    bool LineSmoothing,
    bool SmoothWheel,
    int VtEnable,
    int VtDuration,
    string ActiveRenderer,
    string Device,
    string GpuUnavailableReason)
{
    /// <summary>Низкая задержка — по умолчанию true.</summary>
    public bool LowLatency { get; init; } = true;

    /// <summary>Имя GPU.</summary>
    public string Gpu { get; init; } = "—";

    /// <summary>Список GPU-адаптеров.</summary>
    public IReadOnlyList<string> Adapters { get; init; } = [];

    /// <summary>Выбранный адаптер.</summary>
    public string? ChosenAdapter { get; init; }
}
