/*
 * Holds one layout's settings (name, handle, tab order, page setup, limits) together with the
 * block definition whose entities it draws from, and derives all viewport queries from that
 * block's PaperViewport entities. PaperView is the first viewport flagged IsPaperView, and
 * Viewports are all the others. DefaultViewport prefers LastViewport when CanActivate accepts it
 * and otherwise takes the first activatable viewport. Each viewport query reads Block.Entities, so
 * Block must be non-null before any of them runs.
 */
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;

namespace JalteTia.Core.Model;

public sealed class Layout
{
    public const string ModelName = "Model";

    private string _name;
    string _loadedName;
    ulong _handle;
    int _tabOrder;
    private BlockDefinition _block;

    private PageSetup _page = PageSetup.Default();
    private Vector3d _limitsMin, _limitsMax;
    /// <summary>
    /// Starts true for every new layout.
    /// </summary>
    private bool _paperSpaceLineTypeScale = true;
    private PaperViewport _lastViewport;

    public Layout(string name, BlockDefinition block)
    {
        Name = name;
        Block = block;
    }

    public string Name
    {
        get =>
            _name;
        set =>
            _name = value;
    }

    public string LoadedName
    {
        get =>
            _loadedName;
        set =>
            _loadedName = value;
    }

    public ulong Handle
    {
        get =>
            _handle;
        set =>
            _handle = value;
    }

    public int TabOrder
    {
        get =>
            _tabOrder;
        set =>
            _tabOrder = value;
    }

    public BlockDefinition Block
    {
        get =>
            _block;
        set =>
            _block = value;
    }

    public PageSetup Page
    {
        get =>
            _page;
        set =>
            _page = value;
    }

    public Vector3d LimitsMin
    {
        get =>
            _limitsMin;
        set =>
            _limitsMin = value;
    }

    public Vector3d LimitsMax
    {
        get =>
            _limitsMax;
        set =>
            _limitsMax = value;
    }

    public bool PaperSpaceLineTypeScale
    {
        get =>
            _paperSpaceLineTypeScale;
        set =>
            _paperSpaceLineTypeScale = value;
    }

    public PaperViewport PaperView =>
        Block.Entities.OfType<PaperViewport>()
             .FirstOrDefault(static c =>
                                 c.IsPaperView);

    public IEnumerable<PaperViewport> Viewports =>
        Block.Entities.OfType<PaperViewport>()
             .Where(static c =>
                        !c.IsPaperView);

    public PaperViewport LastViewport
    {
        get =>
            _lastViewport;
        set =>
            _lastViewport = value;
    }

    /// <summary>
    /// Rejects the paper view itself, viewports that are off, have a zero or negative width, height
    /// or view height, and viewports not among this layout's block entities, so a LastViewport left
    /// over from another block is never chosen.
    /// </summary>
    public bool CanActivate(PaperViewport vp) =>
        !vp.IsPaperView && vp.IsOn && vp.Width > 0 && vp.Height > 0 && vp.ViewHeight > 0 && Block.Entities.Contains(vp);

    /// <summary>
    /// Null when LastViewport is unset or rejected and no other viewport passes CanActivate.
    /// </summary>
    public PaperViewport DefaultViewport =>
        LastViewport is { } last && CanActivate(last)
            ? last
            : Viewports.FirstOrDefault(CanActivate);

    /// <summary>
    /// Takes one above the highest Id, counting the paper view too: Ids 1 and 4 give 5. With no
    /// viewports, DefaultIfEmpty(1) makes the result 2.
    /// </summary>
    public int NextViewportId() =>
        Block.Entities.OfType<PaperViewport>()
             .Select(static c =>
                         c.Id)
             .DefaultIfEmpty(1)
             .Max() +
        1;

    public override string ToString() =>
        Name;
}
