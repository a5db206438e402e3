using JalteTia.Core.Colors;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;

namespace JalteTia.Core.Model;

/// <summary>Cor resolvida de uma entidade do modelo</summary>
/// <param name="Layer">Camada da entidade, se ela usa a cor dessa camada</param>
/// <param name="Fixed">Cor própria da entidade (código 62), usada quando <paramref name="Layer"/> é nulo</param>
public readonly record struct ResolvedColor(Layer? Layer, CadColor Fixed)
{
    /// <summary>
    /// Keeps the layer rather than copying its colour, so Current follows later changes to that
    /// layer.
    /// </summary>
    public static ResolvedColor FromLayer(Layer layer) => new(layer, default);

    /// <summary>
    /// A null Layer is what makes Current return this colour.
    /// </summary>
    public static ResolvedColor FromColor(CadColor color) => new(null, color);

    /// <summary>Cor efetiva, já resolvida pela camada</summary>
    public CadColor Current => Layer?.Color ?? Fixed;

    /// <summary>Cor alternativa mostrada por <see cref="Shown"/>; nula quando não há.</summary>
    public CadColor? View { get; init; }

    /// <summary><see cref="View"/> quando preenchida e <paramref name="view"/> é verdadeiro; senão a própria.</summary>
    public ResolvedColor Shown(bool view)
    {
        // Clearing Layer makes the alternate colour win over the layer's; clearing View stops it
        // being applied twice.
        if (view && View is { } seen) return this with { Layer = null, Fixed = seen, View = null };
        return this;
    }

    /// <summary>Camada cuja transparência a entidade usa, se essa transparência é por camada</summary>
    public Layer? TransparencyLayer { get; init; }

    /// <summary>Transparência propria da entidade (código 440), usada quando <see cref="TransparencyLayer"/> é nulo</summary>
    public int FixedTransparency { get; init; }

    /// <summary>Porcentagem de transparência efetiva. 0 opaco, 100 invisível.</summary>
    public int Transparency => TransparencyLayer?.Transparency ?? FixedTransparency;

    /// <summary>Alfa de desenho dada a transparência, normalizado em 0 a 90 % como no AutoCAD</summary>
    public byte Alpha(byte alpha = 255)
        => Transparency <= 0 ? alpha : (byte)Math.Round(alpha * (100 - Math.Clamp(Transparency, 0, 90)) / 100.0);
}

/// <summary>
/// Uma entidade dentro de uma árvore de blocos, já com as transformações e os atributos acumulados da raiz.
/// </summary>
/// <param name="Transform">Da coordenada local da entidade pro espaço da raiz.</param>
/// <param name="AncestorLayers">Camadas dos INSERT por onde a entidade passou, do mais externo ao mais interno.</param>
public readonly record struct EntityContext(
    Matrix3d Transform,
    Layer EffectiveLayer,
    Layer[] AncestorLayers,
    ResolvedColor Color,
    string LineTypeName,
    LineWeight LineWeight,
    Entity Root,
    int Depth)
{
    /// <summary>A entidade ou algum INSERT por onde ela veio está numa camada congelada.</summary>
    public bool IsFrozen
    {
        // Walks the whole insert chain: a freeze on any enclosing INSERT layer hides the entity
        // too.
        get
        {
            // The entity's own layer is the cheapest test and the most common hit, so it goes
            // first.
            if (EffectiveLayer.IsFrozen) return true;
            // Only freeze is inherited from ancestors; IsVisible checks on/off on the effective
            // layer alone.
            foreach (var c in AncestorLayers) if (c.IsFrozen) return true;
            return false;
        }
    }

    /// <summary>Ligada e fora do freeze.</summary>
    public bool IsVisible => EffectiveLayer.IsOn && !IsFrozen;
}
