/*
 * Reads the document's attribute display setting, asks for a new one from three keywords, and
 * writes the choice inside an undoable transaction. A separate helper first imports a source
 * document as a block into a scratch document so the block can be looked at. Apply then imports
 * the source into the target document. It either adds a new named block or, if the name is already
 * used, refills the existing block.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using JalteTia.Core.Entities;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Editor.Input;

namespace JalteTia.Editor.Commands;

/// <summary>
/// BXATTDISP command — sets the global attribute visibility mode.
/// </summary>
public sealed class AttdispCommand : EditorCommand
{
	public override string Name => "BXATTDISP";
	public override string LocalName => "BXATTDISP";
	public override string Description => "Set global attribute visibility";

	private static readonly KeywordList Modes = KeywordList.Parse("N/A/U", "N/A/U");

	public override async Task RunAsync(EditorSession session)
	{
		var settings = session.Document.Settings;
		// The old mode is kept so the undo action can restore it.
		var mode = settings.AttributeDisplay;

		(string def, string disp) = mode switch
		{
			AttributeDisplay.Off => ("N", "N"),
			AttributeDisplay.On => ("A", "A"),
			_ => ("U", "U"),
		};

		var prompt = await session.GetKeywordAsync(new KeywordPrompt
		{
			Message = string.Concat(string.Empty, disp, ">:"),
			Keywords = Modes,
			Default = def,
		});
		if (prompt.IsCancel) return;

		// Any keyword other than A or N, including U, maps to Normal.
		var newMode = prompt.Keyword switch
		{
			"A" => AttributeDisplay.On,
			"N" => AttributeDisplay.Off,
			_ => AttributeDisplay.Normal,
		};

		using var tr = session.StartTransaction(this.LocalName);
		settings.AttributeDisplay = newMode;
		// The setting was already changed on the line above, so this call only records the undo
		// and redo pair.
		tr.Record(() => settings.AttributeDisplay = mode, () => settings.AttributeDisplay = newMode, true);
		tr.Commit();

		session.WriteLine("Done.");
	}
}

#region Block commands

public sealed class PendingBlockImport
{
	private readonly Document _currentDoc;
	private readonly Document _sourceDoc;
	private readonly string _name;
	private BlockDefinition _block;
	private readonly Document _scratchDoc = new();

	internal PendingBlockImport(Document target, Document source, string name)
	{
		_currentDoc = target;
		_sourceDoc = source;
		_name = name;
		// The import goes into the scratch document, so Block is available before Apply and the
		// target document is left unchanged.
		Block = DrawingExtractor.ImportAsBlock(_scratchDoc, source, name);
	}

	public string Name => _name;

	public BlockDefinition Block
	{
		get => _block;
		private set => _block = value;
	}

	internal BlockDefinition Apply(Transaction transaction)
	{
		var existing = _currentDoc.Blocks[Name];
		var importedBlock = BlockSupport.RecordTableAdditions(transaction, _currentDoc, () =>
			DrawingExtractor.ImportAsBlock(_currentDoc, _sourceDoc, existing != null ? "*" : Name));
		if (existing != null)
		{
			BlockSupport.AddRecorded(transaction, _currentDoc.Blocks, importedBlock);
			// The existing definition keeps its identity and gets the imported base point and
			// entities, so the caller receives the existing block.
			BlockSupport.Replace(transaction, existing, importedBlock.BasePoint, importedBlock.Entities.ToList());
			existing.Units = importedBlock.Units;
			importedBlock = existing;
		}
		Block = importedBlock;
		return importedBlock;
	}
}

#endregion
