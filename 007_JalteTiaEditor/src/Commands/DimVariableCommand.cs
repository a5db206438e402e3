/*
 * Edits one dimension variable from the command line. RunAsync formats the current value into the
 * prompt, then loops until input is accepted or the prompt is dismissed. Real values come from the
 * distance prompt. Every other kind is read as text and converted by ParseValue, which writes an
 * error and returns null so the prompt repeats. An accepted value is normalized, then either
 * removed from or added to a copy of the override table, and that copy is applied through
 * DimStyleHelpers.Record in one transaction.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Editor.Input;

namespace JalteTia.Editor.Commands;

/// <summary>
/// Command for one dimension variable: shows its current value, prompts for a new one
/// (re-prompting on invalid input) and stores it as an override of the current style.
/// </summary>
public sealed class DimVariableCommand : EditorCommand
{
    private readonly DimensionVariable _variable;

    public DimVariableCommand(DimensionVariable variable)
    {
        _variable = variable;
    }

    public override string Name => _variable.Name;

    public override string LocalName => _variable.Name;

    public override string Description => _variable.Description;

    public override async Task RunAsync(EditorSession s)
    {
        Document document = s.Document;
        object? current = document.CurrentDimensionValues()[_variable.Name];
        // Block and LineType prompts get a name hint and Text prompts a "none" hint; every other
        // kind gets no hint.
        string hint = _variable.Kind switch
        {
            DimensionVariableKind.Block or DimensionVariableKind.LineType => Strings.DimValueHintName,
            DimensionVariableKind.Text => Strings.DimValueHintNone,
            _ => string.Empty,
        };
        string formatted = FormatValue(s, current);
        string prompt = $"{Strings.DimVariablePromptPrefix}{_variable.Name}{hint}{Strings.DimPromptMiddle}{formatted}{Strings.DimPromptClose}";

        // The loop repeats only through the continue after a failed parse; every other path
        // breaks, whether or not a value was stored.
        while (true)
        {
            if (_variable.Kind == DimensionVariableKind.Real)
            {
                // AllowNone lets an empty answer come back as a non-Ok result, which ends the
                // command unchanged; RequirePositive is false, so zero and negative distances are
                // accepted.
                PromptResult d = await s.GetDistanceAsync(new DistancePrompt
                {
                    Message = prompt,
                    AllowNone = true,
                    RequirePositive = false,
                    InvalidMessage = Strings.DimNumericValueRequired,
                });
                if (!d.IsOk)
                {
                    break;
                }

                current = d.Value;
            }
            else
            {
                PromptResult r = await s.GetStringAsync(prompt, _variable.Kind == DimensionVariableKind.Text);
                // Cancel or an empty line leaves the variable untouched.
                if (r.IsCancel || r.Text.Length == 0)
                {
                    break;
                }

                current = ParseValue(s, r.Text);
                if (current == null)
                {
                    // ParseValue has already written the error message, so this only asks again.
                    continue;
                }
            }

            DimensionStyle style = document.CurrentDimensionStyle;
            // The edit is made on a case-insensitive copy so the document's overrides stay as they
            // were until Record applies the new table and keeps the old one for undo.
            var overrides = document.Settings.DimensionOverrides.ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
            current = DimensionVariables.Normalize(_variable, current);
            // A value equal to the style's own value drops the override instead of storing it; for
            // example, if the style holds 1 and 1 is typed, the variable no longer appears as
            // overridden.
            if (DimensionVariables.SameValueExact(_variable, current, style[_variable.Name]))
            {
                overrides.Remove(_variable.Name);
            }
            else
            {
                overrides[_variable.Name] = current;
            }

            using Transaction tx = s.StartTransaction(_variable.Name);
            // Record applies the style name and overrides at once and registers both undo and
            // redo; the commit then closes the transaction.
            DimStyleHelpers.Record(tx, document, style.Name, overrides);
            tx.Commit();
            break;
        }
    }

    /// <summary>
    /// Angles are shown as plain degrees with up to two decimals, so π/4 radians shows as 45;
    /// character, linetype and text values are quoted.
    /// </summary>
    private string FormatValue(EditorSession s, object? value) => _variable.Kind switch
    {
        DimensionVariableKind.Real => s.FormatLinear(Convert.ToDouble(value, CultureInfo.InvariantCulture)),
        DimensionVariableKind.OnOff => Convert.ToInt32(value, CultureInfo.InvariantCulture) != 0 ? Strings.DimOn : Strings.DimOff,
        DimensionVariableKind.Angle => (Convert.ToDouble(value, CultureInfo.InvariantCulture) * 180 / Math.PI)
            .ToString("0.##", CultureInfo.InvariantCulture),
        DimensionVariableKind.Character => $"\"{(char)Convert.ToInt32(value, CultureInfo.InvariantCulture)}\"",
        DimensionVariableKind.LineType => "\"" + LinetypeName((string?)value) + "\"",
        DimensionVariableKind.Text or DimensionVariableKind.Text => $"\"{value}\"",
        _ => Convert.ToInt32(value, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture),
    };

    /// <summary>Shows the BYBLOCK and BYLAYER linetype values under their display names.</summary>
    private static string? LinetypeName(string? name)
    {
        if (LineType.IsByBlock(name))
        {
            return Strings.ColorByBlock;
        }

        if (LineType.IsByLayer(name))
        {
            return Strings.ColorByLayer;
        }

        return name;
    }

    /// <summary>Converts typed dimension-variable input to its stored value (null re-prompts).</summary>
    private object? ParseValue(EditorSession s, string input)
    {
        Document document = s.Document;
        switch (_variable.Kind)
        {
            case DimensionVariableKind.Integer:

                // Only whole numbers in invariant format are accepted; "2.5" prints the integer
                // error and re-prompts.
                return int.TryParse(input, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n)
                    ? n
                    : Error(s, Strings.InvalidInteger);
            case DimensionVariableKind.Color:
                // The accepted range is 0 to 256 inclusive, so "257" or "-1" is rejected.
                if (int.TryParse(input, NumberStyles.Integer, CultureInfo.InvariantCulture, out int color) && color >= 0 && color <= 256)
                {
                    return color;
                }

                return Error(s, Strings.DimInvalidColorIndex);
            case DimensionVariableKind.OnOff:
                // The input is upper-cased and then matched against three yes spellings and three
                // no spellings; -1 marks no match.
                int yesNo = input.ToUpperInvariant() switch
                {
                    var yes when yes == Strings.YesParserConstant || yes == Strings.Yes || yes == Strings.YesSpanish => 1,
                    var no when no == Strings.NoParserConstant || no == Strings.No || no == Strings.NoSpanish => 0,
                    _ => -1,
                };

                return yesNo >= 0 ? yesNo : Error(s, Strings.MsgDimYesNoInvalid);
            case DimensionVariableKind.Angle:
                // The input is read as degrees and stored as radians, so "90" becomes π/2.
                return InputParser.TryParseNumber(input, out double degrees) ? degrees * Math.PI / 180 : Error(s, Strings.MsgDimInvalidAngleValue);
            case DimensionVariableKind.Character:

                // Only the first character's code is kept, so "AB" stores the code of 'A'; the
                // input is never empty here because an empty line ends the loop first.
                return (int)input[0];
            case DimensionVariableKind.LineType:
                // A single dot clears the value to an empty string.
                if (input == ".")
                {
                    return string.Empty;
                }

                if (LineType.IsByBlock(input))
                {
                    return Strings.ByBlock;
                }

                if (LineType.IsByLayer(input))
                {
                    return Strings.ByLayer;
                }

                // Any other name must exist in the document's linetype table; the table entry's
                // name is stored.
                LineType? linetype = document.LineTypes[input];

                return linetype != null ? linetype.Name : Error(s, Strings.MsgDimLinetypePrefix + input + Strings.MsgDimUnknownLinetype);
            case DimensionVariableKind.Text:

                return input == "." ? string.Empty : input;
            default:
                // For this variable the input must name an existing text style; any other variable
                // of this kind accepts free text, with "." clearing it.
                if (_variable.Name == Strings.DIMTXSTY)
                {
                    TextStyle? style = document.TextStyles[input];
                    return style != null ? style.Name : Error(s, Strings.MsgTextStyleUnknown + input + Strings.MsgTextStyleNotDefined);
                }

                return input == "." ? string.Empty : input;
        }
    }

    /// <summary>
    /// Returning null is the signal RunAsync uses to re-prompt.
    /// </summary>
    private static object? Error(EditorSession s, string message)
    {
        s.WriteLine(message);
        return null;
    }
}
