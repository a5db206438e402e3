using JalteTia.Core.Model;

namespace JalteTia.Rendering;

/// <summary>
/// The skip aggregate for one entity pass: the entity's effective layer, that layer's cached parent
/// chain, and the minimum display scale (0 = always). Value-equal so it can key a batch under one
/// uniform skip.
/// </summary>
public readonly record struct VisibilityKey(Layer EffectiveLayer, Layer[] Ancestors, double MinScale = 0)
{
    /// <summary>The display-scale half of the skip rule: 0 = visible at every scale.</summary>
    public bool ShownAt(double scale) => MinScale <= 0 || scale >= MinScale;

    /// <summary>The per-layer visibility part: the effective layer is visible and no ancestor is frozen.</summary>
    public bool IsVisible
    {
        get
        {
            // Only the effective layer's own visible flag is checked here; ancestors are tested
            // for freeze alone.
            if (!EffectiveLayer.IsVisible)
            {
                return false;
            }
            // Ancestors must be non-null, since foreach over a null array throws; an empty array
            // adds no parent restriction.
            foreach (Layer ancestor in Ancestors)
            {
                if (ancestor.IsFrozen)
                {
                    return false;
                }
            }
            return true;
        }
    }

    /// <summary>
    /// <see cref="IsVisible"/> plus the active viewport's frozen set: false if the effective layer or any
    /// ancestor is in <paramref name="viewportFrozen"/>. A null or empty set adds no restriction.
    /// </summary>
    public bool IsVisibleIn(System.Collections.Generic.IReadOnlySet<Layer> viewportFrozen)
    {
        if (!IsVisible)
        {
            return false;
        }
        // The viewport set can only hide more, so the base check runs first and an absent set ends
        // the test here.
        if (viewportFrozen == null || viewportFrozen.Count == 0)
        {
            return true;
        }
        if (viewportFrozen.Contains(EffectiveLayer))
        {
            return false;
        }
        foreach (Layer ancestor in Ancestors)
        {
            if (viewportFrozen.Contains(ancestor))
            {
                return false;
            }
        }
        return true;
    }
}
