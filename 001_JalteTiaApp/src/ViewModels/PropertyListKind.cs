namespace JalteTia.App.ViewModels;

/// <summary>What a property row's value list holds, and so how its items are drawn
/// (see <see cref="PropertySamples.KindOf"/>).</summary>
public enum PropertyListKind
{
    Plain,
    Color,
    Layer,
    LineType,
    LineWeight,
    File,
}
