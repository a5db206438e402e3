/*
 * Immutable record of a cursor's prompt, input fields, tracking text and guide geometry, with
 * scale, opacity and an emptiness check.
 */
using System;
using System.Collections.Generic;
using SkiaSharp;

namespace JalteTia.Rendering;

public sealed record CursorTips(string Prompt, IReadOnlyList<DynamicInputField> Fields, string Tracking)
{
    public bool PromptHasOptions { get; init; }
    public IReadOnlyList<SKPoint[]> Guides { get; init; } = Array.Empty<SKPoint[]>();
    public IReadOnlyList<SKPoint> GuideMarks { get; init; } = Array.Empty<SKPoint>();
    public float SizeFactor { get; init; } = 1f;
    public float Opacity { get; init; } = 1f;

    /// <summary>
    /// Guide marks, scale and opacity are ignored, so a value holding only marks still counts as
    /// empty; a null Fields or Guides throws here.
    /// </summary>
    public bool IsEmpty =>
        string.IsNullOrEmpty(Prompt)
        && Fields.Count == 0
        && string.IsNullOrEmpty(Tracking)
        && Guides.Count == 0;
}
