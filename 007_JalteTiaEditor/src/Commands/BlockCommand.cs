/*
 * Runs the interactive block-definition flow. It loops on the name prompt, validates the name and
 * asks for confirmation before redefining. It then takes a base point and a selection and clones
 * the selected entities in draw order. Inside one transaction it either adds a new definition or
 * replaces the existing one, then erases the originals. A cancel or an empty name ends the command
 * without changes, while an invalid name or a declined redefinition returns to the name prompt.
 */
namespace JalteTia.Editor.Commands;

using System.Threading.Tasks;

using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Editor.Input;

/// <summary>
/// <c>BLOCK</c>: define a reusable <see cref="BlockDefinition"/> from selected entities.
/// Interactive: block name → base point → entity selection → definition, erasing the selected originals.
/// </summary>
public sealed partial class BlockCommand : EditorCommand {
	/// <inheritdoc/>
	public override string Name => "BLOCK";

	/// <inheritdoc/>
	public override string LocalName => Strings.CmdBlock;

	/// <inheritdoc/>
	public override IReadOnlyList<string> Aliases => new[] { "BMAKE", Strings.CmdBlockMakeAlias };

	/// <inheritdoc/>
	public override string Description => Strings.CmdBlockDescription;

	/// <inheritdoc/>
	public override async Task RunAsync(EditorSession s) {
		var doc = s.Document;
		s.WriteLine(Strings.BlockPreamble);
		while(true) {
			var pr1 = await s.GetStringAsync(
				Strings.BlockNamePrompt,
				allowSpaces: false);
			if(pr1.IsCancel || pr1.Text.Length == 0) {
				return;
			}
			// Entering the bar keyword hands off to picking an external file; on success the name
			// prompt repeats, otherwise the command ends.
			if(pr1.Text == Strings.BlockBarLocalName) {
				if(await XrefCommand.PickXrefFileAsync(s)) {
					continue;
				}
				return;
			}

			var name = pr1.Text.Trim('"');
			var existing = doc.Blocks[name];
			// Names that fail validation, or that belong to a layout, anonymous or
			// external-reference block, are rejected and send the user back to the name prompt.
			if(!BlockSupport.Valid(name) || (existing is { IsLayout: true } or { IsAnonymous: true } or { IsXref: true })) {
				s.WriteLine(Strings.ErrBlockNameInvalid);
				continue;
			}

			if(existing is not null) {
				var pr0 = await s.GetKeywordAsync(new KeywordPrompt {
					Message = Strings.BlockRedefinePromptPre + existing.Name + Strings.BlockRedefinePromptPost,
					Keywords = RedefineKeywords,
					Default = Strings.KwNo
				});
				if(pr0.IsCancel) {
					return;
				}
				if(pr0.Keyword != Strings.KwYes) {
					continue;
				}
			}

			PromptResult pr2;
			while(true) {
				pr2 = await s.GetPointAsync(new PointPrompt {
					Message = Strings.BlockBasePointPrompt,
					Keywords = BasePointKeywords
				});
				if(pr2.IsCancel) {
					return;
				}

				// Any result that is neither OK nor cancel, such as a keyword, reports an error
				// and re-prompts until a point arrives.
				if(pr2.IsOk) {
					break;
				}

				s.WriteLine(Strings.ErrNoElementAtPickPoint);
			}
			var basePoint = pr2.Point;

			var picked = await ObjectSelector.SelectAsync(s);
			if(picked is null) {
				return;
			}
			// A selection that nests the block being redefined would make the definition contain
			// itself, so the command stops before any transaction starts.
			if(existing is not null && BlockSupport.Nests(picked, existing)) {
				s.WriteLine(Strings.ErrBlockSelfReference);
				s.WriteLine(Strings.ErrBlockNameUnused);
				return;
			}

			var pickedSet = new HashSet<Entity>(picked, ReferenceEqualityComparer.Instance);
			// Filtering the current space's draw order through the reference-equality set keeps
			// the contents in drawing order rather than selection order, and drops picked entities
			// not in the current space.
			var contents = doc.CurrentSpace.DrawOrder().Where(pickedSet.Contains).ToList();
			var copySources = contents.Select(e => CloneForDefinition(e, doc)).ToList();

			using var tr = s.StartTransaction(LocalName);
			if(existing is null) {
				var definition = new BlockDefinition(name) {
					BasePoint = basePoint,
					Units = doc.Settings.InsertionUnits
				};
				definition.Entities.AddRange(copySources);
				BlockSupport.AddRecorded(tr, doc.Blocks, definition);
			} else {
				BlockSupport.Replace(tr, existing, basePoint, copySources);
			}

			// The originals are erased in the same transaction that records the new or replaced
			// definition.
			tr.Erase(contents, null);

			tr.Commit();
			if(existing is not null) {
				s.WriteLine(
					Strings.CmdBlockRedefinedPre + existing.Name +
					Strings.CmdBlockRedefinedPost);
			}

			break;
		}
	}

	private static readonly KeywordList BasePointKeywords = KeywordList.Parse(Strings.KwsBlockBasePoint, Strings.KwsBlockBasePointGlobal);
	private static readonly KeywordList RedefineKeywords = KeywordList.Parse(Strings.KwsBlockRedefine, Strings.KwsBlockRedefineGlobal);

	/// <summary>
	/// Clone source content for a definition, giving each clone a fresh handle
	/// allocated from the current document.
	/// </summary>
	internal static Entity CloneForDefinition(Entity entity, Document currentDocument) {
		Entity clone = entity.Clone();
		// The fresh handle keeps each clone distinct from the handle of its source entity.
		clone.Handle = currentDocument.AllocateHandle();
		return clone;
	}
}
