/*
 * Value record that groups four SkiaSharp colours with a dark flag to form one preview palette.
 */
using SkiaSharp;
using JalteTia.Core;
using JalteTia.Core.Entities;
using JalteTia.Core.Model;
using JalteTia.Core.Text;
using JalteTia.Geo;

namespace JalteTia.Assistant.Engineering.Reurb;

public readonly record struct ReurbPreviewTheme(SKColor Paper, SKColor Ink, SKColor Dim, SKColor Warn, bool Dark);
