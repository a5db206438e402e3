/*
 * Holds an empty partial section of the main window alongside a record for suggestion entries with
 * a label, input text, description, optional command and correction flag.
 */
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using SkiaSharp;
using JalteTia.App.Commands;
using JalteTia.App.Dialogs;
using JalteTia.Assistant;
using JalteTia.Core.Colors;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Services;
using JalteTia.Editor;
using JalteTia.Geo;
using JalteTia.Rendering;
using JalteTia.Rendering.Gpu;
using System.Text.Json.Nodes;
using JalteTia.Fonts;
using System.Text.Encodings.Web;

namespace JalteTia.App;

public partial class MainWindow : Window, ICadHost
{
}

public sealed record CommandSuggestion(string Label, string Input, string Description)
{
    public string? Command { get; init; }
    /// <summary>
    /// True whenever Command is left unset, so any suggestion built without it counts as a
    /// variable.
    /// </summary>
    public bool IsVariable => Command is null;
    /// <summary>
    /// Stays false unless set in an initializer.
    /// </summary>
    public bool IsCorrection { get; init; }
}
