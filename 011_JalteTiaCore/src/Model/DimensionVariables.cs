using System.Globalization;

namespace JalteTia.Core.Model
{
	/// <summary>The form an override value takes, which is what its setter checks it against.</summary>
	public enum DimensionVariableKind
	{
		Real,
		Integer,
		OnOff,
		Text,
		Block,      // STRING, but only meaningful as a block name
		LineType,   // STRING, but only meaningful as a line-type name
		Color,      // INT, a colour number
		Character,  // INT, shown as a character
		Angle       // REAL in radians
	}

	/// <summary>What a dimension style can override: its name, its DXF code, and what the value is made of.</summary>
	public sealed record DimensionVariable(string Name, int Code, DimensionVariableKind Kind, object Default, string Description)
	{
		/// <summary>
		/// The name a dimension style's variable list offers.
		/// </summary>
		public string ListName => Name == "DUPSTD" ? "DIMDUPSTD" : Name;
	}

	/// <summary>
	/// The dimension style overrides: each a value whose kind says what you may put in it, with a default to fall back on.
	/// </summary>
	public static class DimensionVariables
	{
		/// <summary>Every variable a dimension style may override, in the order a style lists them.</summary>
		public static IReadOnlyList<DimensionVariable> All => s_all;

		/// <summary>The variable with this name, either case, or <see langword="null"/> when there is none.</summary>
		public static DimensionVariable? Find(string name) => s_byName.GetValueOrDefault(name);

		/// <summary>The variable for this DXF code.</summary>
		public static DimensionVariable? FindByCode(int code) => s_byCode.GetValueOrDefault(code);

		/// <summary>
		/// Turns a value into the form its kind stores: reals and angles as doubles, names as strings, a character as its
		/// code, and everything else as an integer.
		/// </summary>
		public static object Normalize(DimensionVariable v, object value) => v.Kind switch
		{
			DimensionVariableKind.Real or DimensionVariableKind.Angle => Convert.ToDouble(value, CultureInfo.InvariantCulture),
			DimensionVariableKind.Text or DimensionVariableKind.Block or DimensionVariableKind.LineType => value as string ?? Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty,
			DimensionVariableKind.Character => value is string s ? (s.Length > 0 ? s[0] : '.') : value is char c ? (int)c : Convert.ToInt32(value, CultureInfo.InvariantCulture),
			_ => Convert.ToInt32(value, CultureInfo.InvariantCulture),
		};

		/// <summary>Whether two values of a variable are the same, compared by its kind; names compare in either case.</summary>
		public static bool SameValue(DimensionVariable v, object a, object b) => v.Kind switch
		{
			DimensionVariableKind.Real or DimensionVariableKind.Angle =>
				Math.Abs(Convert.ToDouble(a, CultureInfo.InvariantCulture) - Convert.ToDouble(b, CultureInfo.InvariantCulture)) < 1e-10,
			DimensionVariableKind.Text or DimensionVariableKind.Block or DimensionVariableKind.LineType =>
				string.Equals((string)a, (string)b, StringComparison.OrdinalIgnoreCase),
			_ => Convert.ToInt32(a, CultureInfo.InvariantCulture) == Convert.ToInt32(b, CultureInfo.InvariantCulture),
		};

		/// <summary><see cref="SameValue"/>, except that line-type names compare exactly.</summary>
		public static bool SameValueExact(DimensionVariable v, object a, object b) =>
			v.Kind == DimensionVariableKind.LineType
				? string.Equals((string)a, (string)b, StringComparison.Ordinal)
				: SameValue(v, a, b);

		/// <summary>
		/// Short builders for the table below. The Kind each one sets decides how Normalize and
		/// SameValue treat the value.
		/// </summary>
		private static DimensionVariable D(string name, int code, double def, string descr) => new(name, code, DimensionVariableKind.Real, def, descr);
		private static DimensionVariable I(string name, int code, int def, string descr) => new(name, code, DimensionVariableKind.Integer, def, descr);
		/// <summary>
		/// An on/off default is stored as 1 or 0, not as a bool, so it normalises and compares as
		/// an integer like the other non-name kinds.
		/// </summary>
		private static DimensionVariable Ty(string name, int code, bool def, string descr) => new(name, code, DimensionVariableKind.OnOff, def ? 1 : 0, descr);
		private static DimensionVariable S(string name, int code, string def, string descr) => new(name, code, DimensionVariableKind.Text, def, descr);

		/// <summary>
		/// Entries are listed in the order a style shows them. A code of -1 marks an entry that has
		/// no DXF code.
		/// </summary>
		private static readonly IReadOnlyList<DimensionVariable> s_all =
		[
			I("DIMALT", 179, 0, "Alternate units selection"),
			Ty("DIMALTD", 170, false, "Toggle for designating alternate linear unit decimal places"),
			I("DIMALTF", 171, 2, "Designates the number of decimal places in alternate units"),
			D("DIMALTRND", 143, 25.4, "Rounding value for alternate units"),
			D("DIMALTTZ", -1, 100.0, "Accepted for standards compatibility"),
			S("DIMALTTZEXT", -1, string.Empty, "Accepted for standards compatibility"),
			D("DIMALTU", 148, 0.0, "Sets the units format for alternate tolerances"),
			I("DIMALTTD", 274, 2, "Sets the number of decimal places for tolerance values in alternate units of a dimension"),
			I("DIMALTTZ", 286, 0, "Sets the suppression of zeros for alternate tolerance values"),
			I("DIMALTTZEXT", 273, 2, "Accepted for standards compatibility"),
			I("DIMALTTZEXT(?)", 285, 0, "Accepted for standards compatibility"),
			S("DIMALTZERO", 4, string.Empty, "Sets the suppression of leading zeros"),
			I("DIMAUNIT", 90, 0, "Angular unit formatting"),
			D("DIMASZ", 41, 0.18, "Sets the size of dimension line and leader line arrowheads"),
			I("DIMATFIT(DIMTIX+DIMSOXD/2)", 289, 3, "Controls the placement of text and arrowheads when they don't fit between the extension lines"),
			I("DIMAZIN", 275, 0, "Controls suppression of zeros for angular dimensions"),
			I("DIMBLK", 79, 0, "Controls the display of dimension lines"),
			new DimensionVariable("DIMBLK1", 342, DimensionVariableKind.Block, string.Empty, "Controls the printing of the first dimension line"),
			new DimensionVariable("DIMBLK2", 343, DimensionVariableKind.Block, string.Empty, "Controls the printing of the second dimension line"),
			new DimensionVariable("DIMLDRBLK", 344, DimensionVariableKind.Block, string.Empty, "Controls the printing of the leader line and arrowhead"),
			D("DIMCEN", 141, 0.09, "Controls the drawing of center marks"),
			new DimensionVariable("DIMCLRD", 176, DimensionVariableKind.Color, 0, "Controls the display color of dimension lines"),
			new DimensionVariable("DIMCLRE", 177, DimensionVariableKind.Color, 0, "Controls the display color of extension lines"),
			new DimensionVariable("DIMCLRT", 178, DimensionVariableKind.Color, 0, "Controls the display color of dimension text"),
			I("DIMDEC", 271, 4, "Sets the number of displayed decimal places"),
			D("DIMDLE", 46, 0.0, "Controls the distance from the dimension line to the extension line"),
			D("DIMDLI", 43, 0.38, "Controls the display of dimension lines"),
			new DimensionVariable("DIMDSEP", 278, DimensionVariableKind.Character, 46, "Controls the decimal separator"),
			D("DIMEXE", 44, 0.18, "Controls the display of extension lines"),
			D("DIMEXO", 42, 0.0625, "Controls the offset of extension lines from points in a space"),
			I("DIMFIT", 276, 0, "Controls the placement of dimension text and arrowheads"),
			D("DIMFRAC", 49, 1.0, "Controls the appearance of the dimension line"),
			Ty("DIMFXLON", 290, false, "Controls the use of fixed linear dimensions"),
			D("DIMGAP", 147, 0.09, "Controls the display of dimension lines"),
			new DimensionVariable("DIMLTYPE", 50, DimensionVariableKind.Angle, 0.78539816339744825, "Controls the display of dimension lines"),
			I("DIMJUST", 280, 0, "Controls the placement of the dimension text"),
			new DimensionVariable("DIMLTEX1", 341, DimensionVariableKind.Block, string.Empty, "Controls the display of the first extension line"),
			D("DIMLFAC", 144, 1.0, "Controls the global scale factor applied to linear dimension measurements"),
			Ty("DIMLIM", 72, false, "Controls the use of dimension limits"),
			new DimensionVariable("DIMLTYPE", 346, DimensionVariableKind.LineType, string.Empty, "Controls the display of dimension lines"),
			new DimensionVariable("DIMLTEX1", 347, DimensionVariableKind.LineType, string.Empty, "Controls the display of the first extension line"),
			new DimensionVariable("DIMLTEX2", 345, DimensionVariableKind.LineType, string.Empty, "Controls the display of the second extension line"),
			I("DIMLUNIT", 277, 2, "Controls the linear units format for non-alternate dimensions"),
			I("DIMLWD", 371, -2, "Controls the lineweight of dimension lines"),
			I("DIMLWE", 372, -2, "Controls the lineweight of extension lines"),
			D("DIMLWLF", -1, 100.0, "Accepted for standards compatibility"),
			S("DIMLWLFEXT", -1, string.Empty, "Accepted for standards compatibility"),
			S("DIMPOST", 3, string.Empty, "Controls the overall scale of dimensioning features"),
			D("DIMRND", 45, 0.0, "Rounding rule for dimension measurements"),
			Ty("DIMSAH", 173, false, "Controls the use of separate arrow blocks"),
			D("DIMSCALE", 40, 1.0, "Controls the overall scale of dimensioning features"),
			Ty("DIMSD1", 281, false, "Suppresses the display of the first dimension line"),
			Ty("DIMSD2", 282, false, "Suppresses the display of the second dimension line"),
			Ty("DIMSE1", 75, false, "Controls the display of the first extension line"),
			Ty("DIMSE2", 76, false, "Controls the display of the second extension line"),
			Ty("DIMSOXD", 175, false, "Suppresses the display of dimension lines outside the extension lines"),
			I("DIMSTYLE", 77, 0, "Sets the style for new dimensions"),
			I("DIMTAD", 272, 4, "Controls the vertical placement of dimension text"),
			D("DIMTFAC", 146, 1.0, "Controls the scale factor of alternate measurement units in dimension text"),
			I("DIMTDEC", 69, 0, "Sets the number of displayed decimal places for the tolerance values of a primary dimension"),
			new DimensionVariable("DIMTOL", 70, DimensionVariableKind.Color, 0, "Controls the display color of tolerances"),
			Ty("DIMTIH", 73, true, "Controls the orientation of text inside the extension lines"),
			Ty("DIMTIX", 174, false, "Controls the placement of text inside the extension lines"),
			D("DIMTM", 48, 0.0, "Sets the minus (the lower)tolerance value"),
			I("DIMTMOVE", 279, 0, "Sets the text positioning"),
			Ty("DIMTOFL", 172, false, "Forces the extension lines to be drawn thrugh the gap when text is placed there"),
			Ty("DIMTOH", 74, true, "Controls the orientation of text outside the extension lines"),
			Ty("DIMTOL", 71, false, "Controls the display of dimension tolerances"),
			I("DIMTOLJ", 283, 1, "Sets the vertical justification for tolerance values"),
			D("DIMTP", 47, 0.0, "Sets the plus (upper) tolerance value"),
			D("DIMTSZ", 142, 0.0, "Controls the size of oblique strokes drawn instead of arrowheads for linear, radius, and diameter dimensioning"),
			D("DIMTVP", 145, 0.0, "Controls the vertical position of text in relation to the dimension line"),
			S("DIMTXSTY", 340, "Standard", "Specifies the text style of the dimension text"),
			D("DIMTXT", 140, 0.18, "Controls the height of dimensioning text"),
			I("DIMTZIN", 284, 0, "Controls suppression of zeros in tolerance values"),
			Ty("DIMUPT", 288, false, "Controls cursor functionality for user-positioned text"),
			I("DIMZIN", 78, 0, "Controls the suppression of zeros in dimensions"),
			Ty("DUPSTD", 294, false, "Layer the dimensions are put on"),
		];

		/// <summary>
		/// This must stay after s_all, because static field initialisers run in text order and All
		/// reads s_all. Names are keyed without regard to case, which is what Find relies on; where a
		/// name is listed twice, the later entry is the one found.
		/// </summary>
		private static readonly Dictionary<string, DimensionVariable> s_byName =
			All.GroupBy(v => v.Name, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.Last(), StringComparer.OrdinalIgnoreCase);

		/// <summary>
		/// Entries with code -1 are left out here, so they can be found only by name.
		/// </summary>
		private static readonly Dictionary<int, DimensionVariable> s_byCode =
			All.Where(v => v.Code >= 0).ToDictionary(v => v.Code);
	}
}
