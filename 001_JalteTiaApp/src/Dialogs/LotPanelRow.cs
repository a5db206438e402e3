/*
 * Holds one lot polyline with its quadra, number, area, perimeter, neighbors, class, critical flag
 * and reasons as display text.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.VisualTree;
using JalteTia.Editor;
using JalteTia.Editor.Input;
using JalteTia.Rendering;
using JalteTia.Rendering.Gpu;

namespace JalteTia.App.Dialogs;

public sealed record LotPanelRow(JalteTia.Core.Entities.Polyline Lot, string Quadra, string Number,
    string Area, string Perimeter, string Neighbors, string Class, bool Critical, string Reasons);
