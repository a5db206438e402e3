using JalteTia.Core.Entities;

namespace JalteTia.Core.Model;

/// <summary>
/// A named group of entities (the GROUP object). Members are an ordered list of entity references.
/// An anonymous group's name starts with '*'.
/// </summary>
public sealed class EntityGroup
{
    /// <summary>Creates an empty, selectable group.</summary>
    public EntityGroup(string name) { Name = name; Description = string.Empty; IsSelectable = true; }

    /// <summary>The group name; an anonymous group's name starts with '*'.</summary>
    public string Name { get; }

    /// <summary>The GROUP command's description text.</summary>
    public string Description { get; set; }

    /// <summary>Whether the group's members are selected together.</summary>
    public bool IsSelectable { get; set; }

    /// <summary>Whether the group carries no name of the user's.</summary>
    public bool IsAnonymous => Name.StartsWith('*');

    /// <summary>The member entities, in their order in the group.</summary>
    public List<Entity> Entities { get; } = [];
}
