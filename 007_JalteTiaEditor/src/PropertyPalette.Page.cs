/*
 * Builds the rows of one entity's property page and the small validators and setters those rows
 * capture. AddRow and its helpers wrap each row into a PropertyEntry tied to Owner. Every parser
 * returns a (message, action) pair: Done gives a null message and the action to run, Fail gives
 * the message and no action. Most validators turn accepted text into an action that calls the
 * dimension editor's Add with a variable name and value, so input is checked first and applied
 * later.
 */
using System.Globalization;
using JalteTia.Core.Colors;
using JalteTia.Core.Entities;
using JalteTia.Core.Model;
using JalteTia.Editor.Input;
using JalteTia.Editor.Lots;

namespace JalteTia.Editor;

public static partial class PropertyPalette
{
    /// <summary>
    /// A page of editable rows for one entity, built by the editors below: the session it edits in
    /// (null without one), its drawing, and the rows so far.
    /// </summary>
    private sealed partial class Page
    {
        public EditorSession? Document;
        public JalteTia.Core.Model.Document Database = null!;
        /// <summary>
        /// Must be set before rows are added, because every row records it as the entity it edits.
        /// </summary>
        public Entity Owner = null!;
        public List<PropertyEntry> Rows { get; } = new();

        /// <summary>
        /// The parse delegate is rewrapped into the entry's own delegate type; options and the
        /// rebuild flag pass through unchanged.
        /// </summary>
        public void AddRow(string category, string name, string value, Func<string, (string, Action)>? parse, IReadOnlyList<string>? options, bool rebuild) =>
            Rows.Add(new PropertyEntry(category, name, value, Owner, parse is null ? null : text => parse(text), options, rebuild));

        /// <summary>
        /// An info row has no parser, so it cannot be edited.
        /// </summary>
        public void AddInfo(string category, string name, string value) => Rows.Add(new PropertyEntry(category, name, value, Owner));

        /// <summary>
        /// Both the text and the Yes/No words go through Keyword.Normalize before they are
        /// compared; any other word fails with OptionInvalid and applies nothing.
        /// </summary>
        public void AddToggle(string category, string name, bool value, Action<bool>? set) =>
            AddRow(category, name, value ? Lang.Yes : Lang.No,
                set is null ? null : text => Keyword.Normalize(text.Trim()) is var k && (k == Keyword.Normalize(Lang.Yes) || k == Keyword.Normalize(Lang.No))
                    ? Done(() => set(k == Keyword.Normalize(Lang.Yes)))
                    : Fail(Lang.OptionInvalid),
                new[] { Lang.Yes, Lang.No }, false);

        private static (string, Action) Done(Action apply) => (null!, apply);

        private static (string, Action) Fail(string message) => (message, null!);

        /// <summary>
        /// At most eight decimals, with trailing zeros dropped: 2.5 gives "2.5", 3.0 gives "3", and
        /// one third gives "0.33333333".
        /// </summary>
        private static string FormatReal(double value) => value.ToString("0.########", Invariant);

        private static string ChoiceLabel((int Code, string Label) choice) => choice.Label;

        private static string LineTypeName(LineType lineType) => lineType.Name;

        /// <summary>
        /// ByLayer and ByBlock names are kept out of the listed line types.
        /// </summary>
        private static bool IsListedLineType(string name) => !LineType.IsByLayer(name) && !LineType.IsByBlock(name);

        private static string LineWeightLabel(short width) => LineWeightText(new LineWeight(width));

        /// <summary>
        /// Table choices reuse the arrowhead list, so TableValidator parses against those display
        /// names.
        /// </summary>
        private static (string Name, string DisplayName)[] StyleChoices => Builder.ArrowheadChoices;

        private static string StyleChoiceLabel((string Name, string DisplayName) choice) => choice.DisplayName;

        /// <summary>"first,second" split at its comma; the second part empty when there is none.</summary>
        private static (string First, string Second) SplitPair(string text)
        {
            // Null counts as empty. The split is at the first comma: "1,2,3" gives ("1", "2,3"),
            // "abc" gives ("abc", ""), and ",x" gives ("", "x").
            int comma = (text ?? string.Empty).IndexOf(',');
            return comma < 0 ? (text ?? string.Empty, string.Empty) : (text![..comma], text[(comma + 1)..]);
        }

        private static bool TryParseLinear(string text, out double value) => InputParser.TryParseNumber(text.Trim(), out value);

        /// <summary>
        /// Compares with the same nameof(LotRecord.Number) string that LotNomenclature.Properties
        /// uses when it builds the lot-number row.
        /// </summary>
        private static bool IsLotNameProperty(EditableProperty property) => property.Name == nameof(LotRecord.Number);

        private sealed partial class HatchBackgroundEditor
        {
            /// <summary>The hatch whose background is edited.</summary>
            public Hatch hatch = null!;
        }

        private sealed class RealSetter
        {
            public RealValidator validator = null!;
            public double value;
            /// <summary>
            /// Writes the stored value through the validator's owner, under the validator's
            /// variable.
            /// </summary>
            public void Apply() => validator.owner.Add(validator.variable, value);
        }

        private sealed class IntValidator
        {
            public DimensionEditor owner = null!;
            public int min, max;
            public string variable = null!;
            /// <summary>
            /// The range is inclusive: with min 0 and max 8, " 3 " passes and "9" fails.
            /// </summary>
            internal (string, Action) Parse(string input) =>
                int.TryParse(input.Trim(), NumberStyles.Integer, Invariant, out int v) && v >= min && v <= max
                    ? Done(() => owner.Add(variable, v))
                    : Fail(Lang.OptionInvalid);
        }

        private sealed class SwitchValidator
        {
            public DimensionEditor owner = null!;
            public string variable = null!;
            public bool trueWhenSecondLabel;
            public string[] labels = null!;
            internal (string, Action) Parse(string input)
            {
                // Labels match ignoring case. Any index other than 1 is treated like the first
                // label.
                int index = Array.FindIndex(labels, l => string.Equals(l, input.Trim(), StringComparison.OrdinalIgnoreCase));
                if (index < 0) return Fail(Lang.OptionInvalid);
                // Trace with labels [X, Y]: if trueWhenSecondLabel, typing Y writes 1 and X writes
                // 0; otherwise X writes 1 and Y writes 0.
                bool on = (index == 1) == trueWhenSecondLabel;
                return Done(() => owner.Add(variable, on ? 1 : 0));
            }
        }

        private sealed class ChoiceValidator
        {
            public DimensionEditor owner = null!;
            public (int Code, string Label)[] choices = null!;
            public string variable = null!;
            /// <summary>
            /// The code currently stored; Matches uses it to pick the choice that is shown as
            /// selected.
            /// </summary>
            public int code;
            internal bool Matches((int Code, string Label) choice) => choice.Code == code;
            /// <summary>
            /// Labels match ignoring case; the default tuple from a failed Find has a null Label
            /// and is rejected.
            /// </summary>
            internal (string, Action) Parse(string input) =>
                Array.Find(choices, c => string.Equals(c.Label, input.Trim(), StringComparison.OrdinalIgnoreCase)) is { Label: not null } chosen
                    ? Done(() => owner.Add(variable, chosen.Code))
                    : Fail(Lang.OptionInvalid);
        }

        private sealed class ColorValidator
        {
            public DimensionEditor owner = null!;
            public string variable = null!;
            internal (string, Action) Parse(string input)
            {
                string keyword = Keyword.Normalize(input.Trim());
                // The ByLayer word writes 256 and ByBlock writes 0. Other text must parse as an
                // indexed color, so a color given any other way fails.
                if (keyword == Keyword.Normalize(Lang.ByLayer)) return Done(() => owner.Add(variable, 256));
                if (keyword == Keyword.Normalize(Lang.ByBlock)) return Done(() => owner.Add(variable, 0));
                return TryParseColor(input, out CadColor color) && color.Method == ColorMethod.Index
                    ? Done(() => owner.Add(variable, (int)color.Index))
                    : Fail(Lang.OptionInvalid);
            }
        }

        private sealed partial class LineWeightValidator
        {
            internal (string, Action) Parse(string input)
            {
                string keyword = Keyword.Normalize(input.Trim());
                // The keyword words map to -1, -2 and -3; any other text must parse as a
                // LineWeight, whose value is stored.
                if (keyword == Keyword.Normalize(Lang.ByLayer)) return Done(() => owner.Add(variable, -1));
                if (keyword == Keyword.Normalize(Lang.ByBlock)) return Done(() => owner.Add(variable, -2));
                if (keyword == Keyword.Normalize(Lang.Default)) return Done(() => owner.Add(variable, -3));
                return LineWeight.TryParse(input, out LineWeight weight)
                    ? Done(() => owner.Add(variable, (int)weight.Value))
                    : Fail(Lang.OptionInvalid);
            }
        }

        private sealed class TableValidator
        {
            public DimensionEditor owner = null!;
            public string variable = null!;
            /// <summary>
            /// When set, the pair variable receives the same chosen name, so the two variables stay
            /// equal.
            /// </summary>
            public string? pairVariable;
            public string current = null!;
            /// <summary>
            /// Matches compares by internal Name, ignoring case, while Parse matches the typed text
            /// against DisplayName.
            /// </summary>
            internal bool Matches((string Name, string DisplayName) choice) => string.Equals(choice.Name, current, StringComparison.OrdinalIgnoreCase);
            internal (string, Action) Parse(string input) =>
                Array.Find(StyleChoices, c => string.Equals(c.DisplayName, input.Trim(), StringComparison.OrdinalIgnoreCase)) is { DisplayName: not null } chosen
                    ? Done(() =>
                    {
                        owner.Add(variable, chosen.Name);
                        if (pairVariable is not null) owner.Add(pairVariable, chosen.Name);
                    })
                    : Fail(Lang.OptionInvalid);
        }

        private sealed class ScaleValidator
        {
            public DimensionEditor owner = null!;
            public string variable = null!;
            public string first = null!, second = null!;
            /// <summary>
            /// The pair is stored as "first,second"; editing one half keeps the other captured
            /// half. With first "1" and second "2", typing 3 into the first row writes "3,2".
            /// SplitPair reads such a value back.
            /// </summary>
            internal (string, Action) ParseFirst(string input) => Done(() => owner.Add(variable, input.Trim() + "," + second));
            internal (string, Action) ParseSecond(string input) => Done(() => owner.Add(variable, first + "," + input.Trim()));
        }

        private sealed class ZeroSuppressionSetter
        {
            public DimensionEditor owner = null!;
            public string variable = null!;
            public int value;
            /// <summary>
            /// Both setters start from the captured value, writing it with bit 4 (leading) or bit 8
            /// (trailing) set or cleared.
            /// </summary>
            internal void SetLeading(bool on) => owner.Add(variable, on ? value | 4 : value & ~4);
            internal void SetTrailing(bool on) => owner.Add(variable, on ? value | 8 : value & ~8);
        }

        private sealed class DimensionStyleSetter
        {
            public DimensionEditor owner = null!;
            public DimensionStyle dimensionStyle = null!;
            /// <summary>
            /// Sets the dimension's style name directly rather than writing an override.
            /// </summary>
            internal void Apply() => owner.dimension.StyleName = dimensionStyle.Name;
        }

        private sealed class FillColorSetter
        {
            public DimensionEditor owner = null!;
            public CadColor color;
            internal void Apply() => owner.Add(Lang.TextFillVariable, 2);
        }

        private sealed class DimensionTextStyleSetter
        {
            public DimensionEditor owner = null!;
            public TextStyle textStyle = null!;
            internal void Apply() => owner.Add(owner.style.TextStyleName is { } _ ? nameof(DimensionTextStyleSetter) : nameof(DimensionTextStyleSetter), textStyle.Name);
        }

        private sealed class FirstTextSetter
        {
            public DimensionEditor owner = null!;
            public string value = null!;
            /// <summary>
            /// Each text setter stores its value under its own class name as the key.
            /// </summary>
            internal void Apply() => owner.Add(nameof(FirstTextSetter), value);
        }

        private sealed class SecondTextSetter
        {
            public DimensionEditor owner = null!;
            public string value = null!;
            internal void Apply() => owner.Add(nameof(SecondTextSetter), value);
        }

        private sealed class ThirdTextSetter
        {
            public DimensionEditor owner = null!;
            public string value = null!;
            internal void Apply() => owner.Add(nameof(ThirdTextSetter), value);
        }

        private sealed class DecimalSeparatorSetter
        {
            public DimensionEditor owner = null!;
            public string value = null!;
            /// <summary>
            /// Stores the character code of the first character: "," stores 44.
            /// </summary>
            internal void Apply() => owner.Add(nameof(DecimalSeparatorSetter), (int)value[0]);
        }
    }
}
