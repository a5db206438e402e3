/*
 * Models parsed MTEXT as paragraphs of tokens, where each token carries its own immutable
 * character format. The format and token records compare by value. Each paragraph is a mutable
 * container holding indents, alignment and tab stops. A paragraph can flatten its tokens to plain
 * text or clone its layout under a new starting format.
 */
using JalteTia.Core.Colors;
using JalteTia.Core.Model;

namespace JalteTia.Core.Text;

/// <summary>
/// Character-level formatting state for MTEXT
/// </summary>
public sealed record MTextCharFormat(
	TextStyle Style,
	double Height,
	double WidthFactor,
	double ObliqueAngle,
	double Tracking = 1.0,
	CadColor? Color = null,
	bool Underline = false,
	bool Overline = false,
	bool Strikethrough = false,
	MTextVerticalAlignment VerticalAlignment = MTextVerticalAlignment.Bottom);

/// <summary>
/// Token type for MTEXT content
/// </summary>
public abstract record MTextToken(MTextCharFormat Format);

/// <summary>
/// Plain text token
/// </summary>
public sealed record MTextTextToken(
	string Text,
	MTextCharFormat Format) : MTextToken(Format);

/// <summary>
/// Tab stop token
/// </summary>
public sealed record MTextTabToken(MTextCharFormat Format) : MTextToken(Format);

/// <summary>
/// Vertical/diagonal stack token (e.g., fractions)
/// </summary>
public sealed record MTextStackToken(
	string Top,
	string Bottom,
	MTextStackKind Kind,
	MTextCharFormat Format) : MTextToken(Format);

/// <summary>
/// Paragraph container for MTEXT
/// </summary>
public sealed class MTextParagraph
{
	public MTextParagraph(MTextCharFormat startFormat)
	{
		StartFormat = startFormat;
	}

	public MTextCharFormat StartFormat { get; }
	public List<MTextToken> Tokens { get; } = [];
	public double FirstIndent { get; set; }
	public double LeftIndent { get; set; }
	public double RightIndent { get; set; }
	public MTextParagraphAlignment Alignment { get; set; }
	public List<double> TabStops { get; set; } = [];
	/// <summary>
	/// Each tab token becomes "\t". A stack token joins Top and Bottom with "/" for Tolerance, "#"
	/// for Diagonal and "^" for any other kind, so Top "1", Bottom "2" and Diagonal give "1#2". Any
	/// unmatched token type adds nothing.
	/// </summary>
	public string PlainText => string.Concat(
		Tokens.Select(t => t switch
		{
			MTextTextToken tt => tt.Text,
			MTextTabToken => "\t",
			MTextStackToken st =>
				st.Top + (st.Kind == MTextStackKind.Tolerance ? "/" :
					st.Kind == MTextStackKind.Diagonal ? "#" : "^") + st.Bottom,
			_ => string.Empty,
		}));

	/// <summary>
	/// Copies layout settings but no tokens. TabStops goes into a new list, so editing the clone's
	/// stops leaves this paragraph's stops unchanged.
	/// </summary>
	internal MTextParagraph Clone(MTextCharFormat start) => new(start)
	{
		FirstIndent = FirstIndent,
		LeftIndent = LeftIndent,
		RightIndent = RightIndent,
		Alignment = Alignment,
		TabStops = TabStops.ToList(),
	};
}
