using System.Globalization;
using JalteTia.Core.Geometry;
using JalteTia.Editor.Lots;
using kind = JalteTia.Assistant.Engineering.Reurb.ReurbCopy.Kind;
using data = JalteTia.Assistant.Engineering.Reurb.ReurbCopy;

namespace JalteTia.Assistant.Engineering.Reurb;

/// <summary>
/// O LIVRO dos confrontantes do nucleo e os VINCULOS POR INDICE dos lados dos lotes e do
/// perimetro: quem le o projeto passa aqui para ver o vizinho que o USUARIO escolheu.
/// </summary>
public static class ReurbConfrontantBook
{
    /// <summary>Todos os confrontantes do livro. Sao copias — o dono e o <c>Book</c>.</summary>
    public static List<ReurbConfrontant> All(ReurbNucleus n)
        => n.Book.Select(f => f.Clone()).ToList();

    public static ReurbConfrontant Find(ReurbNucleus n, string id)
        => n.Book.FirstOrDefault(f => string.Equals(f.Id, id, StringComparison.Ordinal));

    /// <summary>
    /// Guarda (cria ou SUBSTITUI pelo mesmo <see cref="ReurbConfrontant.Id"/>). Chave = IDENTIDADE,
    /// nao RG/nome.
    /// </summary>
    public static void Upsert(ReurbNucleus n, ReurbConfrontant c)
    {
        int i = n.Book.FindIndex(f => string.Equals(f.Id, c.Id, StringComparison.Ordinal));
        // A clone is stored, so later edits to the caller's object do not reach the book.
        if (i < 0) n.Book.Add(c.Clone()); else n.Book[i] = c.Clone();
    }

    /// <summary>
    /// Apaga o confrontante do livro E desfaz os vinculos do perimetro que apontavam para ele.
    /// </summary>
    public static bool Remove(ReurbNucleus n, string id)
    {
        bool removed = n.Book.RemoveAll(f => string.Equals(f.Id, id, StringComparison.Ordinal)) > 0;
        if (!removed) return false;
        // The keys are copied with ToList before removal, because removing from the dictionary
        // while enumerating it would throw. Lot links to this id are left as they are and fall
        // through in Apply.
        foreach (string k in n.PerimeterLinks.Keys.Where(p => string.Equals(n.PerimeterLinks[p].Id, id, StringComparison.Ordinal)).ToList()) n.PerimeterLinks.Remove(k);
        return true;
    }

    /// <summary>
    /// Grava a PARTE PRIVADA (<see cref="ReurbOwnerPrivate"/>) escolhida dentro do livro PROTEGIDO.
    /// Vazia = o owner some (certidao sem titularidade). Cria a chave se for a primeira vez;
    /// devolve se ela foi criada agora.
    /// </summary>
    public static bool Seal(ReurbNucleus n, ReurbConfrontant c, ReurbOwnerPrivate owner)
    {
        bool created = ReurbCrypto.EnsureKey(n, out byte[] key);
        // The key is created before the empty check, so even clearing the owner can create a key
        // and report it as created.
        if (owner == null || (owner.Name.Trim().Length == 0 && owner.Document.Trim().Length == 0 && owner.Contact.Trim().Length == 0))
        { c.Sealed = null; return created; }
        c.Sealed = ReurbCrypto.Seal(key, ReurbJson.Write(owner));
        // The public name is filled from the owner only when it is blank, so a name the user typed
        // is never overwritten.
        if (c.Name.Trim().Length == 0 && owner.Name.Trim().Length > 0) c.Name = owner.Name.Trim();
        return created;
    }

    /// <summary>
    /// LE a PARTE PRIVADA escolhida — null quando nao ha cofre, a chave nao bate, ou o livro esta
    /// FECHADO. O livro de CONSUMO passa por aqui SEM abrir nada: falta a chave = vizinho sem
    /// titularidade.
    /// </summary>
    public static ReurbOwnerPrivate? Unseal(ReurbNucleus n, ReurbConfrontant c)
    {
        string? s = c.Sealed;
        // With no key available the result is null and nothing is decrypted, so readers without
        // the key see the neighbour with no owner.
        if (string.IsNullOrEmpty(s) || !ReurbCrypto.TryKey(n, out var key)) return null;
        try { return ReurbJson.Parse<ReurbOwnerPrivate>(ReurbCrypto.Unseal(key, s)); }
        catch (Exception e) when (e is FormatException || e is System.Security.Cryptography.CryptographicException || e is ReurbLockedException) { return null; }
    }

    /// <summary>
    /// O vizinho ATUAL de um lado + RASTRO de origem/estado. Ordem:
    /// <list type="number">
    /// <item>vinculo Confrontante → valor guardado NO LIVRO (renomeou/editou = vale na hora);</item>
    /// <item>vinculo Manual → o texto proprio do vertice;</item>
    /// <item>vinculo Lote → o automatico do lado;</item>
    /// <item>texto antigo gravado no vertice, quando difere do automatico;</item>
    /// <item>sem vinculo → o automatico, ou vazio (faltando), marcando o vao quando houver.</item>
    /// </list>
    /// </summary>
    public static ReurbSide Resolve(ReurbContext c, ReurbLot lot, ReurbSide raw, ReurbNucleus? nucleus = null)
    {
        var n = nucleus ?? c.Nucleus;
        string key = raw.Index.ToString(CultureInfo.InvariantCulture);
        // The Data! dereferences assume the lot has data loaded and will throw if it is null.
        var link = lot.Data!.Links.GetValueOrDefault(key);
        string? auto = lot.Data!.Neighbors.GetValueOrDefault(key);
        return Apply(n, raw, link, auto);
    }

    /// <summary>
    /// O PERIMETRO em vigor de um lado: vinculo do perimetro → medicao da planta
    /// (PerimeterNeighbors) → o automatico do lado.
    /// </summary>
    public static ReurbSide ResolvePerimeter(ReurbContext c, ReurbSide raw, ReurbNucleus? nucleus = null)
    {
        var n = nucleus ?? c.Nucleus;
        string key = raw.Index.ToString(CultureInfo.InvariantCulture);
        return Apply(n, raw,
            n?.PerimeterLinks.GetValueOrDefault(key),
            n?.PerimeterNeighbors.GetValueOrDefault(key));
    }

    private static ReurbSide Apply(ReurbNucleus? n, ReurbSide raw, ReurbSideLink? link, string? au)
    {
        string auto = raw.Auto.Trim();
        // A Confrontante link whose id is no longer in the book falls through to the later rules
        // instead of showing an empty neighbour.
        if (link != null && link.Mode == data.Mode.Confrontante && n != null)
        {
            var c = Find(n, link.Id);
            if (c != null)
            {
                string d = c.Display();
                return raw with { Neighbor = d, Manual = true, Status = ReurbSideStatus.Edited, ConfrontantId = c.Id, Source = c.Source };
            }
        }
        if (link != null && link.Mode == data.Mode.Manual && link.Text.Trim().Length > 0)
            return raw with { Neighbor = link.Text.Trim(), Manual = true, Status = ReurbSideStatus.Edited, ConfrontantId = null };
        // A Lote link with an empty automatic text falls through, so the side can still end as
        // Missing.
        if (link != null && link.Mode == data.Mode.Lote && auto.Length > 0)
            return raw with { Neighbor = auto, Manual = false, Status = ReurbSideStatus.Confirmed, ConfrontantId = null }; // o lote FUNDIDO conta como o automatico
        // Stored vertex text only counts when it differs from the trimmed automatic text. Equal
        // text falls to the automatic branch, where gap status can still apply.
        if (!string.IsNullOrEmpty(au))
            if (!string.Equals(au, auto, StringComparison.Ordinal))
                return raw with { Neighbor = au, Manual = true, Status = ReurbSideStatus.Edited, ConfrontantId = null }; // RESCUE: um texto ANTIGO do vertice sobrevive
        if (auto.Length == 0) return raw with { Neighbor = string.Empty, Manual = false, Status = ReurbSideStatus.Missing, ConfrontantId = null };
        // A side with a gap reports the gap text as its source instead of the side's own source.
        return raw with { Neighbor = auto, Manual = false, Status = raw.Gap > 0 ? ReurbSideStatus.Gap : ReurbSideStatus.Confirmed, ConfrontantId = null, Source = raw.Gap > 0 ? raw.GapText : raw.Source };
    }

    /// <summary>Os lados do lote JA resolvidos contra o livro.</summary>
    public static IReadOnlyList<ReurbSide> SidesOf(ReurbContext c, ReurbLot lot, ReurbNucleus? nucleus = null)
    { var list = new List<ReurbSide>(); list.AddRange(c.Sides(lot).Select(f => Resolve(c, lot, f, nucleus))); return new System.Collections.ObjectModel.ReadOnlyCollection<ReurbSide>(list); }

    /// <summary>Lados de PERIMETRO ja resolvidos.</summary>
    public static IReadOnlyList<ReurbSide> PerimeterOf(ReurbContext c, ReurbNucleus? nucleus = null)
    { var list = new List<ReurbSide>(); list.AddRange(c.NucleusSides().Select(f => ResolvePerimeter(c, f, nucleus))); return new System.Collections.ObjectModel.ReadOnlyCollection<ReurbSide>(list); }

    /// <summary>
    /// AGRUPA lados consecutivos que compartilham o MESMO confrontante (BC+CD+DA com o mesmo
    /// vizinho viram um bloco so na exibicao). NAO muda dado nenhum.
    /// </summary>
    public static IReadOnlyList<(int From, int To, ReurbSide Head)> Groups(IReadOnlyList<ReurbSide> sides)
    {
        var list = new List<(int, int, ReurbSide)>();
        for (int i = 0; i < sides.Count;)
        {
            int j = i;
            while (j + 1 < sides.Count && string.Equals(sides[j + 1].Neighbor, sides[i].Neighbor, StringComparison.Ordinal) && sides[j + 1].Status == sides[i].Status && string.Equals(sides[j + 1].ConfrontantId ?? string.Empty, sides[i].ConfrontantId ?? string.Empty, StringComparison.Ordinal)) j++;
            list.Add((i, j, sides[i]));
            i = j + 1;
        }
        return list;
    }

    /// <summary>"V(N)–V(N+1)" para um bloco agrupado (suporta a volta ao primeiro vertice).</summary>
    public static string Span(int from, int to, int count, string prefix = "V")
        => prefix + (from + 1).ToString(CultureInfo.InvariantCulture) + "–" + (prefix + ((to + 1) % count + 1).ToString(CultureInfo.InvariantCulture));

    /// <summary>Grava os vinculos INDEPENDENTEMENTE do vizinho que a carta mostrar (a decisao e do USUARIO).</summary>
    public static void LinkLot(ReurbLotData data, IEnumerable<int> indices, ReurbSideLink? link)
    {
        foreach (int i in indices)
        {
            string key = i.ToString(CultureInfo.InvariantCulture);
            // Passing null clears both the link and the stored text, so the side goes back to
            // automatic.
            if (link == null) { data.Links.Remove(key); data.Neighbors.Remove(key); }
            else { data.Links[key] = new ReurbSideLink { Mode = link.Mode, Id = link.Id, Text = link.Text }; data.Neighbors.Remove(key); } // texto manual antigo e APAGADO
        }
    }

    /// <summary>O mesmo para o PERIMETRO do polo.</summary>
    public static void LinkPerimeter(ReurbNucleus n, IEnumerable<int> indices, ReurbSideLink? link)
    {
        foreach (int i in indices)
        {
            string key = i.ToString(CultureInfo.InvariantCulture);
            if (link == null) { n.PerimeterLinks.Remove(key); n.PerimeterNeighbors.Remove(key); }
            else { n.PerimeterLinks[key] = new ReurbSideLink { Mode = link.Mode, Id = link.Id, Text = link.Text }; n.PerimeterNeighbors.Remove(key); }
        }
    }

    /// <summary>
    /// DIVIDIR um lado: insere um vertice no ponto do lado em <c>t</c> (limitado a 0,05..0,95) e
    /// REPARTE o bulge original em duas metades: tan(sweep·t/4) e tan(sweep·(1−t)/4). Reta: bulge 0.
    /// </summary>
    public static LotOutline Split(LotOutline o, int edgeIndex, double t = .5)
    {
        // Clamped so the new vertex never lands on an endpoint: t = 0 would create a zero-length
        // side. Example: t = 0.01 becomes 0.05.
        t = Math.Clamp(t, .05, .95);
        var e = o.Edge(edgeIndex);
        Vector3d mid = e.PointAt(t);
        // Bulge is tan(sweep/4), so each part keeps its share of the arc's sweep. Example: a 90°
        // arc split at t = 0.5 gives tan(22.5°) ≈ 0.414 on both halves.
        double b1 = e.IsArc ? Math.Tan(e.Sweep * t / 4.0) : 0;
        double b2 = e.IsArc ? Math.Tan(e.Sweep * (1 - t) / 4.0) : 0;
        var verts = new List<Vector3d>(o.Vertices);
        var bulges = new List<double>(o.Bulges);
        verts.Insert(edgeIndex + 1, mid);
        // The original side now ends at the new vertex, so its bulge becomes the first part's, and
        // the second part's bulge is inserted right after it.
        bulges[edgeIndex] = b1;
        bulges.Insert(edgeIndex + 1, b2);
        return new LotOutline(verts, bulges);
    }

    /// <summary>
    /// Desloca os vinculos apos DIVIDIR o lado <paramref name="edgeIndex"/>: os vizinhos de índice
    /// maior passam a referenciar +1 (o lado antigo vira dois) — sem isso os lados seguintes
    /// trariam o vizinho do lado ERRADO.
    /// </summary>
    public static void ShiftLinks(ReurbLotData data, int edgeIndex)
    { Shift(data.Links, edgeIndex); Shift(data.Neighbors, edgeIndex); }

    /// <summary>O mesmo para o PERIMETRO do polo.</summary>
    public static void ShiftPerimeterLinks(ReurbNucleus n, int edgeIndex)
    { Shift(n.PerimeterLinks, edgeIndex); Shift(n.PerimeterNeighbors, edgeIndex); }

    private static void Shift<T>(Dictionary<string, T> m, int edgeIndex)
    {
        // Keys that do not parse as a non-negative integer are dropped. The descending order does
        // not change the result, because every entry is read before Clear.
        var items = m.Select(f => (Idx: int.TryParse(f.Key, NumberStyles.Integer, CultureInfo.InvariantCulture, out int v) ? v : -1, f.Value)).Where(x => x.Idx >= 0).OrderByDescending(x => x.Idx).ToList();
        m.Clear();
        // Only keys above edgeIndex move. The split side keeps its own link, and the new second
        // part starts unlinked. Example: edgeIndex 2 turns keys {1,2,3} into {1,2,4}.
        foreach (var (idx, v) in items) m[(idx > edgeIndex ? idx + 1 : idx).ToString(CultureInfo.InvariantCulture)] = v;
    }

    /// <summary>Pares CONFLITANTES do projeto: lote A cujo lado aponta para um lote B cujos lados
    /// nao apontam de volta para A.</summary>
    public static IEnumerable<(ReurbLot A, int SideOfA, ReurbLot B)> Mismatches(ReurbContext c)
    {
        foreach (var lot in c.Lots)
            foreach (var side in SidesOf(c, lot))
            {
                ReurbConfrontant? nb = c.Nucleus is { } n && side.ConfrontantId is { } id ? ReurbConfrontantBook.Find(n, id) : null;
                // The back lot matches by title equal to the shown neighbour, or by a LotKind
                // confrontant that holds its key.
                var back = c.Lots.FirstOrDefault(f => string.Equals(f.Title, side.Neighbor, StringComparison.Ordinal) || nb != null && nb.Kind == kind.LotKind && string.Equals(nb.LotKey, f.Key, StringComparison.Ordinal));
                if (back == null) continue;
                var unresolved = SidesOf(c, back);
                bool pointsBack = unresolved.Any(f =>
                {
                    ReurbConfrontant? fc = c.Nucleus is { } fn && f.ConfrontantId is { } fid ? ReurbConfrontantBook.Find(fn, fid) : null;
                    // LotKeys is only trusted on sides that are not manual. Manual text can only
                    // point back through the title or a LotKind confrontant.
                    return string.Equals(f.Neighbor, lot.Title, StringComparison.Ordinal) || !f.Manual && f.LotKeys.Contains(lot.Key)
                        || fc != null && fc.Kind == kind.LotKind && string.Equals(fc.LotKey, lot.Key, StringComparison.Ordinal);
                });
                // A lot with several sides pointing at the same back lot yields one pair per side.
                if (!pointsBack) yield return (lot, side.Index, back);
            }
    }
}
