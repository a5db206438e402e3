using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using Localization;
using JalteTia.Assistant.Mcp;
using JalteTia.Core.Colors;
using JalteTia.Core.Entities;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Editor;

namespace JalteTia.Assistant.Engineering;

/// <summary>
/// Os estilos de texto oficiais da planta (<c>TEXTOSPLANTA</c>).
/// </summary>
public static class GeoTextStyles
{
    /// <summary>Separate the parts of a style or table signature, and the items of one part.</summary>
    public const string Sep = "|", Sec = ";";

    /// <summary>Nome do desfazer.</summary>
    public const string UndoName = "TEXTOSPLANTA";

    /// <summary>
    /// Backing store for User; null means no user settings, so Complete(User) falls back to the
    /// factory specs for every kind.
    /// </summary>
    private static IReadOnlyList<GeoTextSpec>? userSpecs;

    /// <summary>Todos os tipos de texto, na ordem do <see cref="GeoTextKind"/>.</summary>
    public static IReadOnlyList<GeoTextKind> Kinds { get; } = Enum.GetValues<GeoTextKind>();

    /// <summary>Fonte de fabrica.</summary>
    public static IReadOnlyList<GeoTextSpec> Factory { get; } = new[]
    {
        new GeoTextSpec(GeoTextKind.Vertice, StringTable.ajs(), 2.0, 1.0, false, false, StringTable.os()),
        new GeoTextSpec(GeoTextKind.ConfrontanteTitulo, StringTable.ajs(), 2.4, 1.0, true, false,
                        StringTable.os()),
        new GeoTextSpec(GeoTextKind.Confrontante, StringTable.ajs(), 2.0, 1.0, false, false,
                        StringTable.os()),
        new GeoTextSpec(GeoTextKind.Imovel, StringTable.ajs(), 2.0, 1.0, false, false, StringTable.os()),
        new GeoTextSpec(GeoTextKind.Quadro, StringTable.ajs(), 1.8, 1.0, false, false, StringTable.os()),
        new GeoTextSpec(GeoTextKind.Carimbo, string.Empty, 2.0, 1.0, false, false, StringTable.os()),
        new GeoTextSpec(GeoTextKind.Malha, StringTable.ajs(), 1.8, 1.0, false, false, StringTable.os()),
    };

    /// <summary>Fonte do usuario (a tela de opcoes). <see langword="null"/> = nao configurada.</summary>
    public static IReadOnlyList<GeoTextSpec>? User
    {
        get => userSpecs;
        set => userSpecs = value;
    }

    /// <summary>
    /// Le a fonte gravada (completando o que faltar com a de fabrica).
    /// </summary>
    /// <param name="json">O JSON guardado, ou vazio/invalido.</param>
    public static IReadOnlyList<GeoTextSpec>? FromSettings(string? json)
    {
        // Empty or blank settings mean "not configured", which is null and not an empty list, so
        // callers fall back to the factory specs.
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }
        try
        {
            // Only a JSON array is accepted; entries that FromJson rejects are dropped and
            // Complete fills their kinds from the factory specs. Any other root yields null.
            return JsonNode.Parse(json) is not JsonArray array
                ? null
                : Complete(array.Select(GeoTextSpec.FromJson).OfType<GeoTextSpec>().ToList());
        }
        catch (System.Text.Json.JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Serializa a fonte DO USUARIO (JSON) para o registro.
    /// </summary>
    /// <remarks>
    /// Grava <b>so</b> quando difere da de fabrica: sem alteracao o registro
    /// segue vazio.
    /// </remarks>
    /// <param name="specs">Os tipos (completos) da tela.</param>
    public static string? ToSettings(
        IReadOnlyList<GeoTextSpec> specs)
    {
        // The list is completed first, so a list that only lacks kinds still compares equal to
        // Factory and stores nothing.
        var complete = Complete(specs);
        // SequenceEqual relies on GeoTextSpec equality; a list identical to the factory specs
        // returns null, so the registry stays empty.
        return complete.SequenceEqual(Factory)
            ? null
            : new JsonArray(complete.Select(s => s.ToJson()).ToArray())
                .ToJsonString();
    }

    /// <summary>Nome do estilo de um tipo.</summary>
    public static string NameOf(GeoTextKind kind) => kind switch
    {
        GeoTextKind.Vertice => StringTable.atg(),
        GeoTextKind.ConfrontanteTitulo => StringTable.Bxp(),
        GeoTextKind.Confrontante => StringTable.BxQ(),
        GeoTextKind.Imovel => StringTable.Bxq(),
        GeoTextKind.Quadro => StringTable.BjE(),
        GeoTextKind.Carimbo => StringTable.aTV(),
        _ => StringTable.BxR(),
    };

    /// <summary>Nome do tipo, como mostrado na janela de opcoes.</summary>
    public static string Label(GeoTextKind kind) => kind switch
    {
        GeoTextKind.Vertice => StringTable.atI(),
        GeoTextKind.ConfrontanteTitulo => StringTable.Bxr(),
        GeoTextKind.Confrontante => StringTable.BxS(),
        GeoTextKind.Imovel => StringTable.Bnn(),
        GeoTextKind.Quadro => StringTable.BJZ(),
        GeoTextKind.Carimbo => StringTable.Bxs(),
        _ => StringTable.Bqw(),
    };

    /// <summary>Chave textual do tipo (na TAG do proprio texto).</summary>
    public static string KeyOf(GeoTextKind kind) => kind switch
    {
        GeoTextKind.Vertice => StringTable.XE(),
        GeoTextKind.ConfrontanteTitulo => StringTable.BxT(),
        GeoTextKind.Confrontante => StringTable.MF(),
        GeoTextKind.Imovel => StringTable.ll(),
        GeoTextKind.Quadro => StringTable.oO(),
        GeoTextKind.Carimbo => StringTable.Blr(),
        _ => StringTable.all(),
    };

    /// <summary>Tipo de um texto pela TAG dele (ou <see langword="null"/>).</summary>
    public static GeoTextKind? KindOf(string? text)
    {
        // Normalising case, hyphens and spaces lets "Confrontante-Titulo", "confrontante titulo"
        // and "confrontante_titulo" match the same key.
        var tag = (text ?? string.Empty).Trim().ToLowerInvariant()
            .Replace('-', '_').Replace(' ', '_');
        // The cut below always drops four characters, so this prefix must stay four characters
        // long after normalisation.
        if (tag.StartsWith(StringTable.Bxt(), StringComparison.Ordinal))
        {
            tag = tag[4..];
        }
        // The arms are tried in order and the first match wins, so a tag listed under two kinds
        // goes to the earlier one. Unknown tags give null.
        return tag switch
        {
            _ when OneOf(tag, StringTable.XE(), StringTable.BxU(), StringTable.BMC(), StringTable.lX(),
                         StringTable.rW(), StringTable.adf())
            => GeoTextKind.Vertice,
            _ when OneOf(tag, StringTable.Qj(), StringTable.BxT(), StringTable.Bxu())
            => GeoTextKind.ConfrontanteTitulo,
            _ when OneOf(tag, StringTable.YP(), StringTable.MF(), StringTable.lx(), StringTable.adx(),
                         StringTable.BSm())
            => GeoTextKind.Confrontante,
            _ when OneOf(tag, StringTable.ll(), StringTable.BxV(), StringTable.aiB(), StringTable.Bos())
            => GeoTextKind.Imovel,
            _ when OneOf(tag, StringTable.oO(), StringTable.Bxv(), StringTable.GetString1045())
            => GeoTextKind.Quadro,
            _ when OneOf(tag, StringTable.Blr()) => GeoTextKind.Carimbo,
            _ when OneOf(tag, StringTable.all(), StringTable.aRt(), StringTable.aqL()) => GeoTextKind.Malha,
            _ => null,
        };
    }

    /// <summary>
    /// Matching is ordinal and exact, which is why KindOf lowercases the tag beforehand.
    /// </summary>
    private static bool OneOf(string value, params string[] options) => options.Contains(value);

    /// <summary>A fonte de FABRICA de um tipo (<see cref="Factory"/>).</summary>
    public static GeoTextSpec FactoryOf(GeoTextKind kind) =>
        Factory.First(s => s.Kind == kind);

    /// <summary>Completa uma lista -- com o que faltar, de fabrica.</summary>
    public static IReadOnlyList<GeoTextSpec> Complete(IReadOnlyList<GeoTextSpec>? specs)
    {
        // The result always has one entry per kind, in Kinds order, whatever order or duplicates
        // the input has.
        List<GeoTextSpec> result = [];
        // LastOrDefault lets a later entry for the same kind override an earlier one. A null list
        // or a missing kind takes the factory spec.
        result.AddRange(Kinds.Select(kind =>
            specs?.LastOrDefault(s => s.Kind == kind) ?? FactoryOf(kind)));
        return result;
    }

    /// <summary>
    /// A fonte valida para <paramref name="d"/>: a dos textos ja carimbados na
    /// planta ou, sem ela, a do usuario completada com a de fabrica.
    /// </summary>
    public static IReadOnlyList<GeoTextSpec> Of(Document d)
    {
        // Os textos JA CARIMBADOS trazem a fonte DELES.
        foreach (var c in GeoGlebas.Polylines(d))
        {
            // Only polylines with at least three vertices and a stamp count. The first stamp that
            // parses to a non-empty list wins, so that drawing's styles take priority over the
            // user settings.
            if (c.Vertices.Count >= 3 && c.GetAppData(StringTable.BkT()) is { } stamp &&
                Stamped(stamp) is { Count: > 0 } fromStamp)
            {
                return fromStamp;
            }
        }
        // With no usable stamp, the user settings apply, completed per kind from the factory
        // specs.
        return Complete(User);
    }

    /// <summary>
    /// Keyed on the string instance: entries are dropped once the stamp string is collected, and an
    /// equal string in a new instance is parsed again.
    /// </summary>
    private static readonly ConditionalWeakTable<string, IReadOnlyList<GeoTextSpec>> stampCache = new();

    private static IReadOnlyList<GeoTextSpec>? Stamped(string stamp)
    {
        // An empty cached list marks a stamp already found unusable, so it is not parsed again.
        if (stampCache.TryGetValue(stamp, out var hit))
        {
            return hit.Count == 0 ? null : hit;
        }
        // The empty array doubles as the "unusable" marker stored in the cache.
        IReadOnlyList<GeoTextSpec> parsed = Array.Empty<GeoTextSpec>();
        try
        {
            if (JsonNode.Parse(stamp) is JsonObject obj &&
                obj[StringTable.EK()] is JsonArray specs)
            {
                // Partial stamps are allowed: missing kinds are completed from the factory specs,
                // not from the user settings.
                var list = specs.Select(GeoTextSpec.FromJson).OfType<GeoTextSpec>().ToList();
                if (list is { Count: > 0 })
                {
                    parsed = Complete(list);
                }
            }
        }
        catch (System.Text.Json.JsonException)
        {
        }
        // Failures are cached as well, as the empty list, so a bad stamp is parsed once per string
        // instance.
        stampCache.AddOrUpdate(stamp, parsed);
        return parsed.Count == 0 ? null : parsed;
    }

    /// <summary>A fonte de um tipo no documento (<see cref="Of"/>).</summary>
    public static GeoTextSpec Spec(Document d, GeoTextKind kind) =>
        Of(d).First(s => s.Kind == kind);

    /// <summary>
    /// Razao entre a altura do tipo no documento e a altura de fabrica.
    /// </summary>
    public static double Ratio(Document d, GeoTextKind kind) =>
        Spec(d, kind).HeightMm / FactoryOf(kind).HeightMm;

    /// <summary>
    /// A cor do tipo como <see cref="CadColor"/>, ou <see langword="null"/> (BYLAYER).
    /// </summary>
    public static CadColor? ColorOf(GeoTextSpec spec)
    {
        // A blank colour means BYLAYER. An unparseable colour also falls back to BYLAYER here
        // instead of failing.
        if (spec.Color.Trim().Length == 0)
        {
            return null;
        }
        try
        {
            return ToolArgs.ParseColor(spec.Color);
        }
        catch (ToolArgumentException)
        {
            return null;
        }
    }

    /// <summary>Assinatura do estilo de um tipo (JSON), para comparar entre documentos.</summary>
    public static string Signature(Document d, GeoTextKind kind) =>
        Spec(d, kind).ToJson().ToJsonString();

    /// <summary>O estilo do tipo no documento -- criando/atualizando.</summary>
    public static TextStyle Style(Document d, Transaction? tr, GeoTextKind kind,
                                  string? family = null)
    {
        // The spec comes from Of, so a stamped drawing takes precedence over the user settings.
        var spec = Spec(d, kind);
        var name = NameOf(kind);
        // The style is looked up by its fixed kind name, so renaming a style in the drawing
        // detaches it and a new one is created.
        var style = d.TextStyles[name];
        if (style is null)
        {
            var created = new TextStyle(name);
            Apply(created, spec, family);
            d.TextStyles.Add(created);
            // The undo actions reuse the same instance, so a redo adds back the same object the
            // drawing had.
            tr?.Record(() => d.TextStyles.Remove(created), () => d.TextStyles.Add(created));
            return created;
        }
        // Only a real difference is applied and recorded, which keeps an unchanged style out of
        // the undo history.
        if (Differs(style, spec, family))
        {
            // Snapshots go into separate copies because the live style object is mutated in place.
            // Undo and redo copy the snapshots back into it.
            var before = new TextStyle(name);
            before.CopyFrom(style);
            Apply(style, spec, family);
            var after = new TextStyle(name);
            after.CopyFrom(style);
            tr?.Record(() => style.CopyFrom(before), () => style.CopyFrom(after));
        }
        return style;
    }

    /// <summary>
    /// O estilo NEGRITO correspondente a um estilo normal &mdash; uma COPIA,
    /// com o seu proprio nome.
    /// </summary>
    /// <remarks>
    /// O estilo normal NAO eh tocado: cria ou atualiza apenas a copia negrito.
    /// </remarks>
    public static TextStyle BoldOf(Document d, Transaction? tr, TextStyle style)
    {
        // A style that is already bold is its own bold version; no copy is made.
        if (style.Bold)
        {
            return style;
        }
        // The copy's name is the normal name plus a fixed suffix, so each normal style has at most
        // one bold partner.
        var name = style.Name + StringTable.BxW();
        var created = new TextStyle(name);
        created.CopyFrom(style);
        created.Bold = true;
        var existing = d.TextStyles[name];
        if (existing is null)
        {
            d.TextStyles.Add(created);
            tr?.Record(() => d.TextStyles.Remove(created), () => d.TextStyles.Add(created));
            return created;
        }
        // Height is not compared. Bold is checked as "must be true", since the copy is always
        // bold.
        if (!string.Equals(existing.TrueTypeFamily, created.TrueTypeFamily,
                           StringComparison.OrdinalIgnoreCase) ||
            Math.Abs(existing.WidthFactor - created.WidthFactor) > 1e-9 ||
            !existing.Bold || existing.Italic != created.Italic ||
            !string.Equals(existing.FontFile, created.FontFile,
                           StringComparison.OrdinalIgnoreCase))
        {
            var before = new TextStyle(name);
            before.CopyFrom(existing);
            existing.CopyFrom(created);
            var after = new TextStyle(name);
            after.CopyFrom(existing);
            tr?.Record(() => existing.CopyFrom(before), () => existing.CopyFrom(after));
        }
        return existing;
    }

    /// <summary>
    /// Uma COPIA desligada do estilo do tipo (mesma fonte, largura e peso).
    /// </summary>
    /// <remarks>
    /// Nao LE o estilo do documento nem o grava nele.
    /// </remarks>
    public static TextStyle Detached(Document d, GeoTextKind kind, string? family = null)
    {
        // Built only from the spec; the drawing's TextStyles table is neither read nor changed.
        var spec = Spec(d, kind);
        var style = new TextStyle(NameOf(kind));
        Apply(style, spec, family);
        return style;
    }

    /// <summary>
    /// Garante os estilos dos tipos no documento (o <see cref="GeoTextKind.Carimbo"/>
    /// sem fonte definida so quando ainda nao tem estilo).
    /// </summary>
    public static void EnsureAll(Document d, Transaction? tr)
    {
        foreach (var kind in Kinds)
        {
            // A Carimbo with an empty font keeps whatever style it already has. Only when the
            // style is missing does Style create one using the fallback font.
            if (kind == GeoTextKind.Carimbo && Spec(d, kind).Font.Length <= 0 &&
                d.TextStyles[NameOf(kind)] is not null)
            {
                continue;
            }
            Style(d, tr, kind);
        }
    }

    /// <summary>A LARGURA EFETIVA do estilo (1 quando <see cref="TextStyle.WidthFactor"/> nao eh positivo).</summary>
    public static double WidthOf(TextStyle style) =>
        style.WidthFactor > 0 ? style.WidthFactor : 1.0;

    /// <summary>Nome da fonte TrueType de um tipo (ou a de fabrica).</summary>
    private static string FontOf(GeoTextSpec f, string? family) =>
        f.Font.Trim().Length > 0 ? f.Font.Trim()
        : (family ?? string.Empty).Trim().Length > 0 ? family!.Trim()
        : StringTable.ajs();

    /// <summary>
    /// The tolerance is 1e-9, with &gt;= here. A non-zero FixedHeight always counts as a
    /// difference, because Apply forces it back to 0.
    /// </summary>
    private static bool Differs(TextStyle style, GeoTextSpec f, string? family) =>
        !string.Equals(style.TrueTypeFamily, FontOf(f, family), StringComparison.OrdinalIgnoreCase) ||
        Math.Abs(style.WidthFactor - f.WidthFactor) >= 1e-9 ||
        style.Bold != f.Bold || style.Italic != f.Italic ||
        style.FixedHeight != 0;

    /// <summary>
    /// The font resolves as spec font, then family, then the factory font. The height stays per
    /// text, since FixedHeight is cleared.
    /// </summary>
    private static void Apply(TextStyle style, GeoTextSpec f, string? family)
    {
        var font = FontOf(f, family);
        style.FontFile = UmbrellaFonts.FileOf(font);
        style.BigFontFile = string.Empty;
        style.TrueTypeFamily = font;
        style.FixedHeight = 0;
        style.WidthFactor = f.WidthFactor;
        style.Bold = f.Bold;
        style.Italic = f.Italic;
        // A altura (f.HeightMm) nao entra no estilo.
    }

    /// <summary>
    /// Grava uma lista de fontes num documento: registro em todas as glebas
    /// (ou na fonte do usuario, sem glebas), estilo de cada tipo e redesenho
    /// dos textos. Chamador: comando.
    /// </summary>
    /// <returns>Resumo da gravacao (o que foi definido).</returns>
    public static string Set(EditorSession s,
        IReadOnlyList<GeoTextSpec> specs, string undoName = UndoName) =>
        Change(s, specs, undoName).Summary;

    /// <inheritdoc cref="Set(EditorSession,IReadOnlyList{GeoTextSpec},string)"/>
    /// <returns>
    /// O resumo e o <c>Larger</c> do replanejamento da folha, se houve.
    /// </returns>
    public static (string Summary, string? Larger) Change(EditorSession s,
        IReadOnlyList<GeoTextSpec> specs, string undoName = UndoName)
    {
        var d = s.Document;
        var complete = Complete(specs);
        // A single transaction covers the specs, the styles and the redraw, so one undo reverts
        // them all.
        using var tr = s.StartTransaction(undoName);
        // Every gleba gets the same completed list, so Of finds the same stamp whichever polyline
        // comes first.
        foreach (var gleba in GeoGlebas.All(d))
        {
            GeoPerimeter.SetTextSpecs(tr, gleba.State, complete);
        }
        // With no glebas there is nothing to stamp, so the list is kept as the user settings
        // instead.
        if (GeoGlebas.All(d).Count == 0)
        {
            User = complete;
        }
        EnsureAll(d, tr);
        // The redraw must run after EnsureAll so that labels pick up the updated styles.
        var refresh = Refresh(s, tr);
        tr.Commit();
        // From the refresh warnings, only those starting with one of the two prefixes are added to
        // the summary.
        return ($"{StringTable.Bxw()}" + string.Join(StringTable.GetString208(), complete.Select(Describe)) +
                $"{StringTable.GetString165()}" + ((refresh?.Warnings.Where(w => w.StartsWith(StringTable.cuW(), StringComparison.Ordinal) ||
                                                                   w.StartsWith(StringTable.cuw(), StringComparison.Ordinal))
                                         .ToList() ?? [])
                         is { Count: > 0 } reverted
                ? $"{StringTable.GetString170()}" + string.Join(StringTable.GetString170(), reverted)
                : string.Empty),
            refresh?.Larger);
    }

    /// <summary>Interpreta o texto dos estilos (<c>tipo.propriedade=valor; ...</c>).</summary>
    /// <param name="current">Os estilos vigentes (base de cada edicao).</param>
    /// <param name="text">O texto digitado.</param>
    /// <exception cref="ArgumentException">Sintaxe, tipo, propriedade ou valor invalido.</exception>
    public static IReadOnlyList<GeoTextSpec> Parse(IReadOnlyList<GeoTextSpec>? current, string text)
    {
        // Edits start from the completed current list, so every kind is present and FindIndex
        // below always finds its entry.
        List<GeoTextSpec> list = [.. Complete(current)];
        // Rules may be separated by ';' or by newlines. Blank pieces are dropped, and text with no
        // rules is an error.
        var parts = text.Split([';', '\n'], StringSplitOptions.RemoveEmptyEntries |
                                            StringSplitOptions.TrimEntries);
        if (parts.Length == 0)
        {
            throw new ArgumentException(StringTable.BxX());
        }
        foreach (var part in parts)
        {
            var eq = part.IndexOf('=', StringComparison.Ordinal);
            // eq <= 0 rejects both a missing '=' and an empty key such as "=2".
            if (eq <= 0)
            {
                throw new ArgumentException(StringTable.GetString103() + part + StringTable.Bxx());
            }
            var key = part[..eq].Trim();
            var raw = part[(eq + 1)..].Trim();
            // The last '.' splits kind from property, so a kind tag may contain dots. A key with
            // no dot sets the default property, the same one as the first height alias.
            var dot = key.LastIndexOf('.');
            var kindTag = dot > 0 ? key[..dot] : key;
            var prop = dot > 0 ? key[(dot + 1)..].Trim().ToLowerInvariant() : StringTable.OA();
            var kind = KindOf(kindTag) ?? throw new ArgumentException(StringTable.BxY() + kindTag + StringTable.aVy() + string.Join(StringTable.GetString205(), Kinds.Select(KeyOf)) + StringTable.GetString165());
            var index = list.FindIndex(s => s.Kind == kind);
            // Rules apply in order, so a later rule for the same property overrides an earlier
            // one. Any error throws, discarding all the edits.
            list[index] = prop switch
            {
                _ when OneOf(prop, StringTable.OA(), StringTable.GetString230(), StringTable.TD())
                    => list[index] with { HeightMm = Number(raw, 0.5, 20.0, StringTable.BYA()) },
                _ when OneOf(prop, StringTable.pN(), StringTable.BjX(), StringTable.GetString232())
                    => list[index] with { WidthFactor = Number(raw, 0.3, 3.0, StringTable.BYa()) },
                _ when OneOf(prop, StringTable.GetString277(), StringTable.Qr()) => list[index] with
                {
                    Font = raw.Equals(StringTable.GetString1042(), StringComparison.OrdinalIgnoreCase) &&
                           kind == GeoTextKind.Carimbo ? string.Empty : raw,
                },
                _ when OneOf(prop, StringTable.Bxz(), StringTable.BxN())
                    => list[index] with { Bold = Yes(raw) },
                _ when OneOf(prop, StringTable.Bxy(), StringTable.Bxn(), StringTable.BxZ())
                    => list[index] with { Italic = Yes(raw) },
                _ when OneOf(prop, StringTable.sa(), StringTable.GetString240())
                    => list[index] with { Color = Hex(raw) },
                _ => throw new ArgumentException(StringTable.BYB() + prop + StringTable.BYb()),
            };
        }
        return list;
    }

    private static double Number(string raw, double min, double max, string what)
    {
        // The unit suffix is removed and a decimal comma becomes a point, so "2,5" and "2.5" both
        // parse with the invariant culture as 2.5.
        var clean = raw.Replace(StringTable.TD(), string.Empty, StringComparison.OrdinalIgnoreCase).Trim()
                       .Replace(',', '.');
        // NaN, infinities and values outside [min, max] all give the same range error.
        if (!double.TryParse(clean,
                System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture,
                out var n) || !double.IsFinite(n) || n < min || n > max)
        {
            var culture = System.Globalization.CultureInfo.GetCultureInfo(StringTable.kc());
            throw new ArgumentException(StringTable.GetString103() + raw + StringTable.Ty() + what + StringTable.BYC() +
                                        min.ToString(StringTable.kB(), culture) + StringTable.GetString323() + max.ToString(StringTable.kB(), culture) + StringTable.GetString165());
        }
        return n;
    }

    /// <summary>
    /// Yes/no words are compared in lowercase; anything else throws instead of defaulting to false.
    /// </summary>
    private static bool Yes(string raw) => raw.Trim().ToLowerInvariant() switch
    {
        var v when OneOf(v, "1", "s", StringTable.BnS(), StringTable.GetString210(), StringTable.aVR(),
                         StringTable.BYc())
            => true,
        var v when OneOf(v, "0", "n", StringTable.aVZ(), StringTable.wx(), StringTable.GetString209(),
                         StringTable.BYD(), StringTable.ZP())
            => false,
        _ => throw new ArgumentException(StringTable.GetString103() + raw + StringTable.BYd()),
    };

    private static string Hex(string raw)
    {
        var v = raw.Trim();
        // Empty text or either BYLAYER keyword becomes an empty colour, which ColorOf reads as
        // BYLAYER.
        if (v.Length == 0 || v.Equals(StringTable.GetString1049(), StringComparison.OrdinalIgnoreCase) || v.Equals(StringTable.BYE(), StringComparison.OrdinalIgnoreCase))
        {
            return string.Empty; // BYLAYER
        }
        try
        {
            // Parsing only validates the colour; the text is stored exactly as typed after
            // trimming.
            ToolArgs.ParseColor(v);
        }
        catch (ToolArgumentException ex)
        {
            throw new ArgumentException(ex.Message);
        }
        return v;
    }

    /// <summary>Descreve um estilo (para o comando).</summary>
    public static string Describe(GeoTextSpec x)
    {
        var culture = System.Globalization.CultureInfo.GetCultureInfo(StringTable.kc());
        return x.StyleName + StringTable.GetString170() + x.HeightMm.ToString(StringTable.kB(), culture) +
               StringTable.BYe() + (x.Font.Length > 0 ? x.Font : StringTable.BYF()) +
               (Math.Abs(x.WidthFactor - 1.0) > 1e-9 ? StringTable.BYf() + x.WidthFactor.ToString(StringTable.kB()) : string.Empty) +
               (x.Bold ? StringTable.BYG() : string.Empty) + (x.Italic ? StringTable.BYg() : string.Empty) +
               (x.Color.Length > 0 ? StringTable.BYH() + x.Color : string.Empty);
    }

    /// <summary>
    /// Redesenha os rotulos do levantamento, o quadro analitico e a folha
    /// articulada atual (se houver) no ESTILO vigente.
    /// </summary>
    /// <returns>Resultado do replanejamento, ou <see langword="null"/> quando nao ha folha.</returns>
    public static GeoSheetPlan? Refresh(EditorSession s, Transaction tr)
    {
        var d = s.Document;
        var scale = PointSurvey.ProjectScale(d);
        // Labels are rearranged only when there are points or cards. The analytic table is always
        // regenerated.
        if (PointSurvey.Points(d).Any() || GeoConfrontanteCard.Cards(d).Any())
        {
            PointLabels.Arrange(s, tr, new LabelArrangeOptions
            {
                Scale = scale,
                Cards = true,
            });
        }
        GeoAnalyticTable.Regenerate(s, tr, true);
        var current = GeoSheet.Current(d);
        var chosen = GeoSheet.Chosen(d);
        if (current is null || chosen is null)
        {
            return null; // sem folha articulada no desenho
        }
        try
        {
            // The sheet is replanned at the chosen scale. An ArgumentException from replan or
            // build counts as "no sheet" and returns null.
            var plan = GeoSheet.Replan(s, current with
            {
                Scale = chosen.Value.Item3,
            });
            GeoSheet.Build(s, tr, plan);
            return plan;
        }
        catch (ArgumentException)
        {
            return null;
        }
    }

    /// <summary>
    /// Segue o desenho: quando os estilos de texto do documento diferem da
    /// fonte registrada (fora do <c>TEXTOSPLANTA</c>), adota-os nas glebas e
    /// redesenha os textos.
    /// </summary>
    public static void Follow(Transaction tr, EditorSession s)
    {
        // Changes made by this module's own transaction are ignored, so applying styles does not
        // start a follow-up in a loop.
        if (tr.Name == StringTable.Gq())
        {
            return;
        }
        var d = s.Document;
        var gl = GeoGlebas.All(d);
        if (gl.Count == 0)
        {
            return;
        }
        var fonte = Of(d);
        var changed = false;
        List<GeoTextSpec> adotados = [];
        foreach (var x in fonte)
        {
            var cur = d.TextStyles[NameOf(x.Kind)];
            // A Carimbo with an empty font is never adopted from the drawing, so its fallback font
            // is not recorded as a user choice.
            if (cur is not null && (x.Font.Length != 0 || x.Kind != GeoTextKind.Carimbo) &&
                (!string.Equals(cur.TrueTypeFamily, x.Font, StringComparison.OrdinalIgnoreCase) ||
                 Math.Abs(cur.WidthFactor - x.WidthFactor) > 1e-9 ||
                 cur.Bold != x.Bold || cur.Italic != x.Italic || cur.FixedHeight > 0))
            {
                // Values from the drawing replace the spec. An empty font or a non-positive width
                // keeps the spec or 1, and a fixed height becomes HeightMm.
                adotados.Add(x with
                {
                    Font = cur.TrueTypeFamily.Length > 0 ? cur.TrueTypeFamily : x.Font,
                    WidthFactor = cur.WidthFactor > 0 ? cur.WidthFactor : 1.0,
                    Bold = cur.Bold,
                    Italic = cur.Italic,
                    HeightMm = cur.FixedHeight > 0 ? cur.FixedHeight : x.HeightMm,
                });
                changed = true;
                continue;
            }
            adotados.Add(x);
        }
        if (!changed)
        {
            return;
        }
        // Each gleba is stamped with the adopted list, so Of returns it from now on.
        foreach (var g in gl)
        {
            GeoPerimeter.SetTextSpecs(tr, g.State, adotados);
        }
        EnsureAll(d, tr);
        Refresh(s, tr);
    }
}
