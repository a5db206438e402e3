using Avalonia.Controls.Primitives;
using System.Collections.Generic;

namespace JalteTia.App.Controls;

public sealed partial class PictogramChoice
{
    /// <summary>The row's buttons by key; a repeated key keeps the last button.</summary>
    private readonly Dictionary<string, ToggleButton> Dict;
}
