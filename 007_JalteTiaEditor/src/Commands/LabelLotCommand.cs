/*
 * Implements the lot-labelling editor command, either on lot outlines already selected or by
 * picking a point inside each lot in a loop. A LabelState built once per run holds the next
 * number, the scale, the quadra and the display options, seeded from the drawing and its last
 * placed label. The point loop and the selection path both build LotLabelRequest values and pass
 * them to Label, which writes every label of one call inside a single committed transaction.
 * Keywords typed at the point prompt go to PromptSettings, which changes the state and reprints
 * its summary, or ends the command when a prompt is cancelled.
 */
using System.Globalization;
using JalteTia.Editor.Input;
using JalteTia.Editor.Lots;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model.Editing;

namespace JalteTia.Editor.Commands;

/// <summary>
/// LT_LABELLOT — lot labelling.
///
/// Lot outlines selected beforehand are labelled at once, in reading order. Otherwise a point inside each
/// lot is picked and its label placed. The number starts at the drawing's next free number and increments
/// with each lot that does not carry a number of its own. Keywords change the scale, starting number,
/// number format, block, azimuth and frontage settings, which are kept for the session.
/// </summary>
public sealed class LabelLotCommand : EditorCommand
{
	private static readonly KeywordList PickKeywords = KeywordList.Parse(
		"Seleccionar/Cuadra/Número/Formato/Escala/Medidas/Divisoria",
		"Seleccionar/Cuadra/Numero/Formato/Escala/Medidas/Divisoria");

	private static readonly KeywordList YesNo = KeywordList.Parse("Si/No", "Yes/No");

	private static readonly KeywordList FormatMode = KeywordList.Parse("Número/Esquina", "Numero/Esquina");

	private static readonly KeywordList FrontMethod = KeywordList.Parse("Línea/Polisegmentos", "Linea/Polisegmentos");

	private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

	public override string Name => "LT_LABELLOT";

	public override string LocalName => "LT_LABELLOT";

	public override IReadOnlyList<string> Aliases => new[] { "ROTULOLOTE" };

	public override string Description => "Rotula lotes: número, cuadra, superficie y medidas de los lados.";

	public override async Task RunAsync(EditorSession s)
	{
		var doc = s.Document;
		// The third argument is the record of the last entry LotLabeling.Labeled returns, or null
		// when there is none; LabelState copies its display options and text heights.
		var state = new LabelState(LotLabeling.NextNumber(doc), LotLabeling.DefaultPlotScale(doc),
			LotLabeling.Labeled(doc).Select(x => x.Item2).LastOrDefault());

		// Only polylines that LotOutline.FromPolyline accepts at a 0.01 tolerance count as lots;
		// when any remain, they are labelled without prompting and the command ends.
		var preselected = s.Ui.TakePickFirstSelection()
			.OfType<Polyline>()
			.Where(p => LotOutline.FromPolyline(p, 0.01) != null)
			.ToList();
		if (preselected.Count > 0)
		{
			LabelSelection(s, state, preselected);
			return;
		}

		s.Ui.WriteLine(state.Summary());
		// The pick filter highlights polylines that form lot outlines and describes each candidate
		// by its layer name.
		var pick = PickFilters.Regions(LotLabeling.NumberDisplayCornered,
			e => e is Polyline p && LotOutline.FromPolyline(p, 0.01) != null,
			e => "capa " + e.Layer.Name);

		while (true)
		{
			var r = await s.GetPointAsync(new PointPrompt
			{
				Message = "Punto interior del lote o " + PickKeywords.Display + ":",
				Keywords = PickKeywords,
				AllowNone = true,
				Pick = pick,
			});
			// Enter with no point (None) and cancel both end the command; labels already placed
			// stay, because each one was committed in its own transaction.
			if (r.IsCancel || r.Status == PromptStatus.None) return;
			if (r.Status == PromptStatus.Keyword)
			{
				// A keyword only changes settings and prompts again, unless a nested prompt was
				// cancelled, in which case PromptSettings returns false and the command ends.
				if (!await PromptSettings(s, state, r.Keyword)) return;
				continue;
			}

			// An unresolved point reports the miss and re-prompts instead of ending the loop.
			var boundary = LotBoundary.Find(doc, r.Point, null);
			if (boundary == null)
			{
				s.Ui.WriteLine("No se encontró un contorno de lote en ese punto.");
				continue;
			}

			(Vector3d, Vector3d)? frontLine = null;
			Vector3d? frontPoint = null;
			if (state.FrontByLine)
			{
				// With frontage by line, a Line gives its two endpoints as the front; any other
				// picked entity gives the picked point; an empty pick with a value sets neither;
				// no value at all ends the command.
				var picked = await ObjectSelector.PickOrEnterAsync(s,
					PickFilters.Segments("frente del lote", null, null), "Frente del lote:");
				if (!picked.HasValue) return;
				if (picked.Value.Item1 is Line line)
					frontLine = (line.Start, line.End);
				else if (picked.Value.Item1 != null)
					frontPoint = picked.Value.Item2;
			}

			var record = boundary.Source == null ? null : LotRecord.Of(boundary.Source);
			// A lot that already carries a number keeps it; otherwise it takes state.Next.
			var number = record?.Number ?? state.Next.ToString(Invariant);
			// A session quadra overrides the lot's own. The record's stored front is used only
			// when neither a point nor a line was picked.
			var request = new LotLabelRequest(boundary.Outline, boundary.Source, number,
				state.Quadra ?? record?.Quadra,
				frontPoint ?? (frontLine.HasValue ? null : record?.Front),
				frontLine);
			var result = Label(s, new[] { request }, state)[0];
			// Next advances only when the lot had no number of its own, matching the rule in
			// LabelSelection.
			if (record?.Number == null) state.Next++;
			s.Ui.WriteLine(Describe(result));
		}
	}

	/// <summary>Labels the given lot outlines at once, in reading order.</summary>
	private static void LabelSelection(EditorSession s, LabelState state, List<Polyline> lots)
	{
		// Lots are processed in reading order, so numbers are handed out in that order.
		var ordered = LotLabeling.ReadingOrder(lots, p => LotOutline.FromPolyline(p, 0.01));
		var requests = new List<LotLabelRequest>();
		foreach (var lot in ordered)
		{
			var record = LotRecord.Of(lot);
			// The post-increment runs only when the record has no number. Example: with Next = 7
			// and lots A (none), B ("12"), C (none), A gets "7", B keeps "12", C gets "8", and
			// Next ends at 9.
			var number = record?.Number ?? (state.Next++).ToString(Invariant);
			// Unlike the point path, which uses the boundary's outline as found, each outline here
			// is cleaned with a 0.05 tolerance before labelling.
			requests.Add(new LotLabelRequest(LotOutline.FromPolyline(lot, 0.01).Cleaned(0.05), lot, number,
				state.Quadra ?? record?.Quadra, record?.Front, null));
		}
		var results = Label(s, requests, state);
		// A single lot gets the detailed line; several get the counted summary.
		s.Ui.WriteLine(results.Count == 1 ? Describe(results[0]) : Summarize(results));
	}

	private static IReadOnlyList<LotLabelResult> Label(EditorSession s, IReadOnlyList<LotLabelRequest> requests,
		LabelState state)
	{
		using Transaction tr = s.StartTransaction("LT_LABELLOT");
		// All requests of one call are labelled in the same transaction. Commit is reached only
		// when LotLabeling.Label returns without throwing.
		var results = LotLabeling.Label(s.Document, tr, s.TextMeasurer, requests, state.Get(s), null);
		tr.Commit();
		return results;
	}

	private static string Describe(LotLabelResult c)
	{
		// Only texts of kind Side count as measures; number, area and other texts are excluded.
		var sides = c.Plan.Texts.Count(t => t.Kind == LotTextKind.Side);
		var text = $"Lote {c.Record.Number}: {LotRecord.ClassName(c.Record.Class)}, " +
		           $"{LotGeometry.SquareMeters(c.Record.Area)}, {sides} medidas";
		var omitted = c.Plan.Omitted.Count > 0 ? $", {c.Plan.Omitted.Count} textos omitidos" : string.Empty;
		// Reasons are listed only for critical lots that have at least one.
		var reasons = c.Record.Class == LotClass.Critical && c.Record.Reasons.Count > 0
			? " — crítico: " + string.Join("; ", c.Record.Reasons) + "."
			: ".";
		return text + omitted + reasons;
	}

	internal static string Summarize(IReadOnlyList<LotLabelResult> results)
	{
		var critical = results.Where(r => r.Record.Class == LotClass.Critical).ToList();
		var omitted = results.Sum(r => r.Plan.Omitted.Count);
		var text = $"{results.Count} lotes rotulados: " +
		           $"{results.Count(r => r.Record.Class == LotClass.Regular)} regulares, " +
		           $"{results.Count(r => r.Record.Class == LotClass.Irregular)} irregulares, " +
		           $"{critical.Count} críticos";
		if (omitted > 0)
			text += $"; {omitted} textos omitidos";
		if (critical.Count > 0)
			text += " — críticos: " + string.Join(", ", critical.Take(10).Select(r => r.Record.Number)) +
			        (critical.Count <= 10 ? string.Empty : $" y {critical.Count - 10} más");
		return text + ".";
	}

	/// <summary>The session's labelling settings.</summary>
	private sealed class LabelState
	{
		/// <summary>
		/// The last placed label, or null; it supplies defaults in the constructor and in Get.
		/// </summary>
		private readonly LotRecord? _last;

		/// <summary>The next lot number, incremented after each placed label.</summary>
		public int Next { get; set; }

		public double Scale { get; set; }

		/// <summary>The plan's quadra, typed per session and used for every lot; otherwise each lot's own.</summary>
		public string? Quadra { get; set; }

		public bool ShowQuadra { get; set; }

		public bool Azimuth { get; set; }

		/// <summary>Whether each lot's frontage is picked as a line before its label is placed.</summary>
		public bool FrontByLine { get; set; }

		/// <summary>The number's presentation — <see cref="LotLabeling.NumberDisplayAuto"/> by default,
		/// <see cref="LotLabeling.NumberDisplayCornered"/> otherwise — remembered for the session.</summary>
		public string NumberFormat { get; set; }

		public LabelState(int next, double scale, LotRecord? last)
		{
			_last = last;
			Next = next;
			Scale = scale;
			// Without a previous label, quadra display and azimuth start off and the number format
			// starts as NumberDisplayAuto.
			ShowQuadra = last?.ShowQuadra == true;
			Azimuth = last?.Azimuth == true;
			NumberFormat = last?.NumberFormat ?? LotLabeling.NumberDisplayAuto;
		}

		/// <summary>Label settings for one lot; the last placed label supplies the text heights and the
		/// shared-frontage and automatic settings, the drawing's annotation heights otherwise.</summary>
		public LotLabelSettings Get(EditorSession s)
		{
			// Each height comes from the last label when it has one, else from the session's
			// annotation heights; shared-once and automatic placement default to true.
			var t = s.AnnotationHeights;
			var number = _last?.NumberMm ?? t.LotNumber;
			var area = _last?.AreaMm ?? t.LotArea;
			var side = _last?.SideMm ?? t.LotSides;
			return new LotLabelSettings(Scale,
				LotLabeling.Options(number, area, side, Azimuth,
					_last?.SharedOnce ?? true, ShowQuadra, NumberFormat, null),
				_last?.Auto ?? true);
		}

		/// <summary>Shows the settings; each can be changed before the labels are placed.</summary>
		public string Summary() =>
			$"Escala f={Scale.ToString("0.#", CultureInfo.InvariantCulture)}:1   número: " +
			$"{LotLabelLayout.NumberText(Next.ToString(CultureInfo.InvariantCulture), NumberFormat)}" +
			$"{(Quadra == null ? string.Empty : "   cuadra: " + Quadra)}   medidas: " +
			$"{(Azimuth ? "mm Az" : "mm")}   divisoria: " +
			$"{(FrontByLine ? "línea indicada" : "por polisegmentos")}.";
	}

	/// <summary>Handles a keyword typed at the point prompt; false ends the command.</summary>
	private static async Task<bool> PromptSettings(EditorSession s, LabelState state, string keyword)
	{
		// The cases match the second keyword list, whose names have no accents, such as "Numero"
		// and "Linea". A keyword with no case still reprints the summary and returns true.
		switch (keyword)
		{
			case "Seleccionar":
			{
				var selected = await ObjectSelector.SelectAsync(s);
				// A cancelled selection ends the command. This case returns early, so the summary
				// is not reprinted after labelling.
				if (selected == null) return false;
				var lots = selected.OfType<Polyline>()
					.Where(p => LotOutline.FromPolyline(p, 0.01) != null)
					.ToList();
				if (lots.Count == 0)
				{
					s.Ui.WriteLine("La selección no contiene contornos de lote.");
					return true;
				}
				LabelSelection(s, state, lots);
				return true;
			}
			case "Cuadra":
			{
				var t = await s.GetStringAsync($"Cuadra del plano <{state.Quadra ?? "(sin indicar)"}>:", false);
				if (t.IsCancel) return false;
				var text = t.Text.Trim();
				// "." clears the quadra, empty input keeps the current one, and any other text
				// replaces it. Example: "B3" sets "B3"; a following "" leaves "B3"; "." sets null.
				state.Quadra = text == "." ? null : text.Length > 0 ? text : state.Quadra;
				// The display question is asked only when a quadra is set; clearing the quadra
				// leaves ShowQuadra unchanged.
				if (state.Quadra != null)
				{
					var kw = await s.GetKeywordAsync(new KeywordPrompt
					{
						Message = $"¿Mostrar la cuadra en la leyenda? {YesNo.Display} " +
						          $"<{(state.ShowQuadra ? "S" : "N")}>:",
						Keywords = YesNo,
						Default = state.ShowQuadra ? "Yes" : "No",
					});
					if (kw.IsCancel) return false;
					state.ShowQuadra = kw.IsKeyword("Yes");
				}
				break;
			}
			case "Numero":
			{
				var t = await s.GetIntegerAsync(new IntegerPrompt
				{
					Message = $"Número de lote inicial <{state.Next}>:",
					Default = state.Next,
					Min = 1,
					Max = 99999,
				});
				if (t.IsCancel) return false;
				// The prompt bounds the value to 1–99999, so the cast to int cannot overflow.
				state.Next = (int)t.Value;
				break;
			}
			case "Formato":
			{
				var square = state.NumberFormat == LotLabeling.NumberDisplayCornered;
				var kw = await s.GetKeywordAsync(new KeywordPrompt
				{
					Message = $"Formato del número {FormatMode.Display} " +
					          $"<{(square ? "E" : "N")}>:",
					Keywords = FormatMode,
					Default = square ? "Esquina" : "Numero",
				});
				if (kw.IsCancel) return false;
				state.NumberFormat = kw.IsKeyword("Esquina")
					? LotLabeling.NumberDisplayCornered
					: LotLabeling.NumberDisplayAuto;
				break;
			}
			case "Escala":
			{
				var t = await s.GetIntegerAsync(new IntegerPrompt
				{
					Message = "Escala del plano " +
					          $"<1:{state.Scale.ToString("0.#", CultureInfo.InvariantCulture)}>:",
					Default = (int)Math.Round(state.Scale),
					Min = 1,
					Max = 100000,
				});
				if (t.IsCancel) return false;
				state.Scale = t.Value;
				break;
			}
			case "Medidas":
			{
				var kw = await s.GetKeywordAsync(new KeywordPrompt
				{
					Message = $"Colocar medidas con AZ en los tramos {YesNo.Display} " +
					          $"<{(state.Azimuth ? "S" : "N")}>:",
					Keywords = YesNo,
					Default = state.Azimuth ? "Yes" : "No",
				});
				if (kw.IsCancel) return false;
				state.Azimuth = kw.IsKeyword("Yes");
				break;
			}
			case "Divisoria":
			{
				var kw = await s.GetKeywordAsync(new KeywordPrompt
				{
					Message = $"Divisoria anterior al poner el frente {FrontMethod.Display} " +
					          $"<{(state.FrontByLine ? "Linea" : "Polisegmentos")}>:",
					Keywords = FrontMethod,
					Default = state.FrontByLine ? "Linea" : "Polisegmentos",
				});
				if (kw.IsCancel) return false;
				state.FrontByLine = kw.IsKeyword("Linea");
				break;
			}
		}

		s.Ui.WriteLine(state.Summary());
		return true;
	}
}
