namespace JalteTia.Editor.Input
{
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;

/// <summary>
/// One field in a dialog form.
/// </summary>
public sealed record FormField
{
    public required string Key { get; init; }

    public required string Label { get; init; }

    public FormFieldKind Kind { get; init; }

    public string Value { get; init; } = string.Empty;

    public IReadOnlyList<FormOption> Options { get; init; } = Array.Empty<FormOption>();

    public string Unit { get; init; } = string.Empty;

    public double Minimum { get; init; }

    /// <summary>
    /// The default upper limit is 1e9, so a number field with no explicit range is still capped.
    /// </summary>
    public double Maximum { get; init; } = 1e9;

    public double Step { get; init; } = 1d;

    /// <summary>
    /// Two decimal places unless set otherwise.
    /// </summary>
    public int Decimals { get; init; } = 2;

    public string? Tip { get; init; }

    public string Tab { get; init; } = string.Empty;

    public string Section { get; init; } = string.Empty;

    public string? EnabledBy { get; init; }

    public bool Secret { get; init; }

    public int Rows { get; init; }

    public double Width { get; init; }

    public string Note { get; init; } = string.Empty;

    public bool NoteWarning { get; init; }

    public string Watermark { get; init; } = string.Empty;

    public string? Action { get; init; }

    public bool Inline { get; init; }

    public FormNewOption NewOption { get; init; }

    public bool SameRow { get; init; }

    public bool Indent { get; init; }

    public bool EnterNext { get; init; }

    /// <summary>
    /// Writes a flag as the text a field's <see cref="FormField.Value"/> holds.
    /// </summary>
    public static string Bool(bool value) =>
        value ? "1" : "0";

    /// <summary>
    /// Writes a number the way <see cref="FormField.Value"/> holds one: invariant culture, so the same spec means
    /// the same text whatever decimal point the user's is.
    /// </summary>
    public static string Num(double value) =>
        value.ToString("0." + new string('#', 15), CultureInfo.InvariantCulture);
}

/// <summary>
/// Widths for a form tile's text, shared so fields that read the same size line up side by side:
/// <see cref="FormWidths.ForOptions"/> picks one from the longest option's <see cref="FormOption.Label"/>.
/// </summary>
public static class FormWidths
{
    /// <summary>64 DIP.</summary>
    public const double Tiny = 64d;

    /// <summary>110 DIP; the narrowest width <see cref="FormWidths.ForOptions"/> picks.</summary>
    public const double Short = 110d;

    /// <summary>150 DIP.</summary>
    public const double Medium = 150d;

    /// <summary>220 DIP.</summary>
    public const double Long = 220d;

    /// <summary>
    /// 300 DIP ceiling that <see cref="FormWidths.ForOptions"/> never exceeds.
    /// </summary>
    public const double Choice = 300d;

    /// <summary>4 DIP.</summary>
    public const double RowGap = 4d;

    /// <summary>
    /// Picks the smallest of the standard widths that fits the longest option label; returns 0 when
    /// even Choice is too narrow.
    /// </summary>
    public static double ForOptions(IEnumerable<FormOption> options)
    {
        // With no options the longest length counts as 0, so an empty list gets Short instead of
        // Max throwing.
        var longest = options.Select(option => option.Label.Length).DefaultIfEmpty(0).Max();
        // About 6.4 DIP per character plus 44 DIP for padding and the drop arrow; a 10-character
        // label estimates 108 and gets Short, 20 characters estimate 172 and get Long.
        var estimated = longest * 6.4 + 44d;

        // Each bound is inclusive, so an estimate equal to a width still takes that width.
        if (estimated <= FormWidths.Short)
            return FormWidths.Short;

        if (estimated <= FormWidths.Medium)
            return FormWidths.Medium;

        if (estimated <= FormWidths.Long)
            return FormWidths.Long;

        if (estimated <= FormWidths.Choice)
            return FormWidths.Choice;

        // Labels longer than about 40 characters land here.
        return 0;
    }
}
}
