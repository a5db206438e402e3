using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Editor.Input;

namespace JalteTia.Editor.Commands;

/// <summary>
/// Dimension style helpers: value formatting, listings, style comparison and the undoable change
/// of the current style and its overrides.
/// </summary>
internal static class DimStyleHelpers
{
    /// <summary>Formats a dimension variable value for display.</summary>
    internal static string FormatCurrent(EditorSession session, DimensionVariable v, object? value) => v.Kind switch
    {
        DimensionVariableKind.Real => session.FormatLinear(Convert.ToDouble(value, CultureInfo.InvariantCulture)),
        DimensionVariableKind.OnOff => Convert.ToInt32(value, CultureInfo.InvariantCulture) != 0 ? Strings.DimOn : Strings.DimOff,
        DimensionVariableKind.Color => Convert.ToInt32(value, CultureInfo.InvariantCulture) switch
        {
            0 => Strings.ColorByBlock,
            256 => Strings.ColorByLayer,
            >= 1 and <= 7 and var index => $"{index} ({AcadColorNames[index - 1]})",
            var code => code.ToString(CultureInfo.InvariantCulture),
        },
        DimensionVariableKind.Text => string.IsNullOrEmpty((string?)value) ? Strings.DefaultValue : (string)value!,
        DimensionVariableKind.Character => ((char)Convert.ToInt32(value, CultureInfo.InvariantCulture)).ToString(),
        DimensionVariableKind.Angle => session.FormatDegrees(DegreesFor(session, Convert.ToDouble(value, CultureInfo.InvariantCulture))),
        DimensionVariableKind.Integer => Convert.ToInt32(value, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture),
        _ => (string)value!,
    };

    /// <summary>Radians to display degrees in the drawing's angle direction, normalized to [0, 360).</summary>
    private static double DegreesFor(EditorSession session, double radians)
    {
        var angle = radians * 180 / System.Math.PI;
        if (session.Document.Settings.AngleClockwise)
        {
            angle = -angle;
        }

        // The remainder keeps the sign of the angle, so a negative result is shifted up, for
        // example -90 becomes 270.
        angle %= 360;
        return angle < 0 ? angle + 360 : angle;
    }

    /// <summary>Names of the standard colors 1 to 7.</summary>
    private static readonly string[] AcadColorNames = [
        Strings.ColorRed, Strings.ColorYellow, Strings.ColorGreen, Strings.ColorCyan, Strings.ColorBlue,
        Strings.ColorMagenta, Strings.ColorWhite];

    /// <summary>Pads a listing column to the given width.</summary>
    internal static string Row(string name, int width) => name.PadRight(width);

    /// <summary>One per-variable listing line: name column, formatted value, description.</summary>
    internal static string Row(EditorSession session, DimensionVariable v, object? value, string? description = null)
        => description == null
            ? Row(v.ListName, 12) + FormatCurrent(session, v, value)
            : Row(v.ListName, 12) + Row(FormatCurrent(session, v, value), 21) + description;

    /// <summary>Dimension variables overridden in the document with a value other than the current style's.</summary>
    internal static IEnumerable<DimensionVariable> NonDefaultVariables(Document document)
    {
        // A variable counts only when an override exists and its value differs from the style's
        // own value, so stale overrides equal to the style are not listed.
        return DimensionVariables.All.Where(v => document.Settings.DimensionOverrides.TryGetValue(v.Name, out object? value)
            && !DimensionVariables.SameValueExact(v, value, document.CurrentDimensionStyle[v.Name]));
    }

    /// <summary>Writes the name of the current dimension style.</summary>
    internal static void List(EditorSession session)
    {
        Document document = session.Document;
        session.WriteLine(Strings.MsgDimCurrentStyle + document.CurrentDimensionStyle.Name + Strings.MsgDimVarGroup);
    }

    /// <summary>
    /// Makes the named style current with the given overrides as one undoable operation; undo
    /// restores the previous style name and overrides.
    /// </summary>
    internal static void Record(Transaction tx, Document document, string styleName, IReadOnlyDictionary<string, object?> overrides)
    {
        string previousStyleName = document.Settings.CurrentDimensionStyleName;
        // Both snapshots are copied before the change so later edits to the live dictionary or the
        // caller's map cannot alter what undo and redo restore.
        var overridesSnapshot = document.Settings.DimensionOverrides.ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
        var newSnapshot = overrides.ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
        // The change is applied first and then recorded, so the redo action repeats a state
        // already in place.
        ApplyStyleSnapshot(document.Settings, styleName, newSnapshot);
        tx.Record(
            () => ApplyStyleSnapshot(document.Settings, previousStyleName, overridesSnapshot),
            () => ApplyStyleSnapshot(document.Settings, styleName, newSnapshot),
            false);
    }

    private static void ApplyStyleSnapshot(DrawingSettings settings, string styleName, Dictionary<string, object?> overrides)
    {
        settings.CurrentDimensionStyleName = styleName;
        // Clearing before copying makes the snapshot the complete override set; entries absent
        // from it do not survive.
        settings.DimensionOverrides.Clear();
        foreach ((string name, object? value) in overrides)
        {
            settings.DimensionOverrides[name] = value;
        }
    }

    /// <summary>Lists the dimension variables whose values differ between a style and the current values.</summary>
    internal static void Compare(EditorSession session, DimensionStyle other)
    {
        Document document = session.Document;
        DimensionStyle current = document.CurrentDimensionValues();
        var shown = DimensionVariables.All
            .Where(v => !DimensionVariables.SameValueExact(v, other[v.Name], current[v.Name]))
            .OrderBy(v => v.Code >= 0 ? v.Code : int.MaxValue)
            .ToList();
        if (shown.Count == 0)
        {
            session.WriteLine(Strings.MsgDimStylesIdentical);
            return;
        }

        session.WriteLine(Strings.MsgDimCurrentVsOther + other.Name + Strings.MsgDimRows);
        session.WriteLine(Row(other.Name, 21) + Strings.MsgDimHeaderCurrent);
        foreach (DimensionVariable v in shown)
        {
            session.WriteLine(Row(v.ListName, 12) + Row(FormatCurrent(session, v, other[v.Name]), 21)
                + FormatCurrent(session, v, current[v.Name]));
        }
    }

    /// <summary>Lists every dimension variable of a style with its value and description.</summary>
    internal static void Listing(EditorSession session, DimensionStyle style)
    {
        foreach (DimensionVariable v in DimensionVariables.All)
        {
            session.WriteLine(Row(session, v, style[v.Name], v.Description));
        }
    }

    /// <summary>Prompts for a name pattern and lists the matching dimension styles.</summary>
    internal static async Task<bool> ListAsync(EditorSession s)
    {
        PromptResult result = await s.GetStringAsync(Strings.PromptDimStylePattern, true);
        if (result.IsCancel)
        {
            return false;
        }

        // An empty answer lists every style.
        string pattern = result.Text.Length == 0 ? "*" : result.Text;
        s.WriteLine(Strings.MsgDimStylesGroup);
        foreach (DimensionStyle style in s.Document.DimensionStyles.Where(st => WildcardPattern.IsMatch(st.Name, pattern)))
        {
            s.WriteLine(style.Name);
        }
        return true;
    }
}
