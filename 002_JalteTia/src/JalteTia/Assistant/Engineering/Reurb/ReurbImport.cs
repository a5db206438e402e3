using System.Collections.Generic;
using System.Linq;
namespace JalteTia.Assistant.Engineering.Reurb;
/// <summary>
/// Result of a planta import: an import report, never a live link.
/// <see cref="Items"/> carries one comparison per table/row the planta
/// declared — with no current value when the table/row doesn't exist yet
/// (<see cref="ReurbImportKind.New"/>) — and <see cref="Untouched"/> counts the
/// data items that declared nothing for their target table.
/// </summary>
/// <param name="Items">Every comparison worth reporting: the tables the planta
/// declared (new ones included) and their rows. Each table or row is a decision
/// the professional makes in the review panel.</param>
/// <param name="Untouched">Data items that declared no target — free text, no
/// table. They produce no proposal and aren't itemized: the remaining note for
/// the professional is the count.</param>
public sealed record ReurbImport(
	List<ReurbImportItem> Items,
	int Untouched)
{
	/// <summary>Number of items of a given kind.</summary>
	public int Count(ReurbImportKind kind)
	{
		// Each call scans every item, so Summary makes four full passes over Items, one per kind.
		// An empty list gives zero for every kind, and Summary then still prints all four counts.
		// Each item has one Kind, so it adds to exactly one count; new and changed tables are
		// never counted twice.
		return Items.Count(i => i.Kind == kind);
	}

	/// <summary>The proposals — new and changed items: what the UI lists and
	/// the panel applies.</summary>
	public IEnumerable<ReurbImportItem> Applicable => Items.Where(i => i.Kind is ReurbImportKind.New or ReurbImportKind.Changed);

	/// <summary>One-line summary for the chat reply and the audit trail —
	/// unchanged rows are dropped from every count but <c>idênticos</c>.</summary>
	public string Summary
		=> $"{ReurbText.Plain(Count(ReurbImportKind.New), "tabela nova", "tabelas novas")}, "
		 + $"{ReurbText.Plain(Count(ReurbImportKind.Changed), "tabela com dados a atualizar", "tabelas com dados a atualizar")}, "
		 + $"{ReurbText.Plain(Count(ReurbImportKind.Same), "tabela idêntica", "tabelas idênticas")}, "
		 + $"{ReurbText.Plain(Count(ReurbImportKind.Conflict), "conflito que precisa de decisão", "conflitos que precisam de decisão")}"
		 + (Untouched > 0 ? $" · {ReurbText.Plain(Untouched, "item sem tabela de planta", "itens sem tabela de planta")}" : string.Empty)
		 + ".";

	/// <summary>Portuguese label for a kind, as shown in the UI and the audit.</summary>
	public static string KindText(ReurbImportKind kind) => kind switch
	{
		ReurbImportKind.New      => "planta nova",
		ReurbImportKind.Changed  => "atualizar",
		ReurbImportKind.Conflict => "conflito",
		_                        => "igual",
	};

	/// <summary>Plain-text lines for the chat reply and the audit appendix,
	/// grouped by kind — everything but unchanged rows, which are the summary's count.</summary>
	public IEnumerable<string> Lines
		=> Items.Where(i => i.Kind != ReurbImportKind.Same)
				.OrderBy(i => i.Kind)
				.Select(i => $"{KindText(i.Kind)} · {i.Title} · {i.Text}");
}
