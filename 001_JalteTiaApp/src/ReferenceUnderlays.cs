using JalteTia.Core.Entities;
using JalteTia.Core.Model;

namespace JalteTia.App;

/// <summary>A drawing's reference underlays (xref blocks) as read: how many, the layers they bring (named
/// "reference|layer"), and what the load dialog's choice does to them.</summary>
internal sealed class ReferenceUnderlays
{
    private readonly Document _document;
    private readonly List<BlockDefinition> _references;

    private ReferenceUnderlays(Document document)
    {
        _document = document;
        _references = document.Blocks.Where(block => block.IsXref).ToList();
    }

    public static ReferenceUnderlays Of(Document document) => new(document);

    public int Count => _references.Count;

    /// <summary>The layers that belong to a reference ("reference|layer").</summary>
    public IEnumerable<Layer> Layers => _document.Layers.Where(layer => layer.Name.Contains('|'));

    /// <summary>The set of references to resolve, starting with these underlays.</summary>
    public ReferenceSet Build() => new ReferenceSet().Add(_references);

    /// <summary>Applies the load choice: 0 keeps the references, any other drops the ones whose content is missing;
    /// clipping follows <paramref name="AutoXClip"/>.</summary>
    public void Apply(NamedCollection<BlockDefinition> blocks, XClipSettings clip, int menu, bool AutoXClip)
    {
        clip.Enabled = AutoXClip;
        if (menu == 0) return;
        foreach (var reference in _references.Where(reference => reference.Entities.Count == 0 && blocks.Contains(reference)))
            reference.IsXref = false;
    }
}

/// <summary>Reference blocks gathered from one or more block tables, by name.</summary>
internal sealed class ReferenceSet
{
    private readonly Dictionary<string, BlockDefinition> _blocks = new(StringComparer.OrdinalIgnoreCase);

    public IReadOnlyCollection<BlockDefinition> Blocks => _blocks.Values;

    public ReferenceSet Add(IEnumerable<BlockDefinition> blocks)
    {
        foreach (var block in blocks.Where(block => block.IsXref)) _blocks.TryAdd(block.Name, block);
        return this;
    }
}

/// <summary>The references that came without content: their blocks and names, and the names that can be checked.</summary>
internal sealed class UnresolvedReferences(IReadOnlyList<BlockDefinition> blocks)
{
    public IReadOnlyList<BlockDefinition> Blocks { get; } = blocks;
    public IReadOnlyList<string> Requested { get; } = blocks.Select(block => block.Name).ToList();
    public IReadOnlyList<string> RevitCheckable { get; } = [];
}

/// <summary>Finds the references that came without content and fills them from the drawings chosen for them.</summary>
internal static class ReferenceResolver
{
    public static UnresolvedReferences FindUnresolved(ReferenceSet references)
        => new(references.Blocks.Where(block => block.Entities.Count == 0).ToList());

    /// <summary>No alias table maps reference names to files yet.</summary>
    public static bool HasKnownAlias(IReadOnlyList<string> requested) => false;

    /// <summary>Fills each unresolved reference with a copy of the model space of the drawing decided for it;
    /// true when any was filled.</summary>
    public static bool Attach(Document document, UnresolvedReferences unresolved, bool browse, IReadOnlyDictionary<string, string> decisions)
    {
        bool attached = false;
        foreach (var block in unresolved.Blocks)
        {
            if (!decisions.TryGetValue(block.Name, out var path) || !File.Exists(path)) continue;
            var source = JalteTia.IO.DrawingFiles.Read(path);
            foreach (var entity in source.ModelSpace.Entities)
            {
                var copy = entity.Clone();
                copy.Handle = document.AllocateHandle();
                block.Entities.Add(copy);
            }
            attached = true;
        }
        return attached;
    }
}
