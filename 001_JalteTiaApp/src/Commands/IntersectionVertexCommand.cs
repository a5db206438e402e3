/*
 * Lets the user choose by keyword between two ways of finding intersection vertices. In the
 * polyline way, vertex references come off a picked polyline and are intersected with a second
 * polyline's vertices. If no second polyline is picked, they are intersected with references
 * resolved from the first. In the point way, four prompted points form two lines, and the crossing
 * angle is reported. Both ways share one tail that reports an empty result or creates every vertex
 * and its text in a single transaction, committed at the end.
 */
using JalteTia.Assistant.Engineering;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Editor;
using JalteTia.Editor.Input;

namespace JalteTia.App.Commands;

/// <summary>
/// Create intersection vertices.
///
/// Either two polylines are named and every point where they meet becomes a
/// vertex, or four points are named as two lines and the vertex lands where
/// those lines meet; a shallow crossing angle is reported.
/// </summary>
public sealed class IntersectionVertexCommand : CadCommand
{
	public override string Name
		=> cpk.iqh.cbu();

	public override string Description
		=> cpk.iqh.BnD();

	private static readonly KeywordList Methods
		= KeywordList.Parse(cpk.iqh.cbV(), cpk.iqh.cbv());

	public override async Task ExecuteAsync(CommandContext context)
	{
		var editor = context.Host.Editor;
		if (editor is null) { context.WriteLine(cpk.iqh.UJ()); return; }
		Document document = editor.Document;

		var method = await editor.GetKeywordAsync(new KeywordPrompt
		{
			Message = cpk.iqh.cov(),
			Keywords = Methods,
			Default = cpk.iqh.coW()
		});
		if (method.IsCancel) return;

		List<VirtualVertex> vertices;
		// The same keyword test is repeated at the text-creation call, so changing the keyword
		// changes both places.
		if (method.Keyword == cpk.iqh.cow())
		{
			// References come straight off the picked polylines.
			var pick = await ObjectSelector.PickOneAsync(editor,
				PickFilters.Of<Polyline>(cpk.iqh.coX(), null, null, cpk.iqh.cGX()), cpk.iqh.cox(), false);
			if (pick is not { } r || r.Item1 is not Polyline first) return;

			List<VirtualRef> references = first.Vertices.Select(b
				=> VirtualVertices.At(document, b.Location)).ToList();

			var secondPick = await ObjectSelector.PickOrEnterAsync(editor,
				PickFilters.Of<Polyline>(cpk.iqh.coY(), null, null, cpk.iqh.cGX()), cpk.iqh.coy());
			Polyline? secondLine = secondPick?.Item1 as Polyline;

			List<VirtualRef>? second = secondLine is not null
				? secondLine.Vertices.Select(b
					=> VirtualVertices.At(document, b.Location)).ToList()
				: VertexAxisEndRefs.Resolve(document, references);

			// Resolve can return null, and there is nothing to intersect then.
			if (second is null)
			{
				context.WriteLine(cpk.iqh.coZ());
				return;
			}

			// The pattern is true when secondLine is null or closed, so references resolved from
			// the first polyline are treated as a closed line.
			vertices = VirtualVertices.IntersectAll(document, references,
				first.IsClosed, second, secondLine is not { IsClosed: false });
		}
		else
		{
			var references = new List<VirtualRef>();
			string[] prompts =
			[
				cpk.iqh.coz(),
				cpk.iqh.cPA(),
				cpk.iqh.cPa(),
				cpk.iqh.cPB()
			];
			for (int i = 0; i < prompts.Length; i++)
			{
				string prompt = prompts[i];
				// With an odd count, the prompt is for the second point of a line, so the first
				// point's position is passed along with it.
				var vertex = await VirtualVertexText.PromptIn(editor, prompt,
					references.Count % 2 == 1 ? references[^1].Position : null);
				if (!vertex.IsOk) return;

				references.Add(VirtualVertexText.Locate(context, editor,
					vertex.Point!));
			}

			var (crossing, angle) = VirtualVertices.Intersection(
				document, references[0], references[1], references[2], references[3]);
			context.WriteLine(string.Concat(cpk.iqh.cPb(), angle.ToString(
				cpk.iqh.aJa(), VirtualVertexText.Invariant), cpk.iqh.bEL(),
				angle < 15 ? cpk.iqh.cPC() : cpk.iqh.eR()));
			vertices = [crossing];
		}

		if (vertices.Count == 0)
		{
			context.WriteLine(cpk.iqh.cPc());
			return;
		}

		using var transaction = editor.StartTransaction(Name);
		var created = VirtualVertices.Create(editor, transaction, vertices);
		context.WriteLine($"{cpk.iqh.cPD()}{created.Count}{cpk.iqh.BBX()}");
		foreach (var item in created)
			context.WriteLine(VirtualVertexText.Summary(item));
		// The flag is false only for the polyline way.
		VirtualVertexText.Create(context, editor, transaction, created,
			method.Keyword != cpk.iqh.cow());
		transaction.Commit();
	}
}
