namespace JalteTia.Editor.Lots;

public sealed partial record LotLabelStyle
{
    // The culture lot labels are written in (Brazilian Portuguese) and the perimeter number format.
    private const string LabelCultureName = "pt-BR";
    private const string PerimeterFormat = "0.00";

    // JSON keys and quadra forms of a stored style; no table holds them, so each is its own name.
    private const string AreaColorKey = nameof(AreaColorKey);
    private const string AreaDecimalsKey = nameof(AreaDecimalsKey);
    private const string AreaKey = nameof(AreaKey);
    private const string KindKey = nameof(KindKey);
    private const string LongQuadraForm = nameof(LongQuadraForm);
    private const string NumberColorKey = nameof(NumberColorKey);
    private const string OccupantKey = nameof(OccupantKey);
    private const string PerimeterKey = nameof(PerimeterKey);
    private const string QuadraFormKey = nameof(QuadraFormKey);
    private const string QuadraKey = nameof(QuadraKey);
    private const string ShortQuadraForm = nameof(ShortQuadraForm);
    private const string SideDecimalsKey = nameof(SideDecimalsKey);
    private const string SideUnitKey = nameof(SideUnitKey);
    private const string SidesKey = nameof(SidesKey);
    private const string SquareSignKey = nameof(SquareSignKey);
    private const string ZeroPadKey = nameof(ZeroPadKey);
}
