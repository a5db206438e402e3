using System.Collections.Generic;
using System.Linq;

namespace JalteTia.Editor.Lots;

/// <summary>
/// How the label of a lot is composed on a layout: which kind of label is drawn, which lines
/// it carries, and how its number, area, perimeter and sides are written.
/// </summary>
public sealed partial record LotLabelStyle
{
    public const string Simple = "simples";
    public const string WithQuadra = "quadra";
    public const string Spelled = "extenso";
    public const string Circled = "circulo";
    public const string Complete = "completo";
    public const string NumberOnly = "numero";
    public const string Tagged = "ponta";
    public const string TaggedSquare = "ponta_quadrado";
    public const string QuadraDot = "ponto";
    public const string QuadraInitials = "sigla";

    /// <summary>
    /// The order here is the order Kinds reports them in. Parse also accepts only the kinds listed
    /// here.
    /// </summary>
    private static readonly System.Collections.Generic.IReadOnlyList<
            (string Kind, string Title, string Detail)> AllKinds =
    [
        (Simple, "Número (quadra na coluna)", "Lote 5 — o quarteirão vai na coluna do lado."),
        (WithQuadra, "Número + quadra", "Lote 5, Q. 4 — para quando a coluna não basta, num bairro grande."),
        (Spelled, "Número por extenso", "Lote cinco — para a planta que acompanha um texto, não para a de papel."),
        (Circled, "Quadro ponto", "Número dentro de um ponto, no sentido do Manual — a quadra na sigla ao lado, em caixa-alta; o geógrafo lê o ponto como o lote dele."),
        (Tagged, "Ponta + área + perímetro + ocupante", "O número na ponta da nota que aponta ao lote, em borco; o perímetro logo abaixo, quando couber. O resto fica de fora, de valor."),
        (TaggedSquare, "Quadro número + quadra", "Número e sigla da quadra no mesmo quadro, separados por traço — a sigla ao lado não aparece."),
        (Complete, "Completo", "Número, área, perímetro e ocupante, nessa ordem, uma linha por texto."),
        (NumberOnly, "Só o número", "Lote 5, sozinho — quando a quadra e o bairro já estão na legenda da ficha."),
    ];

    /// <summary>
    /// Every number on a label is formatted with this one culture, not the user's, so separators
    /// stay the same from machine to machine.
    /// </summary>
    private static readonly System.Globalization.CultureInfo LabelCulture =
        System.Globalization.CultureInfo.GetCultureInfo(LabelCultureName);

    /// <summary>The label kinds offered, in the order they are listed.</summary>
    public static System.Collections.Generic.IReadOnlyList<(string Kind, string Title, string Detail)> Kinds => AllKinds;

    /// <summary>Whether the number is drawn at the tip of the label.</summary>
    public bool NumberAtFront => Kind is Tagged or TaggedSquare;

    /// <summary>The label kind, one of the constants above.</summary>
    public string Kind { get; init; } = Simple;

    /// <summary>How the quarter's number is spelled next to the lot number.</summary>
    public string QuadraForm { get; init; } = LongQuadraForm;

    /// <summary>Whether the lot's area is written.</summary>
    public bool Area { get; init; } = true;

    /// <summary>
    /// Whether the perimeter line is written. The complete kind turns it on by default.
    /// </summary>
    public bool Perimeter { get; init; }

    /// <summary>
    /// Whether the quadra gets its own row. It is ignored by WithQuadra and NumberOnly.
    /// </summary>
    public bool Quadra { get; init; }

    /// <summary>
    /// Whether the occupant is written. It only takes effect on the complete kind.
    /// </summary>
    public bool Occupant { get; init; }

    /// <summary>Whether the area is written with the square sign.</summary>
    public bool SquareSign { get; init; } = true;

    /// <summary>Decimal places of the area.</summary>
    public int AreaDecimals { get; init; } = 2;

    /// <summary>The lot number padded to two places.</summary>
    public bool ZeroPad { get; init; } = true;

    /// <summary>The AutoCAD colour the number is drawn in.</summary>
    public int NumberColor { get; init; }

    /// <summary>The AutoCAD colour of the area and perimeter lines.</summary>
    public int AreaColor { get; init; }

    /// <summary>Whether the sides' lengths are written.</summary>
    public bool Sides { get; init; } = true;

    /// <summary>Decimal places of a side's length.</summary>
    public int SideDecimals { get; init; } = 2;

    /// <summary>Whether a side's length carries its unit.</summary>
    public bool SideUnit { get; init; }

    /// <summary>Kind → style; a kind that is not known falls back to the default.</summary>
    public static LotLabelStyle Of(string kind) => kind switch
    {
        WithQuadra => new LotLabelStyle { Kind = WithQuadra },
        Spelled => new LotLabelStyle { Kind = Spelled, Quadra = true },
        Circled => new LotLabelStyle { Kind = Circled },
        Tagged => new LotLabelStyle { Kind = Tagged },
        TaggedSquare => new LotLabelStyle { Kind = TaggedSquare },
        Complete => new LotLabelStyle { Kind = Complete, Perimeter = true },
        NumberOnly => new LotLabelStyle { Kind = NumberOnly, Area = false },
        _ => new LotLabelStyle()
    };

    /// <summary>The lot number as the label writes it, padded to two places under
    /// <see cref="ZeroPad"/>; text that is not a number is written trimmed.</summary>
    public string NumberText(string number)
    {
        // NumberStyles.None accepts digits only, with no sign, spaces or separators. So "7"
        // becomes "07" under ZeroPad, while " 7", "-3" or "12a" take the text path below.
        if (!int.TryParse(number, System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out var value))
        {
            // Text that is not a plain number is trimmed but otherwise kept, so lot numbers like
            // "12a" are written as given.
            return number.Trim();
        }

        // D2 pads but never cuts, so 7 gives "07" and 123 stays "123".
        return value.ToString(ZeroPad ? "D2" : "D", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>The area as the lot label writes it, rounded to <see cref="AreaDecimals"/>.</summary>
    public string AreaText(double squareMeters)
    {
        // Adding 0.0 turns a negative zero into a positive one, so a tiny negative area that
        // rounds to zero prints as zero without a minus sign.
        var rounded = System.Math.Round(squareMeters, AreaDecimals, System.MidpointRounding.AwayFromZero) + 0.0;
        // The format's decimals are clamped to 0..4, the same range Parse enforces. For example,
        // 1234.5 with two decimals gives "1,234.50" with separators taken from LabelCulture.
        return rounded.ToString(
                   "N" + System.Math.Clamp(AreaDecimals, 0, 4).ToString(System.Globalization.CultureInfo.InvariantCulture),
                   LabelCulture)
               + (SquareSign ? "m²" : "m2");
    }

    /// <summary>The perimeter as the lot label writes it.</summary>
    public string PerimeterText(double meters) =>
        "P=" + meters.ToString(PerimeterFormat, LabelCulture) + "m";

    /// <summary>One side's length as a lot label writes it, rounded to <see cref="SideDecimals"/>,
    /// plus the unit when <see cref="SideUnit"/> asks for it.</summary>
    public string SideText(double meters)
    {
        var rounded = System.Math.Round(meters, SideDecimals, System.MidpointRounding.AwayFromZero) + 0.0;
        // The side format allows at most three decimals, matching the clamp in Parse.
        return rounded.ToString(
                   "N" + System.Math.Clamp(SideDecimals, 0, 3).ToString(System.Globalization.CultureInfo.InvariantCulture),
                   LabelCulture)
               + (SideUnit ? "m" : string.Empty);
    }

    /// <summary>What the lot's own label is made of, in the order the writer draws it.
    ///
    /// <paramref name="quadra"/> is the quarter's number as the map carries it; a style that
    /// prints the quadra but has none writes the number alone.</summary>
    public System.Collections.Generic.IReadOnlyList<(LotTextKind Kind, string Text, bool Top)> Lines(
        string number, string quadra, double squareMeters, double perimeterMeters, string occupant)
    {
        var n = NumberText(number);
        var q = (quadra ?? string.Empty).Trim();
        var rows = new List<(LotTextKind, string, bool)>();

        // WithQuadra already writes the quadra inside the number line, and NumberOnly never shows
        // it, so neither gets a separate quadra row.
        var withQuadra = Quadra && q.Length > 0
                                && Kind != WithQuadra && Kind != NumberOnly;
        // For these kinds the quadra row comes before the number row. The order of rows is the
        // order the writer draws them.
        if (withQuadra && Kind is Simple or Circled or Tagged or TaggedSquare)
        {
            // Rows are (kind, text, top) tuples, and only the number row is top.
            rows.Add((LotTextKind.Quadra, "Q. " + q, false));
        }

        // The number row is the only one marked as top. A WithQuadra style with no quadra falls
        // through to the bare number.
        rows.Add((LotTextKind.Number, Kind switch
        {
            WithQuadra when q.Length > 0 => (QuadraForm == ShortQuadraForm ? "Q. " + q + " L. " : "Quadra " + q + ", L. ") + n,
            Spelled or Complete => "Lote " + n,
            _ => n
        }, true));
        // For the spelled and complete kinds the quadra row follows the number instead.
        if (withQuadra && Kind is Spelled or Complete)
        {
            rows.Add((LotTextKind.Quadra, "Q. " + q, false));
        }
        // NumberOnly stops here, so it never carries area, perimeter or occupant, even when those
        // flags are set by parsed JSON.
        if (Kind == NumberOnly)
        {
            return rows;
        }

        if (Area) rows.Add((LotTextKind.Area, AreaText(squareMeters), false));
        if (Perimeter) rows.Add((LotTextKind.Perimeter, PerimeterText(perimeterMeters), false));
        // The occupant is written only on the complete kind, and only when it is non-empty. A null
        // occupant is skipped rather than trimmed.
        if (Occupant && Kind == Complete && occupant is { Length: > 0 })
        {
            rows.Add((LotTextKind.Occupant, occupant.Trim(), false));
        }
        return rows;
    }

    /// <summary>
    /// Writes every property, so reading the result back with Parse gives the same values when they
    /// are already within Parse's ranges.
    /// </summary>
    public System.Text.Json.Nodes.JsonObject ToJson() => new()
    {
        [KindKey] = Kind,
        [QuadraFormKey] = QuadraForm,
        [AreaKey] = Area,
        [PerimeterKey] = Perimeter,
        [QuadraKey] = Quadra,
        [OccupantKey] = Occupant,
        [SquareSignKey] = SquareSign,
        [AreaDecimalsKey] = AreaDecimals,
        [ZeroPadKey] = ZeroPad,
        [NumberColorKey] = NumberColor,
        [AreaColorKey] = AreaColor,
        [SidesKey] = Sides,
        [SideDecimalsKey] = SideDecimals,
        [SideUnitKey] = SideUnit,
    };

    /// <summary>Null for anything that is not an object. A colour is clamped to 0..255 and a
    /// kind outside the table falls back to the default.</summary>
    public static LotLabelStyle Parse(System.Text.Json.Nodes.JsonNode node)
    {
        // A null node or any non-object node, such as an array or a scalar, yields null rather
        // than a default style.
        if (node is not System.Text.Json.Nodes.JsonObject o)
        {
            return null;
        }

        // A missing kind key casts to null and falls back to Simple.
        var kind = (string)o[KindKey] ?? Simple;
        return new LotLabelStyle
        {
            Kind = Kinds.Any(k => k.Kind == kind) ? kind : Simple,
            QuadraForm = (string)o[QuadraFormKey] == ShortQuadraForm ? ShortQuadraForm : LongQuadraForm,
            Area = (bool?)o[AreaKey] ?? true,
            Perimeter = (bool?)o[PerimeterKey] ?? false,
            Quadra = (bool?)o[QuadraKey] ?? false,
            Occupant = (bool?)o[OccupantKey] ?? false,
            SquareSign = (bool?)o[SquareSignKey] ?? true,
            AreaDecimals = System.Math.Clamp((int?)o[AreaDecimalsKey] ?? 2, 0, 4),
            ZeroPad = (bool?)o[ZeroPadKey] ?? true,
            NumberColor = System.Math.Clamp((int?)o[NumberColorKey] ?? 0, 0, 255),
            AreaColor = System.Math.Clamp((int?)o[AreaColorKey] ?? 0, 0, 255),
            Sides = (bool?)o[SidesKey] ?? true,
            SideDecimals = System.Math.Clamp((int?)o[SideDecimalsKey] ?? 2, 0, 3),
            SideUnit = (bool?)o[SideUnitKey] ?? false,
        };
    }
}
