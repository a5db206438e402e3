using System.Globalization;
using System.Text.Json.Nodes;
using Localization;

namespace JalteTia.Assistant.Engineering;

/// <summary>
/// A estrutura do documento — o documento visto como uma árvore — e tudo que a muda: uma entrada
/// (<see cref="DocInsert"/>) é um bloco do documento, ancorado depois de um parágrafo do original ou
/// de outra entrada. Inserir, mover e excluir mudam o estado, e <see cref="Arrange"/> monta o
/// documento com as entradas no lugar.
/// </summary>
public static class DocStructure
{
    public const string Prefix = "bloco:";

    public const string SuggestionPrefix = "estrutura:";

    public const string Certificate = "certidao";

    public const string AfterRowsMarker = "#depois_tabela";

    public const string Center = "centro";

    public const string MatriculaTitle = "DESCRIÇÃO ANTERIOR (CONFORME MATRÍCULA)";

    /// <summary>
    /// Bloco do qual um parágrafo faz parte: o id até o primeiro <c>:</c> depois do prefixo. Id sem
    /// <c>:</c> depois do prefixo é ele mesmo; id fora do prefixo não tem bloco.
    /// </summary>
    public static string OwnerOf(string paragraphId)
    {
        if (!paragraphId.StartsWith(StringTable.GetString1666(), StringComparison.Ordinal)) return null;
        var i = paragraphId.IndexOf(':', StringTable.GetString1666().Length);
        return i < 0 ? paragraphId : paragraphId[..i];
    }

    /// <summary>
    /// Unidade à qual um parágrafo pertence: o bloco de um gerado (<see cref="OwnerOf"/>) ou, para
    /// qualquer outro, o próprio id.
    /// </summary>
    public static string UnitOf(string paragraphId) => OwnerOf(paragraphId) ?? paragraphId;

    /// <summary>
    /// Próximo id de uma entrada: o prefixo e o maior número já usado por entradas e sugestões, mais um.
    /// </summary>
    public static string NextId(DocState s)
    {
        // Suggestion keys are included, so a suggested insert that is not yet accepted keeps its
        // number reserved. Ids that do not parse count as 0, and with nothing at all the first id
        // is 1.
        var n = s.Inserts.Select(i => OrdinalOf(i.Id))
            .Concat(s.Suggestions.Where(i => i.ParagraphId.StartsWith(StringTable.GetString1654(), StringComparison.Ordinal))
                .Select(i => OrdinalOf(i.ParagraphId[StringTable.GetString1654().Length..])))
            .DefaultIfEmpty(0).Max() + 1;
        return StringTable.GetString1666() + n.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Obrigatório = parágrafo do original que é título, subtítulo, cabeçalho, informação, tabela,
    /// local ou assinaturas, ou cuja chave de modelo é uma das reservadas.
    /// </summary>
    public static bool Required(DocParagraph p) => !p.Inserted && (p.Block is DocBlock.Title or DocBlock.Subtitle
        or DocBlock.Heading or DocBlock.Info or DocBlock.Table or DocBlock.Place
        or DocBlock.Signatures
        || (p.TemplateKey is { } k && (k.StartsWith(StringTable.GetString5893(), StringComparison.Ordinal)
            || k.StartsWith(StringTable.GetString5894(), StringComparison.Ordinal) || k.StartsWith(StringTable.GetString5895(), StringComparison.Ordinal)
            || k == StringTable.GetString5439())));

    public static string RequiredName(DocParagraph p) => p.Block switch
    {
        DocBlock.Info => StringTable.GetString5896(),
        DocBlock.Table => StringTable.GetString5897(),
        DocBlock.Signatures => StringTable.GetString5898(),
        DocBlock.Place => StringTable.GetString5899(),
        DocBlock.Title or DocBlock.Subtitle or DocBlock.Heading => StringTable.GetString5900(),
        _ => StringTable.GetString5901(),
    };

    /// <summary>
    /// Onde cai uma entrada sem âncora ou cuja âncora já saiu do documento: num PDF, o parágrafo
    /// inicial dele, se houver; senão o último parágrafo de texto do original e, sem ele, o último
    /// parágrafo.
    /// </summary>
    public static string DefaultAnchor(GeoDoc doc)
    {
        if (doc.Kind == DocKind.Pdf)
        {
            var first = doc.Paragraphs.FirstOrDefault(p => p.Id == doc.Id + StringTable.GetString1675());
            if (first != null) return first.Id;
        }
        // Inserted paragraphs are skipped, so the fallback always lies in the original text.
        var text = doc.Paragraphs.LastOrDefault(p => p.Block == DocBlock.Text && !p.Inserted)?.Id;
        return text ?? doc.Paragraphs.LastOrDefault()?.Id ?? string.Empty;
    }

    /// <summary>
    /// O documento com as inserções do estado aplicadas: cada entrada, expandida em parágrafos, entra
    /// depois da sua âncora (ou da âncora padrão, se a dela já não existe), e os parágrafos excluídos saem.
    /// </summary>
    public static GeoDoc Arrange(GeoDoc doc, DocState s,
        Func<DocInsert, IReadOnlyList<DocParagraph>> expand, Action<string> warn)
    {
        var mine = s.Inserts.Where(i => i.DocumentId == doc.Id).ToList();
        // Only removals that name a paragraph of this document count. The hidden set also becomes
        // the document's Removed.
        var hidden = s.Removed.Where(id => doc.Paragraphs.Any(p => p.Id == id)).ToHashSet(StringComparer.Ordinal);
        // When this document has no entries and nothing removed, the same instance is returned
        // untouched.
        if (mine.Count == 0 && hidden.Count == 0) return doc;

        var ids = doc.Paragraphs.Select(p => p.Id).ToHashSet(StringComparer.Ordinal);
        var movidos = mine.Select(i => i.Id).ToHashSet(StringComparer.Ordinal);
        var primeiro = DefaultAnchor(doc);
        var dangling = 0;
        // Entries are grouped by their resolved anchor, and each group is sorted by Order. Lower
        // orders come first, so a newly inserted or moved entry, which RelOrder gives the lowest
        // order, sits directly after its anchor.
        var grupos = mine.GroupBy(Anchor)
            .ToDictionary(g => g.Key, g => g.OrderBy(i => i.Order).ToList(), StringComparer.Ordinal);
        var paras = new List<DocParagraph>();
        var placed = new HashSet<string>(StringComparer.Ordinal);
        for (var i = 0; i < doc.Paragraphs.Count; i++)
        {
            var p = doc.Paragraphs[i];
            if (!hidden.Contains(p.Id)) paras.Add(p);
            // Place runs even for hidden paragraphs. Entries anchored to a removed paragraph still
            // appear, in the spot where that paragraph was.
            Place(p.Id, MarkerAt(doc, i));
        }
        if (dangling > 0) warn($"{dangling}{StringTable.GetString5902()}");
        // An entry that is not placed here is never reached from any paragraph of this document.
        // An example is a chain of entries whose anchors point only to each other. Such an entry
        // is dropped from the output and only reported.
        if (placed.Count < mine.Count)
            warn($"{mine.Count - placed.Count}{StringTable.GetString5903()}");
        return doc with { Paragraphs = paras, Removed = [.. hidden] };

        string Anchor(DocInsert i)
        {
            // An empty After means no anchor, so the entry goes to the default anchor.
            var after = i.After.Length == 0 ? primeiro : i.After;
            // Another entry is a valid anchor, but the entry itself is not. An entry anchored to
            // itself would never be reached, so it is counted as dangling and falls back to the
            // default anchor.
            if (ids.Contains(after) || (movidos.Contains(after) && after != i.Id)) return after;
            dangling++;
            return primeiro;
        }

        void Place(string anchor, string? marker)
        {
            if (!grupos.TryGetValue(anchor, out var entradas)) return;
            // placed.Add succeeds only the first time for each id. This places every entry at most
            // once and stops the recursion if anchors ever form a cycle.
            foreach (var e in entradas.Where(e => placed.Add(e.Id)))
            {
                paras.AddRange(expand(e).Select(q => q with { Marker = marker, Inserted = true }));
                // Entries anchored to this entry come right after its expanded paragraphs, at any
                // depth, and inherit the marker of the paragraph at the root.
                Place(e.Id, marker);
            }
        }
    }

    /// <summary>
    /// Marcador dos parágrafos que entram depois do parágrafo <paramref name="index"/>: o do próprio
    /// parágrafo; num de informação, o do próximo parágrafo marcado; num documento sem o marcador
    /// especial, o do último parágrafo marcado antes dele.
    /// </summary>
    static string? MarkerAt(GeoDoc doc, int index)
    {
        var p = doc.Paragraphs[index];
        // This marker is never passed on as is. The paragraphs inserted after it receive the other
        // special value.
        if (p.Marker == StringTable.GetString5365()) return StringTable.GetString5371();
        if (p.Marker is { } m) return m;
        if (p.Block == DocBlock.Info)
            return doc.Paragraphs.Skip(index + 1).Select(q => q.Marker)
                .FirstOrDefault(k => k != null && k != StringTable.GetString5365());
        if (!doc.Paragraphs.Any(q => q.Marker == StringTable.GetString5365()))
            return doc.Paragraphs.Take(index).Select(q => q.Marker).LastOrDefault(k => k != null);
        return StringTable.GetString5371();
    }

    /// <summary>Acrescenta uma inserção ao estado, à frente das demais entradas da mesma âncora.</summary>
    public static DocState Insert(DocState s, DocInsert i, DateTime now)
    {
        var v = i with { Order = RelOrder(s, i.DocumentId, i.After, i.Id), At = now };
        return (s with { Inserts = [.. s.Inserts, v] })
            .Log(i.Id, i.Origin, StringTable.GetString5904() + Describe(v), now);
    }

    /// <summary>
    /// Move uma entrada para depois de <paramref name="after"/> (um parágrafo gerado ancora no bloco
    /// dele). Uma seção ou matrícula leva junto tudo o que nela se ancora e não pode ir para dentro de
    /// si mesma; qualquer outra entrada deixa as suas filhas no lugar onde estava.
    /// </summary>
    public static DocState Move(DocState s, string id, string after, DocOrigin origin, DateTime now)
    {
        var v = Find(s, id) ?? throw new ArgumentException(StringTable.GetString2134() + id + StringTable.GetString5905());
        // An entry cannot be anchored after itself or after one of its own generated paragraphs.
        if (after == id || UnitOf(after) == id) throw new ArgumentException(StringTable.GetString5906());
        var macro = v.Kind is DocInsertKind.Section or DocInsertKind.Matricula;
        // Moving a section into its own subtree would create an anchor cycle. Arrange would then
        // never place it.
        if (macro && Subtree(s, id).Contains(UnitOf(after)))
            throw new ArgumentException(StringTable.GetString5907());
        // A section or matricula carries its subtree along, so its children keep their anchor. For
        // any other kind, the children are handed to its old anchor before it moves.
        var baseState = macro ? s : Renumber(s, v);
        var unit = UnitOf(after);
        // A generated paragraph is replaced by its owning entry, because anchors refer to entries
        // and not to their internal paragraphs.
        var node = unit.StartsWith(StringTable.GetString1666(), StringComparison.Ordinal) ? unit : after;
        // RelOrder is computed against the state after renumbering, so it sees the children that
        // now share the new anchor.
        var moved = v with { After = node, Order = RelOrder(baseState, v.DocumentId, node, id) };
        return (baseState with { Inserts = [.. baseState.Inserts.Select(i => i.Id == id ? moved : i)] })
            .Log(id, origin, StringTable.GetString5908() + node, now);
    }

    /// <summary>
    /// Excluir uma inserção a tira de vez (e as edições e sugestões que se apoiavam nela); excluir um
    /// parágrafo do original vai para a lista de sumidos e é revertível.
    /// </summary>
    public static DocState Remove(DocState s, string id, DocOrigin origin, DateTime now)
    {
        var v = Find(s, id);
        if (v != null)
        {
            var baseState = Renumber(s, v);
            // Edits and suggestions are dropped for the entry and for all of its generated
            // paragraphs.
            var edits = baseState.Edits.Where(e => UnitOf(e.Key) != id).ToDictionary(e => e.Key, e => e.Value, StringComparer.Ordinal);
            return (baseState with
            {
                Inserts = [.. baseState.Inserts.Where(i => i.Id != id)],
                Edits = edits,
                Suggestions = [.. baseState.Suggestions.Where(i => UnitOf(i.ParagraphId) != id
                    && !(i.ParagraphId.StartsWith(StringTable.GetString1654(), StringComparison.Ordinal)
                        && UnitOf(i.ParagraphId[StringTable.GetString1654().Length..]) == id))],
            }).Log(id, origin, StringTable.GetString1663() + Describe(v), now);
        }
        // Removing an id that is already removed leaves the state untouched and writes no log
        // entry.
        return s.Removed.Contains(id) ? s
            : (s with { Removed = [.. s.Removed, id] }).Log(id, origin, StringTable.GetString5909(), now);
    }

    /// <summary>Reverte a exclusão de um parágrafo do original; sem nada excluído, o estado.</summary>
    public static DocState Restore(DocState s, string id, DocOrigin origin, DateTime now)
    {
        if (!s.Removed.Contains(id)) return s;
        return (s with { Removed = [.. s.Removed.Where(r => r != id)] })
            .Log(id, origin, StringTable.GetString5910(), now);
    }

    /// <summary>Atualiza uma inserção — conteúdo, papel e caixa — mantendo a âncora e a ordem que ela tem.</summary>
    public static DocState Update(DocState s, DocInsert block, DocOrigin origin, DateTime now)
    {
        // The stored anchor and order always win over those in the given block. Re-anchoring goes
        // through Move.
        return (s with { Inserts = [.. s.Inserts.Select(i => i.Id == block.Id ? block with { After = i.After, Order = i.Order } : i)] })
            .Log(block.Id, origin, StringTable.GetString5911() + Describe(block), now);
    }

    /// <summary>
    /// Desloca uma entrada uma unidade do documento para baixo (passo positivo) ou para cima; null
    /// quando não há para onde.
    /// </summary>
    public static DocState? Step(DocState s, GeoDoc doc, string id, int step,
        DocOrigin origin, DateTime now)
    {
        if (Find(s, id) is not { } v) return null;
        // Units are taken in document order, with each entry's generated paragraphs collapsed into
        // one id.
        var ids = doc.Paragraphs.Select(p => UnitOf(p.Id)).Distinct(StringComparer.Ordinal).ToList();
        var pos = ids.IndexOf(id);
        if (pos < 0) return null;
        var sub = v.Kind is DocInsertKind.Section or DocInsertKind.Matricula ? Subtree(s, id) : [id];
        string? target;
        if (step > 0)
        {
            var next = pos; // o que está depois da subárvore, não logo adiante dela
            while (next + 1 < ids.Count && sub.Contains(ids[next + 1])) next++;
            target = next + 1 < ids.Count ? ids[next + 1] : null;
        }
        else target = pos >= 2 ? ids[pos - 2] : null; // dois antes: fica antes do anterior
        return target == null ? null : Move(s, id, target, origin, now);
    }

    static DocInsert? Find(DocState s, string id) => s.Inserts.FirstOrDefault(i => i.Id == id);

    /// <summary>Os ids de uma unidade e de tudo que nela se ancora (sem limite de profundidade).</summary>
    public static HashSet<string> Subtree(DocState s, string id)
    {
        var set = new HashSet<string>(StringComparer.Ordinal) { id };
        // The loop repeats until a pass adds nothing. Each pass pulls in entries anchored to
        // anything already in the set, so depth is unbounded.
        for (var grew = true; grew;)
        {
            grew = false;
            foreach (var i in s.Inserts.Where(i => set.Contains(i.After) && !set.Contains(i.Id)))
            { set.Add(i.Id); grew = true; }
        }
        return set;
    }

    /// <summary>Passa as filhas de uma entrada para a âncora dela, logo depois dela e na mesma ordem.</summary>
    private static DocState Renumber(DocState s, DocInsert v)
    {
        var h = s.Inserts.Where(i => i.After == v.Id).OrderBy(i => i.Order).ToList();
        if (h.Count == 0) return s;
        // Each child gets the removed or moved entry's order plus a thousandth step, so the
        // children keep their relative order just behind that entry's old slot. With v.Order = -1,
        // three children get -0.999, -0.998 and -0.997.
        var k = h.Select((i, j) => (i.Id, Order: v.Order + (j + 1) * 0.001)).ToDictionary(x => x.Id, x => x.Order, StringComparer.Ordinal);
        // The children take over v's anchor, so they stay where v was instead of following v or
        // dangling.
        return s with { Inserts = [.. s.Inserts.Select(i => k.TryGetValue(i.Id, out var o) ? i with { After = v.After, Order = o } : i)] };
    }

    /// <summary>Ordem que põe uma entrada à frente das demais da mesma âncora (sem outras, zero).</summary>
    static double RelOrder(DocState s, string documentId, string after, string id) =>
        (s.Inserts.Where(i => i.DocumentId == documentId && i.After == after && i.Id != id).Select(i => (double?)i.Order).Min() ?? 1) - 1;

    /// <summary>Rótulo curto de uma inserção, como aparece na lista.</summary>
    public static string Describe(DocInsert i) => i.Kind switch
    {
        DocInsertKind.Section => StringTable.GetString5912() + Excerpt(i.Text) + StringTable.GetString103(),
        DocInsertKind.Image => StringTable.GetString2404() + (i.Path == StringTable.GetString1633() ? StringTable.GetString5913() : Path.GetFileName(i.Path))
            + (i.Page > 0 ? $"{StringTable.GetString5914()}{i.Page}{StringTable.GetString922()}" : string.Empty),
        DocInsertKind.Table => $"{StringTable.GetString5915()}{Rows(i.Text).Count}{StringTable.GetString5916()}",
        DocInsertKind.Break => StringTable.GetString5917(),
        DocInsertKind.Matricula => StringTable.GetString5918() + (i.Path.Length > 0 ? StringTable.GetString5919() : string.Empty),
        _ => StringTable.GetString5920() + Excerpt(i.Text) + StringTable.GetString103(),
    };

    static string Excerpt(string text)
    {
        var j = DocRender.Plain(text).ReplaceLineEndings(StringTable.GetString170()).Trim();
        // Texts longer than 60 characters are cut to 57 plus a suffix. A 100-character text
        // becomes 57 characters plus the suffix.
        return j.Length <= 60 ? j : j[..57] + StringTable.GetString203();
    }

    /// <summary>Linhas da tabela: a primeira é o cabeçalho, as COLUNAS são separadas por |.</summary>
    public static IReadOnlyList<IReadOnlyList<string>> Rows(string text)
    {
        // Blank lines are dropped. Empty text yields no rows, and the width default of 1 is then
        // never used.
        var rows = text.ReplaceLineEndings(StringTable.GetString194()).Split('\n').Where(l => l.Trim().Length > 0)
            .Select(l => l.Split('|').Select(c => c.Trim()).ToList()).ToList();
        var w = rows.Select(r => r.Count).DefaultIfEmpty(1).Max();

        // Short rows are padded with empty cells to the widest row. Rows of 3 and 2 cells both end
        // up with 3.
        return [.. rows.Select(i => i.Concat(Enumerable.Repeat(string.Empty, w - i.Count)).ToList())];
    }

    /// <summary>
    /// Registra uma edição sugerida como sugestão pendente do alvo, no lugar da que já houver para ele.
    /// O <paramref name="op"/> é a operação de edição que <see cref="Apply"/> aplica se for aceita.
    /// </summary>
    public static DocState Suggest(DocState s, string target, JsonObject op,
        string current, string proposed, string reason, DateTime now)
    {
        var key = StringTable.GetString1654() + target;
        var number = s.Suggestions.Select(Number).DefaultIfEmpty(0).Max() + 1;
        // Every leading 'S' is stripped before parsing. An id that does not parse counts as 0 and
        // does not raise the next number.
        static int Number(DocSuggestion i) => int.TryParse(i.Id.TrimStart('S'), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : 0;
        var v = new DocSuggestion(StringTable.GetString2636() + number.ToString(CultureInfo.InvariantCulture), key, current, proposed, reason.Trim(), now) { Op = op.ToJsonString() };
        // Only one pending suggestion is kept per target. The earlier one is replaced, and the new
        // one receives a new number.
        return s with { Suggestions = [.. s.Suggestions.Where(i => i.ParagraphId != key), v] };
    }

    /// <summary>
    /// Aplica uma operação de edição: insere um bloco, re-ancora um, exclui (uma inserção vai de vez;
    /// um parágrafo original vai para a lista de sumidos) ou devolve um parágrafo excluído.
    /// </summary>
    public static DocState Apply(DocState s, JsonObject op, DocOrigin origin, DateTime now)
    {
        var id = op[StringTable.GetString1224()]?.GetValue<string>() ?? string.Empty;
        var kind = op[StringTable.GetString1613()]?.GetValue<string>();
        if (kind == StringTable.GetString1614())
            return op[StringTable.GetString445()] is JsonObject o && Parse(o) is { } v
                ? Insert(s, v with { Origin = origin }, now)
                : s;
        if (kind == StringTable.GetString1322())
            return Move(s, id, op[StringTable.GetString1628()]?.GetValue<string>() ?? string.Empty, origin, now);
        if (kind == StringTable.GetString1059()) return Remove(s, id, origin, now);
        if (kind == StringTable.GetString1615()) return Restore(s, id, origin, now);
        // An unknown operation kind is ignored.
        return s;
    }

    /// <summary>
    /// Re-ancora a operação da sugestão pendente do parágrafo, para que, aceita, ela leve o bloco
    /// para depois de <paramref name="after"/>; sem sugestão com operação, null.
    /// </summary>
    public static DocState? MovePending(DocState s, string id, string after)
    {
        var key = StringTable.GetString1654() + id;
        if (s.Suggestions.FirstOrDefault(i => i.ParagraphId == key && i.Op != null)
                is not { } v || JsonNode.Parse(v.Op!) is not JsonObject { }
                o || o[StringTable.GetString445()] is not JsonObject p) return null;
        p[StringTable.GetString1628()] = after;
        // The suggestion is matched by record equality with the one found. The proposal text gets
        // the new anchor appended.
        return s with { Suggestions = [.. s.Suggestions.Select(i => i == v
            ? i with { Op = o.ToJsonString(), Proposed = i.Proposed + StringTable.GetString15324() + after + StringTable.GetString922() } : i)] };
    }

    /// <summary>Nome do tipo de uma entrada no JSON.</summary>
    public static string KindText(DocInsertKind k) => k switch
    {
        DocInsertKind.Section => StringTable.GetString1707(),
        DocInsertKind.Image => StringTable.GetString1711(),
        DocInsertKind.Table => StringTable.GetString1708(),
        DocInsertKind.Break => StringTable.GetString1712(),
        DocInsertKind.Matricula => StringTable.GetString36(),
        _ => StringTable.GetString5921(),
    };

    public static DocInsertKind? ParseKind(string s)
    {
        if (s == StringTable.GetString5921()) return DocInsertKind.Paragraph;
        if (s == StringTable.GetString1707()) return DocInsertKind.Section;
        if (s == StringTable.GetString1711()) return DocInsertKind.Image;
        if (s == StringTable.GetString1708()) return DocInsertKind.Table;
        if (s == StringTable.GetString1712()) return DocInsertKind.Break;
        if (s == StringTable.GetString36()) return DocInsertKind.Matricula;
        return null;
    }

    public static JsonObject ToJson(DocInsert i)
    {
        var o = new JsonObject {
            [StringTable.GetString1224()] = i.Id, [StringTable.GetString1213()] = i.DocumentId, [StringTable.GetString1628()] = i.After,
            [StringTable.GetString5922()] = i.Order, [StringTable.GetString1223()] = KindText(i.Kind), [StringTable.GetString435()] = i.Text,
            [StringTable.GetString1238()] = DocState.OriginText(i.Origin),
            [StringTable.GetString5767()] = i.At.ToString(StringTable.GetString74(), CultureInfo.InvariantCulture),
        };
        // Image fields are written only when there is a path. Otherwise Parse reads them back as
        // empty or zero.
        if (i.Path.Length > 0)
        {
            o[StringTable.GetString1632()] = i.Path; o[StringTable.GetString147()] = i.Page; o[StringTable.GetString1638()] = i.WidthMm;
            o[StringTable.GetString1639()] = i.Align; o[StringTable.GetString1644()] = i.Border;
        }
        // Crop values are rounded to four decimals. Rotation is stored as is.
        if (i.Crop is { } c) o[StringTable.GetString1642()] = new JsonObject {
            [StringTable.GetString3589()] = BrandCrop.ModeName(c.Mode), [StringTable.GetString5159()] = Math.Round(c.CenterX, 4),
            [StringTable.GetString5160()] = Math.Round(c.CenterY, 4), [StringTable.GetString1512()] = Math.Round(c.Zoom, 4), [StringTable.GetString1373()] = c.Rotation,
        };
        return o;
    }

    public static DocInsert? Parse(JsonObject o)
    {
        var id = ReadString(o[StringTable.GetString1224()]);
        var doc = ReadString(o[StringTable.GetString1213()]);
        // An entry without an id, a document or a known kind is rejected as a whole.
        if (id.Length == 0 || doc.Length == 0) return null;
        if (ParseKind(ReadString(o[StringTable.GetString1223()])) is not { } kind) return null;
        BrandCrop? crop = null;
        // A malformed crop is dropped instead of failing the whole entry.
        if (o[StringTable.GetString1642()] is JsonObject co) { try { crop = BrandCrop.Parse(co); } catch (FormatException) { crop = null; } }
        return new DocInsert
        {
            Id = id,
            DocumentId = doc,
            After = ReadString(o[StringTable.GetString1628()]),
            Order = ReadNumber(o[StringTable.GetString5922()]),
            Kind = kind,
            Text = ReadString(o[StringTable.GetString435()]),
            Path = ReadString(o[StringTable.GetString1632()]),
            Page = (int)ReadNumber(o[StringTable.GetString147()]),
            WidthMm = ReadNumber(o[StringTable.GetString1638()]),
            Align = Aligns.Contains(ReadString(o[StringTable.GetString1639()])) ? ReadString(o[StringTable.GetString1639()]) : StringTable.GetString1640(),
            Border = o[StringTable.GetString1644()] is JsonValue b && b.TryGetValue(out bool y) && y,
            Crop = crop,
            Origin = DocState.ParseOrigin(ReadString(o[StringTable.GetString1238()])),
            At = DateTime.TryParse(ReadString(o[StringTable.GetString5767()]), CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind, out var t) ? t : DateTime.MinValue,
        };
    }

    public static readonly string[] Aligns = [StringTable.GetString2198(), StringTable.GetString1640(), StringTable.GetString2197()];

    internal static int OrdinalOf(string id)
    {
        var owner = OwnerOf(id);
        // Only numeric entry ids count. Anything else yields 0 and never becomes the maximum in
        // NextId.
        return owner != null && int.TryParse(owner[StringTable.GetString1666().Length..], NumberStyles.Integer,
            CultureInfo.InvariantCulture, out var n) ? n : 0;
    }

    internal static string ReadString(JsonNode? node) =>
        node is JsonValue v && v.TryGetValue(out string? text) ? text! : string.Empty;

    internal static double ReadNumber(JsonNode? node) =>
        node is JsonValue v && v.TryGetValue(out double number) ? number : 0d;
}
