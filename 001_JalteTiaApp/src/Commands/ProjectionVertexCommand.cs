using JalteTia.Assistant.Engineering;
using JalteTia.Assistant.Engineering.Division;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Editor;
using JalteTia.Editor.Input;

namespace JalteTia.App.Commands;

/// <summary>
/// Create projection vertices.
///
/// You name a start vertex, then enter bearing and distance segments line by
/// line (several on a line, separated by semicolons) until an empty line. The
/// vertices along that traverse are created at once, after the closure
/// figures have been reported.
/// </summary>
public sealed class ProjectionVertexCommand : CadCommand
{
	public override string Name
		=> cpk.iqh.cbW();

	public override string Description
		=> cpk.iqh.cbw();


	private static readonly KeywordList Modes
		= KeywordList.Parse(cpk.iqh.cbt(), cpk.iqh.cbU());

	/// <summary>
	/// Needs a start vertex, a non-empty closing answer and at least one parsed segment; a missing
	/// one ends the command before any vertex is created.
	/// </summary>
	public override async Task ExecuteAsync(CommandContext context)
	{
		var editor = context.Host.Editor;
		if (editor is null) { context.WriteLine(cpk.iqh.UJ()); return; }
		Document document = editor.Document;

		var start = await VirtualVertexText.PromptIn(editor, cpk.iqh.cPd(), null);
		if (!start.IsOk) return;
		VirtualRef origin = VirtualVertexText.Locate(context, editor, start.Point!);

		context.WriteLine(cpk.iqh.cPE());
		var ends = await editor.GetStringAsync(cpk.iqh.cPe(), allowSpaces: true);
		if (!ends.IsOk || ends.Text.Trim().Length == 0)
		{
			context.WriteLine(cpk.iqh.cPF());
			return;
		}

		// Each pair is the bearing to follow and the distance down it.
		var steps = new List<(double Bearing, double Distance)>();
		// Segment lines are read until an empty or cancelled line, numbered from the count of
		// segments accepted so far, so skipped segments do not advance the number.
		while (true)
		{
			var line = await editor.GetStringAsync(
				$"{cpk.iqh.Cng()}{steps.Count + 1}{cpk.iqh.cPf()}", allowSpaces: true);
			if (!line.IsOk || line.Text.Trim().Length == 0)
				break;

			foreach (string segment in line.Text.Split(
				';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
			{
				// The last word is the distance, everything before it the bearing;
				// a segment whose distance does not parse is reported and skipped.
				int space = segment.LastIndexOf(' ');
				// A segment with no space, or whose only space is first, has no separate distance
				// and is skipped.
				double? distance = space > 0
					? GeoDivision.Parse(segment[(space + 1)..]) : null;
				if (distance is not { } d)
				{
					context.WriteLine($"{cpk.iqh.cPG()}{segment}{cpk.iqh.cPg()}");
					continue;
				}
				try
				{
					// A bad bearing is reported with the parser's message and only that segment is
					// dropped; the rest of the line still counts.
					steps.Add((VirtualVertices.ParseBearing(segment[..space]), d));
				}
				catch (FormatException ex)
				{
					context.WriteLine(cpk.iqh.lS() + ex.Message);
				}
			}
		}
		if (steps.Count == 0) return;

		var keywords = await editor.GetKeywordAsync(new KeywordPrompt
		{
			Message = cpk.iqh.cPH(),
			Keywords = Modes,
			Default = cpk.iqh.coS()
		});
		if (keywords.IsCancel) return;
		ProjectionResult projection = VirtualVertices.Projection(document, origin, steps,
			ends.Text,
			keywords.Keyword == cpk.iqh.cor());

		// The closure figures are shown before the vertices go in.
		if (projection.LinearErrorM is { } error)
		{
			// The precision ratio is perimeter over linear error, e.g. 1200 m over 0.05 m gives
			// 24000; it is left out when the error is zero to avoid dividing by zero.
			context.WriteLine($"{cpk.iqh.cPh()}{error.ToString(cpk.iqh.apE(), VirtualVertexText.Invariant)}" +
				cpk.iqh.RX() + (error > 0 ? $"{cpk.iqh.cPI()}{(projection.PerimeterM / error).ToString(cpk.iqh.Fq(), VirtualVertexText.Invariant)}{cpk.iqh.lH()}" : string.Empty) +
				$"{cpk.iqh.cPi()}{projection.AngularErrorSeconds?.ToString(cpk.iqh.aJa(), VirtualVertexText.Invariant)}{cpk.iqh.atY()}");
		}

		using var transaction = editor.StartTransaction(Name);
		var created = VirtualVertices.Create(editor, transaction, projection.Vertices);
		context.WriteLine($"{cpk.iqh.cPJ()}{created.Count}{cpk.iqh.cPj()}");
		foreach (var item in created)
			context.WriteLine(VirtualVertexText.Summary(item));
		// The constraint report runs only when the mode picked at the prompt is not the one passed
		// as true to the projection.
		if (keywords.Keyword != cpk.iqh.cor())
			VirtualVertexText.Create(context, editor, transaction, created, true);
		transaction.Commit();
	}
}
