using JalteTia.Core.Entities;

namespace JalteTia.Editor;

/// <summary>One find hit: the text, multiline text or block reference it lies in, the attribute when
/// it is an attribute value, and the text searched.</summary>
public sealed record TextMatch(Entity Entity, AttributeReference? Attribute, string Value)
{
    /// <summary>What holds the hit, for listing.</summary>
    public string Kind => Attribute is not null ? nameof(AttributeReference) : Entity.DisplayName;
}
