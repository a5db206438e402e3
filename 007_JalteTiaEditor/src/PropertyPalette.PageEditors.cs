/*
 * Turns text typed into one property-palette page into edits on hatches, single-line text,
 * multiline text, block inserts and dimensions, with one nested editor class per object kind
 * holding the object it changes. Most parse-style methods check the input first. On success they
 * wrap the change in an action passed to Done, so nothing is modified until that action runs;
 * otherwise they return Fail with a message. Dimension edits end in DimensionEditor.Add, which
 * writes a normalized value into the dimension's override table. Its row builders read current
 * values from the style field and register page rows whose input handlers are small validator
 * objects pointing back at the editor. The page, style, document and cached fields such as
 * position, textPosition and the zero-suppression values must be filled in before the methods that
 * read them are called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JalteTia.Core.Colors;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Editor.Input;
using JalteTia.Editor.Lots;

namespace JalteTia.Editor
{
    public static partial class PropertyPalette
    {
        private sealed partial class Page
        {
            private sealed partial class HatchBackgroundEditor
            {
                /// <summary>
                /// Returns a message/action pair for the palette: "none" or "off" clears the
                /// background, and any other text must parse as a color.
                /// </summary>
                internal (string, Action) Parse(string input)
                {
                    // Only the keyword test uses the trimmed, normalized text; color parsing below
                    // receives the raw input.
                    string keyword = Keyword.Normalize(input.Trim());
                    if (keyword == Lang.NoneKeyword || keyword == Lang.OffKeyword)
                    {
                        return Done(Clear);
                    }

                    // A colour that parses is still refused when it is ByLayer or ByBlock, because
                    // a hatch background needs a concrete colour; for example, an indexed or true
                    // colour passes, while "ByLayer" leads to Fail with BackgroundColorInvalid.
                    bool valid = PropertyPalette.TryParseColor(input, out CadColor color);
                    if (valid)
                    {
                        ColorMethod method = color.Method;
                        valid = !(method == ColorMethod.ByLayer || method == ColorMethod.ByBlock);
                    }

                    // The lambda captures the parsed color, so the assignment happens only when
                    // the returned action is invoked.
                    return valid ? Done(() => hatch.BackgroundColor = color) : Fail(Lang.BackgroundColorInvalid);
                }

                /// <summary>
                /// Null marks the hatch as having no background colour; Parse hands this method to
                /// Done for the "none" and "off" keywords.
                /// </summary>
                internal void Clear()
                {
                    hatch.BackgroundColor = null;
                }
            }

            /// <summary>
            /// Wraps one EditableProperty, whose Apply returns an error text or null.
            /// </summary>
            private sealed class PropertyEditor
            {
                public EditableProperty property;

                /// <summary>
                /// The change happens at once inside Apply rather than in a deferred action, so
                /// success returns a pair with no message and no action, and failure passes Apply's
                /// error to Fail.
                /// </summary>
                internal (string, Action) Parse(string input)
                {
                    string error = property.Apply(input);
                    if (error == null)
                    {
                        return (null, null);
                    }
                    return Fail(error);
                }
            }

            /// <summary>
            /// Edits a single-line Text; position must hold the text's point before Move is used,
            /// because Move measures its offset from that stored value.
            /// </summary>
            private sealed class TextEditor
            {
                public Page page;
                public Text text;
                public Vector3d position;

                /// <summary>
                /// Recomputes the insert point from the alignment using the document's text
                /// measurer, and is skipped when the page has no document; most edits that change
                /// size or shape call it afterwards.
                /// </summary>
                internal void Realign()
                {
                    if (page.Document != null)
                    {
                        text.UpdateInsertPointFromAlignment(page.Document.TextMeasurer);
                    }
                }

                /// <summary>
                /// Text recognised as a lot-name label is not edited directly: the value goes
                /// through the first lot nomenclature property that IsLotNameProperty accepts.
                /// </summary>
                internal (string, Action) SetValue(string value)
                {
                    if (page.Document != null)
                    {
                        var label = LotRecord.Label(text);
                        if (label.HasValue && label.Value.Item2 == Lang.LotNameLabelKind)
                        {
                            // Apply runs immediately here, so the pair holds Apply's error text
                            // and no action; when no property matches, the null-conditional yields
                            // (null, null).
                            EditableProperty property = LotNomenclature.Properties(page.Document, text)
                                .FirstOrDefault(candidate => IsLotNameProperty(candidate));
                            return (property?.Apply(value), null);
                        }
                    }
                    // Plain text, or any text when the page has no document, gets a deferred
                    // assignment followed by Realign.
                    return Done(() =>
                    {
                        text.Value = value;
                        Realign();
                    });
                }

                /// <summary>
                /// The lookup uses the trimmed name, and a null result means no such style, which
                /// is reported with that trimmed name placed between the prefix and suffix texts.
                /// </summary>
                internal (string, Action) SetStyle(string name)
                {
                    TextStyle style = page.Database.TextStyles[name.Trim()];
                    if (style is null)
                    {
                        return Fail(Lang.TextStyleNotFoundPrefix + name.Trim() + Lang.TextStyleNotFoundSuffix);
                    }
                    return Done(() =>
                    {
                        text.Style = style;
                        Realign();
                    });
                }

                internal void SetHeight(double value)
                {
                    text.Height = value;
                    Realign();
                }

                internal void SetRotation(double value)
                {
                    text.Rotation = value;
                    Realign();
                }

                internal void SetWidthFactor(double value)
                {
                    text.WidthFactor = value;
                    Realign();
                }

                /// <summary>
                /// Accepts angles of -85 to 85 degrees inclusive. The negated comparison also
                /// rejects NaN, because !(NaN &lt;= 85) is true. For example, 86 fails with
                /// AngleRangeShort.
                /// </summary>
                internal (string, Action) SetObliqueAngle(string input)
                {
                    if (!UnitFormat.TryParseAngle(input, out double degrees) || !(Math.Abs(degrees) <= 85d))
                    {
                        return Fail(Lang.AngleRangeShort);
                    }
                    return Done(() =>
                    {
                        // The angle is stored in radians, so 30 degrees becomes 30 × π / 180 ≈
                        // 0.5236.
                        text.ObliqueAngle = degrees * Math.PI / 180d;
                        Realign();
                    });
                }

                /// <summary>
                /// Moves by the difference from the cached position, not from the text's live
                /// point; with position (1,2,0) and target (4,6,0) the text is shifted by (3,4,0).
                /// </summary>
                internal void Move(Vector3d target)
                {
                    text.TransformBy(Matrix3d.Translation(target - position));
                }

                /// <summary>
                /// Unlike the height, rotation and width setters, this flag and the backward flag
                /// below are set without a Realign call.
                /// </summary>
                internal void SetUpsideDown(bool value)
                {
                    text.IsUpsideDown = value;
                }

                internal void SetBackward(bool value)
                {
                    text.IsBackward = value;
                }
            }

            /// <summary>
            /// Edits a multiline MText; its value and style changes are deferred through Done, and
            /// the numeric setters apply at once.
            /// </summary>
            private sealed class MTextEditor
            {
                public MText text;
                public Page page;

                internal (string, Action) SetValue(string value)
                {
                    return Done(() => text.Value = value);
                }

                internal (string, Action) SetStyle(string name)
                {
                    TextStyle style = page.Database.TextStyles[name.Trim()];
                    if (style is null)
                    {
                        return Fail(Lang.TextStyleNotFoundPrefix + name.Trim() + Lang.TextStyleNotFoundSuffix);
                    }
                    return Done(() => text.Style = style);
                }

                internal void SetHeight(double value)
                {
                    text.Height = value;
                }

                internal void SetRotation(double value)
                {
                    text.Rotation = value;
                }

                /// <summary>
                /// Clamps the spacing factor to the range 0.25 to 4, so 5 is stored as 4 and 0.1 as
                /// 0.25.
                /// </summary>
                internal void SetLineSpacing(double value)
                {
                    text.LineSpacingFactor = Math.Clamp(value, 0.25, 4d);
                }

                /// <summary>
                /// Negative widths are stored as 0, so -3 becomes 0 while 12 stays 12.
                /// </summary>
                internal void SetRectangleWidth(double value)
                {
                    text.RectangleWidth = Math.Max(0d, value);
                }

                /// <summary>
                /// Unlike TextEditor.Move, the offset is measured from the live InsertPoint, so
                /// target (10,0,0) with InsertPoint (4,0,0) shifts by (6,0,0).
                /// </summary>
                internal void Move(Vector3d target)
                {
                    text.TransformBy(Matrix3d.Translation(target - text.InsertPoint));
                }
            }

            /// <summary>
            /// Moves, scales and rotates a block insert directly, with no validation or deferral.
            /// </summary>
            private sealed class InsertEditor
            {
                public Insert insert;

                internal void Move(Vector3d target)
                {
                    insert.TransformBy(Matrix3d.Translation(target - insert.InsertPoint));
                }

                /// <summary>
                /// The scale is rebuilt as a new vector that keeps the other two components, so
                /// from (2,3,1) SetScaleX(5) gives (5,3,1); the Y and Z setters follow the same
                /// pattern.
                /// </summary>
                internal void SetScaleX(double value)
                {
                    insert.Scale = new Vector3d(value, insert.Scale.Y, insert.Scale.Z);
                }

                internal void SetScaleY(double value)
                {
                    insert.Scale = new Vector3d(insert.Scale.X, value, insert.Scale.Z);
                }

                internal void SetScaleZ(double value)
                {
                    insert.Scale = new Vector3d(insert.Scale.X, insert.Scale.Y, value);
                }

                internal void SetRotation(double value)
                {
                    insert.Rotation = value;
                }
            }

            /// <summary>
            /// Builds dimension rows on the page and writes every change as an override on the
            /// dimension. The style supplies displayed current values; textPosition,
            /// zeroSuppression and alternateZeroSuppression are cached values that the setters
            /// combine with new input.
            /// </summary>
            private sealed class DimensionEditor
            {
                public Dimension dimension;
                public Page page;
                public DimensionStyle style;
                public Vector3d textPosition;
                public int zeroSuppression;
                public int alternateZeroSuppression;

                /// <summary>
                /// Despite the parameter name, title is the variable name: it keys the Overrides
                /// entry, and the value is normalized against the definition found for it before
                /// being stored.
                /// </summary>
                internal void Add(string title, object value)
                {
                    dimension.Overrides[title] = DimensionVariables.Normalize(DimensionVariables.Find(title), value);
                }

                /// <summary>
                /// Adds one distance row showing the style's current real value, and the
                /// RealValidator checks input against the positive rule. A read-only row passes a
                /// null handler.
                /// </summary>
                internal void Real(
                    string title,
                    string attribute,
                    string fallback,
                    bool readOnly = false,
                    bool positive = false)
                {
                    var validator = new RealValidator { owner = this, positive = positive, variable = fallback };
                    page.AddRow(
                        title,
                        attribute,
                        FormatReal(style.Real(validator.variable)),
                        readOnly ? null : new Func<string, (string, Action)>(validator.Parse),
                        null,
                        false);
                }

                /// <summary>
                /// Adds an integer row. The min and max bounds are stored in the validator only,
                /// and the displayed text depends on noneValue.
                /// </summary>
                internal void Int(
                    string title,
                    string attribute,
                    string fallback,
                    int min,
                    int max,
                    bool readOnly = false,
                    string noneValue = "0")
                {
                    var validator = new IntValidator { owner = this, min = min, max = max, variable = fallback };
                    int value = style.Int(validator.variable);
                    // When noneValue equals Lang.None the number is shown as is. Otherwise zero or
                    // less shows Lang.None, and a positive value n shows Lang.Zero followed by
                    // min(n, 8) zeros; for example, 3 shows Lang.Zero then "000", and 12 shows
                    // eight zeros.
                    string text = noneValue == Lang.None
                        ? value.ToString(PropertyPalette.Invariant)
                        : value <= 0
                            ? Lang.None
                            : Lang.Zero + new string('0', Math.Min(value, 8));
                    page.AddRow(
                        title,
                        attribute,
                        text,
                        readOnly ? null : new Func<string, (string, Action)>(validator.Parse),
                        null,
                        false);
                }

                /// <summary>
                /// Adds a two-label row for an on/off style variable; trueWhenSecondLabel picks
                /// which label stands for "on".
                /// </summary>
                internal void Switch(
                    string title,
                    string attribute,
                    string fallback,
                    string[] labels,
                    bool trueWhenSecondLabel = false,
                    bool readOnly = false)
                {
                    var validator = new SwitchValidator
                    {
                        owner = this,
                        variable = fallback,
                        trueWhenSecondLabel = trueWhenSecondLabel,
                        labels = labels
                    };
                    bool current = style.On(validator.variable);
                    page.AddRow(
                        title,
                        attribute,
                        current != validator.trueWhenSecondLabel ? validator.labels[0] : validator.labels[1],
                        readOnly ? null : new Func<string, (string, Action)>(validator.Parse),
                        validator.labels,
                        false);
                }

                /// <summary>
                /// A read-only toggle is registered with a null setter, so it cannot change the
                /// value.
                /// </summary>
                internal void Bool(string title, string attribute, bool value, Action<bool> set, bool readOnly = false)
                {
                    page.AddToggle(title, attribute, value, readOnly ? null : set);
                }

                /// <summary>
                /// Adds a row for a coded variable, showing the label of the choice whose code
                /// matches the style's current value.
                /// </summary>
                internal void Choice(
                    string title,
                    string attribute,
                    string fallback,
                    (int Code, string Label)[] choices,
                    bool readOnly = false)
                {
                    var validator = new ChoiceValidator { owner = this, choices = choices, variable = fallback };
                    validator.code = style.Int(validator.variable);
                    // Array.Find returns a default tuple when nothing matches, so its null Item2
                    // falls back to the number; for example, code 7 with no entry for 7 shows "7".
                    string text = Array.Find(validator.choices, validator.Matches).Item2 ?? validator.code.ToString(PropertyPalette.Invariant);
                    page.AddRow(
                        title,
                        attribute,
                        text,
                        readOnly ? null : new Func<string, (string, Action)>(validator.Parse),
                        [.. validator.choices.Select(choice => ChoiceLabel(choice))],
                        false);
                }

                /// <summary>
                /// Shows a colour variable as ByLayer for index 256, ByBlock for index 0, and
                /// otherwise the text of that indexed colour. This row has no read-only option.
                /// </summary>
                internal void ColorRow(string title, string attribute, string fallback)
                {
                    var validator = new ColorValidator { owner = this, variable = fallback };
                    int index = style.Int(validator.variable);
                    string text = index switch
                    {
                        256 => Lang.ByLayer,
                        0 => Lang.ByBlock,
                        _ => PropertyPalette.ColorText(CadColor.FromIndex(index))
                    };
                    page.AddRow(
                        title,
                        attribute,
                        text,
                        validator.Parse,
                        [Lang.ByLayer, Lang.ByBlock, .. PropertyPalette.ColorNames],
                        false);
                }

                /// <summary>
                /// The drop-down starts with ByLayer and ByBlock, then adds the database's line
                /// types that pass IsListedLineType; an empty current name is displayed as ByBlock.
                /// </summary>
                internal void LineTypeRow(string title, string attribute, string fallback)
                {
                    string current = style.Text(fallback);
                    List<string> names = new List<string> { Lang.ByLayer, Lang.ByBlock };
                    names.AddRange(page.Database.LineTypes
                        .Select(lineType => LineTypeName(lineType))
                        .Where(name => IsListedLineType(name)));
                    page.AddRow(
                        title,
                        attribute,
                        string.IsNullOrEmpty(current) ? Lang.ByBlock : PropertyPalette.LineTypeText(current),
                        input => ParseLineType(fallback, input),
                        names,
                        false);
                }

                /// <summary>
                /// Keywords and aliases for ByLayer and ByBlock map to fixed line-type values. Any
                /// other text is looked up by its trimmed name, not the normalized keyword, and the
                /// stored override is the found line type's own Name.
                /// </summary>
                private (string, Action) ParseLineType(string variable, string input)
                {
                    string name = input.Trim();
                    string keyword = Keyword.Normalize(name);
                    if (keyword == Lang.ByLayerKeyword || keyword == Lang.ByLayerAlias)
                    {
                        return Done(() => Add(variable, Lang.ByLayerLineType));
                    }
                    if (keyword == Lang.ByBlockKeyword || keyword == Lang.ByBlockAlias)
                    {
                        return Done(() => Add(variable, Lang.ByBlockLineType));
                    }

                    LineType lineType = page.Database.LineTypes[name];
                    return lineType is not null
                        ? Done(() => Add(variable, lineType.Name))
                        : Fail(Lang.LineTypeNotFoundPrefix + name + Lang.LineTypeNotFoundSuffix);
                }

                /// <summary>
                /// Stored line weight -2 means ByBlock and -1 means ByLayer, and any other value is
                /// used directly as a weight. For example, 25 becomes new LineWeight(25).
                /// </summary>
                internal void LineWeightRow(string title, string attribute, string fallback)
                {
                    var validator = new LineWeightValidator { owner = this, variable = fallback };
                    int value = style.Int(validator.variable);
                    LineWeight weight = value == -2
                        ? LineWeight.ByBlock
                        : value == -1
                            ? LineWeight.ByLayer
                            : new LineWeight((short)value);
                    // ByLayer, ByBlock and Default come first in the list, followed by one label
                    // for each standard weight.
                    List<string> choices = new List<string> { Lang.ByLayer, Lang.ByBlock, Lang.Default };
                    choices.AddRange(LineWeight.Standard.Select(width => LineWeightLabel(width)));
                    page.AddRow(title, attribute, PropertyPalette.LineWeightText(weight), validator.Parse, choices, false);
                }

                /// <summary>
                /// Unlike the other builders, the category is always Lang.TextCategory and title
                /// fills the attribute slot. pairVariable is passed to the validator for use there.
                /// </summary>
                internal void Table(string title, string fallback, string pairVariable = null)
                {
                    var validator = new TableValidator { owner = this, variable = fallback, pairVariable = pairVariable };
                    validator.current = style.Text(validator.variable);
                    // The matching StyleChoices label is shown, or the raw stored text when
                    // nothing matches.
                    string display = Array.Find(StyleChoices, validator.Matches).Item2 ?? validator.current;
                    page.AddRow(
                        Lang.TextCategory,
                        title,
                        display,
                        validator.Parse,
                        [.. StyleChoices.Select(choice => StyleChoiceLabel(choice))],
                        false);
                }

                /// <summary>
                /// A single stored text is split into two parts, and each part gets its own row
                /// under the same title with its own parse method on the one shared validator.
                /// </summary>
                internal void Scale(string title, string firstTitle, string secondTitle, string fallback, bool readOnly = false)
                {
                    var validator = new ScaleValidator { owner = this, variable = fallback };
                    (string First, string Second) pair = SplitPair(style.Text(validator.variable));
                    validator.first = pair.First;
                    validator.second = pair.Second;
                    page.AddRow(
                        title,
                        firstTitle,
                        validator.first,
                        readOnly ? null : new Func<string, (string, Action)>(validator.ParseFirst),
                        null,
                        false);
                    page.AddRow(
                        title,
                        secondTitle,
                        validator.second,
                        readOnly ? null : new Func<string, (string, Action)>(validator.ParseSecond),
                        null,
                        false);
                }

                /// <summary>
                /// The zero-suppression value is read as bit flags: 4 means leading, 8 means
                /// trailing, and the low two bits hold a feet/inches mode that is only displayed.
                /// For example, 6 gives leading on, trailing off and mode 2, so feet shows Yes and
                /// inches shows No. Value 13 gives mode 1, so both show No.
                /// </summary>
                internal void ZeroSuppression(
                    string title,
                    string fallback,
                    string leadingTitle,
                    string trailingTitle,
                    string feet,
                    string inches,
                    bool readOnly = false)
                {
                    var setter = new ZeroSuppressionSetter { owner = this, variable = fallback };
                    setter.value = style.Int(setter.variable);
                    Bool(title, leadingTitle, (setter.value & 4) != 0, setter.SetLeading, readOnly);
                    Bool(title, trailingTitle, (setter.value & 8) != 0, setter.SetTrailing, readOnly);
                    if (feet != null)
                    {
                        int mode = setter.value & 3;
                        page.AddInfo(title, feet, mode == 0 || mode == 2 ? Lang.Yes : Lang.No);
                    }
                    if (inches != null)
                    {
                        int mode = setter.value & 3;
                        page.AddInfo(title, inches, mode == 0 || mode == 3 ? Lang.Yes : Lang.No);
                    }
                }

                /// <summary>
                /// The style is looked up by its trimmed name before the setter is deferred, so the
                /// setter's Apply can rely on a non-null style.
                /// </summary>
                internal (string, Action) SetStyle(string name)
                {
                    var setter = new DimensionStyleSetter { owner = this };
                    setter.dimensionStyle = page.Database.DimensionStyles[name.Trim()];
                    if (setter.dimensionStyle is null)
                    {
                        return Fail(Lang.DimensionStyleNotFoundPrefix + name.Trim() + Lang.DimensionStyleNotFoundSuffix);
                    }
                    return Done(setter.Apply);
                }

                /// <summary>
                /// Writes 0 to the reset variable as an ordinary override through Add.
                /// </summary>
                internal void Reset()
                {
                    Add(Lang.ResetVariable, 0);
                }

                /// <summary>
                /// "Off" and "none" store 0, the background keyword stores 1, and anything else
                /// must be a true colour. An indexed colour or a ByLayer colour fails with
                /// TextFillInvalid.
                /// </summary>
                internal (string, Action) ParseTextFill(string input)
                {
                    var setter = new FillColorSetter { owner = this };
                    string keyword = Keyword.Normalize(input.Trim());
                    if (keyword == Lang.OffKeyword || keyword == Lang.NoneKeyword)
                    {
                        return Done(ClearFill);
                    }
                    if (keyword == Lang.BackgroundKeyword)
                    {
                        return Done(BackgroundFill);
                    }
                    // The colour is parsed directly into the setter's field, so the deferred Apply
                    // uses exactly the colour checked here.
                    if (!PropertyPalette.TryParseColor(input, out setter.color) || setter.color.Method != ColorMethod.TrueColor)
                    {
                        return Fail(Lang.TextFillInvalid);
                    }
                    return Done(setter.Apply);
                }

                internal void ClearFill()
                {
                    Add(Lang.TextFillVariable, 0);
                }

                internal void BackgroundFill()
                {
                    Add(Lang.TextFillVariable, 1);
                }

                internal (string, Action) SetTextStyle(string name)
                {
                    var setter = new DimensionTextStyleSetter { owner = this };
                    setter.textStyle = page.Database.TextStyles[name.Trim()];
                    if (setter.textStyle is null)
                    {
                        return Fail(Lang.TextStyleNotFoundPrefix + name.Trim() + Lang.TextStyleNotFoundSuffix);
                    }
                    return Done(setter.Apply);
                }

                /// <summary>
                /// Location and middle point are both set to the new position, and the
                /// user-positioned flag keeps the text where it was put.
                /// </summary>
                internal void MoveText(Vector3d position)
                {
                    dimension.TextLocation = position;
                    dimension.TextMiddlePoint = position;
                    dimension.IsTextUserPositioned = true;
                }

                /// <summary>
                /// The other two coordinates come from the cached textPosition, so setting X to 5
                /// with textPosition (1,2,0) moves the text to (5,2,0).
                /// </summary>
                internal void SetTextX(double value)
                {
                    MoveText(new Vector3d(value, textPosition.Y, textPosition.Z));
                }

                internal void SetTextY(double value)
                {
                    MoveText(new Vector3d(textPosition.X, value, textPosition.Z));
                }

                internal void SetTextRotation(double value)
                {
                    dimension.TextRotation = value;
                }

                /// <summary>
                /// Only the two option keywords are accepted: the first stores 0 and the second
                /// stores 1 in the option variable, and any other text fails with OptionInvalid.
                /// </summary>
                internal (string, Action) ParseOption(string input)
                {
                    string keyword = Keyword.Normalize(input.Trim());
                    if (keyword == Lang.FirstOptionKeyword)
                    {
                        return Done(SetOptionOff);
                    }
                    if (keyword == Lang.SecondOptionKeyword)
                    {
                        return Done(SetOptionOn);
                    }
                    return Fail(Lang.OptionInvalid);
                }

                internal void SetOptionOff()
                {
                    Add(Lang.OptionVariable, 0);
                }

                internal void SetOptionOn()
                {
                    Add(Lang.OptionVariable, 1);
                }

                /// <summary>
                /// Any text is accepted, with no trimming or check; the setter stores it when its
                /// deferred Apply runs.
                /// </summary>
                internal (string, Action) SetFirstText(string input)
                {
                    var setter = new FirstTextSetter { owner = this, value = input };
                    return Done(setter.Apply);
                }

                /// <summary>
                /// The trimmed input must be exactly one character, so " , " is accepted as ","
                /// while an empty string or ".." fails.
                /// </summary>
                internal (string, Action) SetDecimalSeparator(string input)
                {
                    var setter = new DecimalSeparatorSetter { owner = this, value = input.Trim() };
                    if (setter.value == null || setter.value.Length != 1)
                    {
                        return Fail(Lang.SingleCharacterRequired);
                    }
                    return Done(setter.Apply);
                }

                internal (string, Action) SetSecondText(string input)
                {
                    var setter = new SecondTextSetter { owner = this, value = input };
                    return Done(setter.Apply);
                }

                internal (string, Action) SetThirdText(string input)
                {
                    var setter = new ThirdTextSetter { owner = this, value = input };
                    return Done(setter.Apply);
                }

                /// <summary>
                /// Each of the five keywords maps to one deferred method that sets the tolerance
                /// and limits flags; unknown text fails.
                /// </summary>
                internal (string, Action) ParseTolerance(string input)
                {
                    string keyword = Keyword.Normalize(input.Trim());
                    if (keyword == Lang.NoneKeyword)
                    {
                        return Done(NoTolerance);
                    }
                    if (keyword == Lang.SymmetricalKeyword)
                    {
                        return Done(SymmetricalTolerance);
                    }
                    if (keyword == Lang.DeviationKeyword)
                    {
                        return Done(DeviationTolerance);
                    }
                    if (keyword == Lang.LimitsKeyword)
                    {
                        return Done(LimitsTolerance);
                    }
                    if (keyword == Lang.BasicKeyword)
                    {
                        return Done(BasicTolerance);
                    }
                    return Fail(Lang.ToleranceDisplayInvalid);
                }

                /// <summary>
                /// Tolerance and limits are turned off, and the gap is made non-negative; a style
                /// gap of -0.09 is written back as 0.09.
                /// </summary>
                internal void NoTolerance()
                {
                    Add(Lang.ToleranceVariable, 0);
                    Add(Lang.LimitsVariable, 0);
                    Add(Lang.GapVariable, Math.Abs(style.Real(Lang.GapVariable)));
                }

                /// <summary>
                /// The minus value is copied from the style's plus value, so both sides match; a
                /// plus value of 0.05 also sets minus to 0.05.
                /// </summary>
                internal void SymmetricalTolerance()
                {
                    Add(Lang.ToleranceVariable, 1);
                    Add(Lang.LimitsVariable, 0);
                    Add(Lang.MinusToleranceVariable, style.Real(Lang.PlusToleranceVariable));
                }

                /// <summary>
                /// Same flags as symmetrical, but the style's plus and minus values are left as
                /// they are.
                /// </summary>
                internal void DeviationTolerance()
                {
                    Add(Lang.ToleranceVariable, 1);
                    Add(Lang.LimitsVariable, 0);
                }

                internal void LimitsTolerance()
                {
                    Add(Lang.ToleranceVariable, 0);
                    Add(Lang.LimitsVariable, 1);
                }

                /// <summary>
                /// Basic display keeps both flags off and stores the gap as negative, so 0.09
                /// becomes -0.09; NoTolerance reverses this.
                /// </summary>
                internal void BasicTolerance()
                {
                    Add(Lang.ToleranceVariable, 0);
                    Add(Lang.LimitsVariable, 0);
                    Add(Lang.GapVariable, -Math.Abs(style.Real(Lang.GapVariable)));
                }

                /// <summary>
                /// Bits are set or cleared on the cached zeroSuppression, not on the value already
                /// in the overrides. With a cached value of 5, false writes 1; in the trailing
                /// setter, true with 5 writes 13.
                /// </summary>
                internal void SetSuppressLeading(bool value)
                {
                    Add(Lang.ZeroSuppressionVariable, value ? zeroSuppression | 4 : zeroSuppression & ~4);
                }

                internal void SetSuppressTrailing(bool value)
                {
                    Add(Lang.ZeroSuppressionVariable, value ? zeroSuppression | 8 : zeroSuppression & ~8);
                }

                /// <summary>
                /// The alternate-unit setters here and below apply the same bit 4 and bit 8 rules
                /// to alternateZeroSuppression.
                /// </summary>
                internal void SetAlternateSuppressLeading(bool value)
                {
                    Add(Lang.AlternateZeroSuppressionVariable, value ? alternateZeroSuppression | 4 : alternateZeroSuppression & ~4);
                }

                internal void SetAlternateSuppressTrailing(bool value)
                {
                    Add(Lang.AlternateZeroSuppressionVariable, value ? alternateZeroSuppression | 8 : alternateZeroSuppression & ~8);
                }
            }

            /// <summary>
            /// Parses a distance for one dimension variable; the owner and variable are given to
            /// the RealSetter through this validator.
            /// </summary>
            private sealed class RealValidator
            {
                public bool positive;
                public string variable;
                public DimensionEditor owner;

                internal (string, Action) Parse(string input)
                {
                    var setter = new RealSetter { validator = this };
                    // The parsed value goes straight into the setter's field, so Done receives a
                    // setter that already holds the checked number.
                    if (TryParseLinear(input, out setter.value))
                    {
                        // Negative values always fail, and zero fails only when positive is set.
                        // With positive true, 0 gives PositiveDistanceRequired; with it false, 0
                        // passes and -1 gives NonNegativeDistanceRequired.
                        if (!(setter.value < 0d))
                        {
                            if (!positive || !(setter.value <= 0d))
                            {
                                return Done(setter.Apply);
                            }
                        }
                        return Fail(positive ? Lang.PositiveDistanceRequired : Lang.NonNegativeDistanceRequired);
                    }
                    // This message is for text that does not parse as a distance at all, separate
                    // from a value that is out of range.
                    return Fail(Lang.DistanceInvalid);
                }
            }

            private sealed partial class LineWeightValidator
            {
                /// <summary>
                /// The dimension variable that this validator's parsed line weight is written to.
                /// </summary>
                public string variable;
                public DimensionEditor owner;
            }
        }
    }
}
