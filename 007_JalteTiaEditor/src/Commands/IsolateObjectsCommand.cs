using JalteTia.Core.Entities;

namespace JalteTia.Editor.Commands;

/// <summary>ISOLATEOBJECTS — hides every object in the current space except the chosen one(s),
/// by adding them to the document's isolation-hidden set
/// (<see cref="JalteTia.Core.Model.Document.IsolationHidden"/>); objects hidden before stay hidden.</summary>
public sealed class IsolateObjectsCommand : EditorCommand
{
	public override string Name => "ISOLATEOBJECTS";
	public override string LocalName => "ISOLATEOBJECTS";
	public override string Description => "Hides all objects in the drawing except the ones you pick.";
	public override async Task RunAsync(EditorSession s)
	{
		var picked = await ObjectSelector.SelectAsync(s, new SelectionOptions { AllowLockedLayers = true });
		if (picked.Entities is { Count: > 0 } ent)
		{
			// Reference equality keeps exactly the picked instances, even if entity types override
			// equality.
			var keep = new HashSet<Entity>(ent, System.Collections.Generic.ReferenceEqualityComparer.Instance);
			// Objects hidden earlier are appended so isolating never reveals them; the picked
			// objects themselves stay visible only if they were not already hidden.
			var newHidden = s.Document.CurrentSpace.Entities.Where(b => !keep.Contains(b)).Concat(s.Document.IsolationHidden).ToList();
			s.Document.SetIsolationHidden(newHidden);
			s.WriteLine($"{ent.Count} object(s) stay visible.");
		}
	}
}

/// <summary>HIDEOBJECTS: add the selection to the isolate-hidden set, leaving every other
/// isolate-hidden object hidden too.</summary>
public sealed class HideObjectsCommand : EditorCommand
{
	public override string Name => "HIDEOBJECTS";
	public override string LocalName => "HIDEOBJECTS";
	public override string Description => "Hides the objects you pick, leaving the rest of the drawing visible.";
	public override async Task RunAsync(EditorSession s)
	{
		var picked = await ObjectSelector.SelectAsync(s, new SelectionOptions { AllowLockedLayers = true });
		if (picked.Entities is { Count: > 0 } ent)
		{
			// The new hidden set is the old one plus the selection; picking an already hidden
			// object can add it twice.
			s.Document.SetIsolationHidden(s.Document.IsolationHidden.Concat(ent).ToList());
			s.WriteLine($"{ent.Count} object(s) now hidden.");
		}
	}
}
