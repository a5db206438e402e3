using System.Diagnostics;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using JalteTia.App.Controls;
using JalteTia.App.Controls.Terrain3D;
using JalteTia.Assistant.Engineering.Terrain;
using JalteTia.Core.Terrain;
using JalteTia.Editor;

namespace JalteTia.App.Dialogs;

#region 흐름을 잠가 지어낸 것을 만든다

/// <summary>지형 화면이 물길을 다시 짤 때 도면에서 읽는 값.</summary>
/// <param name="Settings">배수 설정.</param>
/// <param name="Hydrography">좌표의 수계 값을 돌려준다.</param>
/// <param name="Blocked">좌표가 막힌 곳인지 알려 준다.</param>
/// <param name="Routes">도면에 있는 물길.</param>
public sealed record DrainageContext(
    TerrainDrainageSettings Settings,
    Func<double, double, string> Hydrography,
    Func<double, double, bool> Blocked,
    IReadOnlyList<DrainageRouteEntity> Routes);

/// <summary>지형 화면과 도면 편집기를 잇는 통로.</summary>
public sealed class DrainageLink
{
    /// <summary>대상 지형 면.</summary>
    public required string Surface { get; init; }

    /// <summary>지금 도면의 배수 값을 읽는다.</summary>
    public required Func<DrainageContext> Read { get; init; }

    /// <summary>물길을 붙이거나 고치는 한 번의 바꿈.</summary>
    public required Func<string, Action<EditorSession, Core.Model.Editing.Transaction>, Task> Edit { get; init; }

    /// <summary>물길 편집을 되돌린다. 없으면 되돌리기를 쓰지 않는다.</summary>
    public Func<bool, Task>? Undo { get; init; }
}
#endregion
