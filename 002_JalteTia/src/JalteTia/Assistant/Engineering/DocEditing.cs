/*
 * Records changes to a petition document's paragraphs and CAR data as new DocState values, and
 * holds the template texts those paragraphs start from. Edit and Revert set or clear a paragraph's
 * edit, extend its version chain and write a log entry; Suggest and SuggestData both go through
 * AddSuggestion, which keeps at most one pending suggestion per tree id, whether a paragraph id or
 * a "dados:"-prefixed data key. Resolve takes chosen suggestions out of the state and, on
 * acceptance, applies each as a structure operation, a logged data decision or an AI edit of the
 * paragraph, while refusal only logs. DocFactory maps paragraph ids to template strings with brace
 * fields, and DocImage pairs PNG bytes with a pixel width and height.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace JalteTia.Assistant.Engineering;

/// <summary>
/// Edições, retornos e sugestões dos parágrafos e dos dados do CAR de um documento da petição.
/// </summary>
public static class DocEditing
{
    /// <summary>Prefixo dos ids da árvore que não são parágrafos: os dados do CAR, editáveis.</summary>
    public const string DataPrefix = "dados:";

    /// <summary>Tira do texto digitado o que não é o texto: os espaços em volta, e o travessão,
    /// que vira meio hífen, como no original da petição.</summary>
    public static string Normalize(string text) =>
        text.Replace('\u2014', '\u2013').Trim();

    /// <summary>Edição direta do usuário (ou da Montagem). A edição retira a sugestão pendente do
    /// parágrafo, e a versão entra na cadeia. Um texto igual ao projetado é um retorno.</summary>
    public static DocState Edit(
        DocState s, DocParagraph p, string text, DocOrigin origin, DateTime now, string? reason = null)
    {
        // Normalizing before the comparison lets a typed text that differs from the projected one
        // only in outer spaces or an em dash still count as a revert; for example " a—b " becomes
        // "a–b" and then matches a generated "a–b".
        text = Normalize(text);
        // Passing p.Generated lets Revert add the projected text as a model version, but only when
        // this paragraph already has a version chain.
        if (text == p.Generated)
            return Revert(s, p.Id, origin, now, p.Generated);
        // The log detail depends on origin and reason: with origin Ai and reason "ortografia" it
        // reads "a Montagem alterou o parágrafo: ortografia"; with another origin and a null or
        // empty reason it is just "alterado". A reason of only spaces still has a length above
        // zero and is appended.
        var detail = (origin == DocOrigin.Ai ? "a Montagem alterou o parágrafo" : "alterado") +
                     (reason is { Length: > 0 } ? ": " + reason : string.Empty);
        // Um parágrafo editado antes de haver cadeia de versões ganha a sua versão anterior.
        var baseState = p.Edited && !s.Versions.ContainsKey(p.Id)
            ? s.WithVersion(p.Id, p.Generated, new DocVersion(p.Text, p.Origin, p.EditedAt ?? now))
            : s;
        // The edit is stored with p.Generated as its base before DropSuggestion runs, so any
        // pending suggestion on this paragraph is discarded by a direct edit; the new text then
        // joins the chain keyed by the same generated text, and the log entry comes last.
        return DropSuggestion(baseState.WithEdit(p.Id, new DocEdit(text, p.Generated, origin, now)), p.Id)
            .WithVersion(p.Id, p.Generated, new DocVersion(text, origin, now))
            .Log(p.Id, origin, detail, now);
    }

    /// <summary>Devolve o parágrafo ao que está projetado da geometria.</summary>
    public static DocState Revert(
        DocState s, string id, DocOrigin origin, DateTime now, string? generated = null)
    {
        // Clearing the edit with null and dropping the pending suggestion happen on every revert,
        // whether or not a generated text was passed.
        var state = DropSuggestion(s.WithEdit(id, null), id);
        // Com a cadeia de versões já aberta, o retorno ao projetado entra nela como versão do modelo.
        if (generated is not null && s.Versions.ContainsKey(id))
            state = state.WithVersion(id, generated, new DocVersion(generated, DocOrigin.Model, now));
        // The log entry is written in every case, including when no version was added because
        // generated was null or no chain existed in the incoming state.
        return state.Log(id, origin, "retornou ao projetado", now);
    }

    /// <summary>Sugestão de um parágrafo: fica pendente até alguém decidir, e substitui a
    /// anterior do mesmo parágrafo.</summary>
    public static DocState Suggest(DocState s, DocParagraph p, string proposed, string reason, DateTime? now = null) =>
        AddSuggestion(s, p.Id, p.Text, proposed, reason, now);

    /// <summary>O id do dado, se o id da árvore for de um.</summary>
    public static string? DataKey(string paragraphId) =>
        paragraphId.StartsWith(DataPrefix, StringComparison.Ordinal)
            ? paragraphId[DataPrefix.Length..] : null;

    /// <summary>Sugestão de um dado do CAR: o mesmo mecanismo, o id carrega a chave.</summary>
    public static DocState SuggestData(
        DocState s, string key, string current, string proposed, string reason, DateTime? now = null) =>
        AddSuggestion(s, DataPrefix + key, current, proposed, reason, now);

    /// <summary>As sugestões pendentes de dados do CAR, por chave, com o valor proposto.
    /// Sem <paramref name="paragraphIds"/>, todas.</summary>
    public static IReadOnlyList<(string Key, string Proposed)> DataOf(
        DocState s, IReadOnlyCollection<string>? paragraphIds) =>
        [.. s.Suggestions
            .Where(d => (paragraphIds is null || paragraphIds.Contains(d.ParagraphId))
                        && DataKey(d.ParagraphId) is not null)
            .Select(d => (DataKey(d.ParagraphId)!, d.Proposed))];

    /// <summary>
    /// Shared by Suggest and SuggestData: paragraph suggestions and data suggestions live in the
    /// same list and differ only in the id, so numbering and replacement rules are identical for
    /// both.
    /// </summary>
    private static DocState AddSuggestion(
        DocState s, string paragraphId, string current, string proposed, string reason, DateTime? now)
    {
        // The next number is one above the highest among the pending ids, read after trimming
        // leading 'S' characters; an id that does not parse counts as 0 and an empty list gives 1.
        // With pending S1, S3 and one unparsable id, the values are 1, 3 and 0, so the new id is
        // S4. Only pending suggestions are counted.
        var number = s.Suggestions.Select(d =>
            int.TryParse(d.Id.TrimStart('S'), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : 0)
            .DefaultIfEmpty(0).Max() + 1;
        // The proposed text is normalized the same way as a direct edit, so accepting it later
        // compares like with like; the reason is trimmed, the current text is stored unchanged,
        // and a missing time falls back to the local DateTime.Now.
        var suggestion = new DocSuggestion(
            $"S{number.ToString(CultureInfo.InvariantCulture)}", paragraphId,
            current, Normalize(proposed), reason.Trim(), now ?? DateTime.Now);
        // Any earlier suggestion with the same id is filtered out and the new one is appended at
        // the end, which is what keeps a single pending suggestion per paragraph or data key.
        return s with
        {
            Suggestions = [.. s.Suggestions.Where(d => d.ParagraphId != paragraphId), suggestion]
        };
    }

    /// <summary>Decide as sugestões: aceitar é uma edição do documento por IA, ou a aplicação da
    /// operação de estrutura; recusar só retira a marcação. Sem <paramref name="paragraphIds"/>,
    /// decide todas.</summary>
    public static DocState Resolve(
        DocState s, DocSet set, IReadOnlyCollection<string>? paragraphIds, bool accept, DateTime now)
    {
        // A null id collection selects every pending suggestion; ToList fixes the chosen set so
        // the filter below and the loop work on the same items.
        var decided = s.Suggestions
            .Where(d => paragraphIds is null || paragraphIds.Contains(d.ParagraphId)).ToList();
        // All chosen suggestions leave the pending list before any is handled, so each one is gone
        // afterwards whether it is accepted, refused or fails to apply.
        var state = s with
        {
            Suggestions = [.. s.Suggestions.Where(d => !decided.Contains(d))]
        };
        // Suggestions are handled in their list order, each one threading the accumulated state
        // into the next, and each adds exactly one log entry.
        foreach (var d in decided)
        {
            // Operação de estrutura: aceitar aplica-a ao documento.
            if (d.Op is { } opJson && JsonNode.Parse(opJson) is JsonObject op)
            {
                // Only an Op that parses to a JSON object is treated as a structure operation; a
                // parsed value of another kind falls through to the data and paragraph branches
                // below.
                if (!accept)
                {
                    // A refused structure operation changes nothing in the document and is logged
                    // with user origin.
                    state = state.Log(d.ParagraphId, DocOrigin.User, "recusada: " + d.Reason, now);
                    // Skipping the rest of the loop body keeps a structure suggestion from also
                    // being treated as a data or paragraph change.
                    continue;
                }
                // An ArgumentException from DocStructure.Apply leaves the state as it was before
                // the call, apart from the log entry added in the handler; other exception types
                // are not caught here.
                try
                {
                    // The operation is applied with AI origin, and the acceptance log entry is
                    // chained onto the state Apply returns.
                    state = DocStructure.Apply(state, op, DocOrigin.Ai, now)
                        .Log(d.ParagraphId, DocOrigin.Ai, "correção aceita: " + d.Reason, now);
                }
                catch (ArgumentException e)
                {
                    // Operação inválida: a marcação some, o motivo fica no diário.
                    state = state.Log(d.ParagraphId, DocOrigin.Ai, "erro estrutural aceito, sem aplicação: " + e.Message, now);
                }
                // Continuing here means a structure suggestion never reaches the data or paragraph
                // branches, whichever way the try ended.
                continue;
            }

            // Alteração de um dado do CAR: o diário registra a decisão.
            if (DataKey(d.ParagraphId) is not null)
            {
                // For a data key no value is written by this method; accepting or refusing only
                // adds a log entry, with AI origin on acceptance and user origin on refusal.
                state = state.Log(d.ParagraphId,
                    accept ? DocOrigin.Ai : DocOrigin.User,
                    (accept ? "aceita: " : "recusada: ") + d.Reason, now);
                // Skipping the paragraph branch keeps a data id from being looked up as a
                // paragraph.
                continue;
            }

            // The base text is the paragraph's projected text from the set; if the set has no
            // paragraph with this id, the text current when the suggestion was made stands in as
            // base.
            var baseText = set.FindParagraph(d.ParagraphId)?.Item2.Generated ?? d.Current;
            // Accepting turns the suggestion into an AI edit plus two versions; refusing only
            // logs.
            if (accept)
            {
                // A proposal equal to the base text clears the edit, as a revert does; otherwise
                // an AI edit is stored. Two versions follow: first the text the suggestion
                // replaced, with the origin and time of the edit found in the incoming state s (or
                // Model and now when there was none), then the proposed text with AI origin.
                // Reading the edit from s rather than state matters, since WithEdit has just
                // replaced it.
                state = state
                    .WithEdit(d.ParagraphId, d.Proposed == baseText ? null : new DocEdit(d.Proposed, baseText, DocOrigin.Ai, now))
                    .WithVersion(d.ParagraphId, baseText,
                        new DocVersion(d.Current,
                            s.Edits.TryGetValue(d.ParagraphId, out var prevEdit) ? prevEdit.Origin : DocOrigin.Model,
                            prevEdit?.At ?? now))
                    .WithVersion(d.ParagraphId, baseText, new DocVersion(d.Proposed, DocOrigin.Ai, now))
                    .Log(d.ParagraphId, DocOrigin.Ai, "sugestão aceita: " + d.Reason, now);
            }
            else
            {
                // A refused paragraph suggestion leaves the paragraph text untouched; only the log
                // records the decision.
                state = state.Log(d.ParagraphId, DocOrigin.User, "recusada: " + d.Reason, now);
            }
        }
        // The returned state has the decided suggestions removed and one log entry per decided
        // suggestion.
        return state;
    }

    /// <summary>
    /// Shared by Edit and Revert to discard any pending suggestion for the given id.
    /// </summary>
    private static DocState DropSuggestion(DocState s, string paragraphId)
    {
        // When nothing matches, the same state instance is returned instead of a copy.
        if (!s.Suggestions.Any(d => d.ParagraphId == paragraphId))
            return s;
        // The copy keeps every other suggestion in its original order.
        return s with
        {
            Suggestions = [.. s.Suggestions.Where(d => d.ParagraphId != paragraphId)]
        };
    }
}

/// <summary>
/// Os textos-modelo dos parágrafos da petição, por id, com os campos que a geometria e os
/// dados do CAR preenchem.
/// </summary>
public static class DocFactory
{
    /// <summary>
    /// Coordinate fragment for a single vertex, used as the GeodesiaOrigem template.
    /// </summary>
    private const string GeodesiaText = "de coordenadas Longitude {longitude}, Latitude {latitude} e Altitude {altitude} m";
    /// <summary>
    /// Azimuth and distance to the next vertex with that vertex's coordinates, used as the
    /// AzimuteDistanciaOrigem template; it ends with a semicolon, unlike the coordinate fragment
    /// above.
    /// </summary>
    private const string AzimuteDistanciaText = "com azimute de {azimute} e distância de {distancia} m, até o vértice **{vertice_seguinte}**, de coordenadas Longitude {longitude_seguinte}, Latitude {latitude_seguinte} e Altitude {altitude_seguinte} m;";
    /// <summary>
    /// Opening of the perimeter description at the first vertex, used as the PartidaOrigem
    /// template.
    /// </summary>
    private const string PartidaText = "Inicia-se a descrição deste perímetro no vértice **{vertice}**, de coordenadas Longitude {longitude}, Latitude {latitude} e Altitude {altitude} m";
    /// <summary>
    /// Made only of double-bracketed segments, one with the owner field and one with the
    /// qualification field; used as the PartidaProprietario template.
    /// </summary>
    private const string ProprietarioText = "[[, de propriedade de **{proprietario}**]][[, {qualificacao}]]";
    private const string TabelionatoText = "[[ do {cartorio}]][[ (CNS {cns})]]";
    private const string SncrText = "[[, cadastrado no INCRA sob o código {sncr}]]";
    /// <summary>
    /// Registration text built around the matricula_imovel field; the transcription text below
    /// reuses that field and adds a book field.
    /// </summary>
    private const string MatriculaText = "objeto da matrícula nº {matricula_imovel}[[ do {cartorio_imovel}]][[ (CNS {cns_imovel})]]";
    private const string TranscricaoText = "objeto da transcrição nº {matricula_imovel}[[, livro {livro_imovel}]][[, do {cartorio_imovel}]][[ (CNS {cns_imovel})]]";
    private const string PosseText = "[[, com posse exercida há {tempo_posse_imovel} anos]]";
    /// <summary>
    /// Uses a g: field on representante with two alternatives separated by a bar, while the
    /// denominated and confrontante texts give four alternatives each.
    /// </summary>
    private const string RepresentacaoText = "neste ato representado por {g:representante:seu inventariante|sua inventariante} **{representante}**[[, {representante_qualificacao}]], titular dos direitos sobre o imóvel rural denominado **{imovel}**[[, objeto {objeto_imovel}]][[, cadastrado no INCRA sob o código {sncr}]]";
    private const string DenominadoText = "{g:proprietario:doravante denominado|doravante denominada|doravante denominados|doravante denominadas}";
    private const string SituacaoText = "situado no município de {municipio_uf}[[, comarca de {comarca}]],";
    /// <summary>
    /// Differs from the next constant only in the key of its g: field, representante here and
    /// representante_confrontante there, so the two can choose their wording from different fields.
    /// </summary>
    private const string RepresentanteText = "[[, neste ato representada por {g:representante:seu representante legal|sua representante legal} **{representante}**, {representante_qualificacao}]]";
    private const string RepresentanteConfrontanteText = "[[, neste ato representada por {g:representante_confrontante:seu representante legal|sua representante legal} **{representante}**, {representante_qualificacao}]]";
    private const string ConfrontanteText = "{g:confrontante:doravante denominado|doravante denominada|doravante denominados|doravante denominadas} **{g:confrontante:Confrontante|Confrontante|Confrontantes|Confrontantes}**;";
    /// <summary>
    /// Used as the ResponsavelTecnico template; the RtNomeDetalhado entry repeats this text with an
    /// added profession segment.
    /// </summary>
    private const string ResponsavelTecnicoText = "**{rt}**[[, {formacao}]][[, {g:rt:inscrito|inscrita} no {conselho} sob o nº {registro}]], {rt_qualificacao}, {g:rt:credenciado|credenciada} no INCRA sob o código **{credenciado}**";

    /// <summary>Os textos-modelo, por id de parágrafo.</summary>
    public static IReadOnlyDictionary<string, string> Texts { get; } = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        [Pelrimex.PecaTexto.Origem] = """
            Descrição das divisas do imóvel rural denominado **{imovel}**{imovel_localizacao_texto}, com área de {area} ({area_extenso}), cadastrado no Sistema de Cadastro Ambiental Rural – SICAR sob o código **{car}**, localizado {localizacao} [município de {municipio}-{uf}], de tudo elaborado {dados_tecnicos}, conforme coordenadas contidas no CAR conforme determina o artigo 176 da Lei da Lei 6.015/73, alterado pela Lei 10267/01, conforme segue:
            """,
        [Pelrimex.PecaTexto.Partida] = """
            {inicio}
            """,
        [Pelrimex.PecaTexto.Vertice] = """
            até o vértice **{vertice_seguinte}**, {geodesia_dados_vertice}; seguindo com {azimute_distancia}; {chave_penultimo}
            """,
        [Pelrimex.PecaTexto.GeodesiaOrigem] = GeodesiaText,
        [Pelrimex.PecaTexto.AzimuteDistanciaOrigem] = AzimuteDistanciaText,
        [Pelrimex.PecaTexto.PartidaOrigem] = PartidaText,
        [Pelrimex.PecaTexto.PartidaProprietario] = ProprietarioText,
        [Pelrimex.PecaTexto.PartidaTabelionato] = TabelionatoText,
        [Pelrimex.PecaTexto.PartidaSncr] = SncrText,
        [Pelrimex.PecaTexto.PartidaImovel] = MatriculaText,
        [Pelrimex.PecaTexto.PartidaTranscricao] = TranscricaoText,
        [Pelrimex.PecaTexto.PartidaProprietarioPosse] = PosseText,
        [Pelrimex.PecaTexto.VerticeLonelo] = """
            até o vértice **{vertice_seguinte}**, de coordenadas Longitude {longitude_seguinte}, Latitude {latitude_seguinte} e Altitude {altitude_seguinte} m, totalizando uma área de {area} ({area_extenso});
            """,
        [Pelrimex.PecaTexto.VerticeLonDis] = """
            até o vértice **{vertice_seguinte}**, de coordenadas Longitude {longitude_seguinte}, Latitude {latitude_seguinte} e Altitude {altitude_seguinte} m, seguindo com azimute de {azimute} e distância de {distancia} m, até o vértice **{vertice}**;
            """,
        [Pelrimex.PecaTexto.FechaRetorno] = """
            {vertice_anterior}; retornando-se ao Ponto de Partida da presente descrição.
            """,
        [Pelrimex.PecaTexto.RepresentacaoImovel] = RepresentacaoText,
        [Pelrimex.PecaTexto.Finalidade] = """
            A presente descrição objetiva determinação e individuação precisa da área situada no município de {municipio_uf}[[, comarca de {comarca}]], para os fins de certificação junto ao INCRA, perante a Matrícula {matriculas}.
            """,
        [Pelrimex.PecaTexto.ImovelRelacao] = """
            **{imovel}**[[, objeto {objeto_imovel}]][[, cadastrado no INCRA sob o código {sncr}]], de propriedade de **{proprietario}**[[, {g:proprietario:inscrito|inscrita|inscrito|inscrita} no {cpf_cnpj}]]
            """,
        [Pelrimex.PecaTexto.EscopoFechado] = """
            Esta descrição contempla, de forma fechada e definitiva, os fins seguintes:
            """,
        [Pelrimex.PecaTexto.EscopoFinalidades] = """
            {finalidades}.

            Caso a matrícula informada não seja aquela base do CAR, o procedimento de certificação será obstado de forma automática pelo INCRA-SIGEF.
            """,
        [Pelrimex.PecaTexto.Fecho] = """
            {local}, {data}.

            {st}
            """,
        [Pelrimex.PecaTexto.VerticeTransicaoNormal] = """
            {sussessora} confrontando-se do vértice **{vertice}**, de coordenadas Longitude {longitude}, Latitude {latitude} e Altitude {altitude} m, até o vértice **{vertice_seguinte}**, de coordenadas Longitude {longitude_seguinte}, Latitude {latitude_seguinte} e Altitude {altitude_seguinte} m, com {proprietario_nome}, {proprietario_cadastro_cpf}, em linha seca com azimute de {azimute} e distância de {distancia} m;
            """,
        [Pelrimex.PecaTexto.VerticeTransicaoIncorporada] = """
            {sussessora} confrontando-se do vértice **{vertice}**, de coordenadas Longitude {longitude}, Latitude {latitude} e Altitude {altitude} m, até o vértice **{vertice_seguinte}**, de coordenadas Longitude {longitude_seguinte}, Latitude {latitude_seguinte} e Altitude {altitude_seguinte} m, pelo travessão **nº {i_id}**, com {proprietario_nome}, {proprietario_cadastro_cpf}, com azimute de {azimute} e distância de {distancia} m;
            """,
        [Pelrimex.PecaTexto.VerticeTransicaoNatural] = """
            {sussessora}, localizada com o(a) {modalidade} **{denominacao_anterior}**, no vértice **{vertice}**, de coordenadas Longitude {longitude}, Latitude {latitude} e Altitude {altitude} m, até o vértice **{vertice_seguinte}**, de coordenadas Longitude {longitude_seguinte}, Latitude {latitude_seguinte} e Altitude {altitude_seguinte} m, com {proprietario_nome}, {proprietario_cadastro_cpf}, com azimute de {azimute} e distância de {distancia} m;
            """,
        [Pelrimex.PecaTexto.ConfrontanteImovelRepresentado] = RepresentanteText,
        [Pelrimex.PecaTexto.ConfrontanteRepresentado] = RepresentanteConfrontanteText,
        [Pelrimex.PecaTexto.AreasEncontronadas] = ConfrontanteText,
        [Pelrimex.PecaTexto.ConfrontanteIncorporado] = """
            Confrontante identificado como a pessoa jurídica [nome] **{proprietario_nome}**, {proprietario_cadastro}, de propriedade de **confrontantes desconhecidos**, onde incorporou, na cadeia dominial, o imóvel **{imovel_incorporado}**, {dados_incorporado}, {proprietario_sucedido}.
            """,
        [Pelrimex.PecaTexto.ConfrontanteMistoPoss] = """
            Confrontante identificado como a pessoa [natural/jurídica] **{proprietario_nome}**, {proprietario_cadastro}, **{qualificacao}**, de propriedade de **confrontantes desconhecidos**.
            """,
        [Pelrimex.PecaTexto.ConfrontanteDescoberto] = """
            Confrontante identificado como a pessoa [natural/jurídica] **{proprietario_nome}**, {proprietario_cadastro}, de propriedade de **confrontantes desconhecidos**.
            """,
        [Pelrimex.PecaTexto.ResponsavelTecnico] = ResponsavelTecnicoText,
        [Pelrimex.PecaTexto.RtNomeDetalhado] = """
            **{rt}**[[, {profissao}]][[, {formacao}]][[, {g:rt:inscrito|inscrita} no {conselho} sob o nº {registro}]], {rt_qualificacao}, {g:rt:credenciado|credenciada} no INCRA sob o código **{credenciado}**
            """,
        [Pelrimex.PecaTexto.RtUnico] = """
            **{rt}**, {profissao}, {formacao}, {g:rt:inscrito|inscrita} no {conselho} sob o nº {registro}, {qualificacao_par}
            """,
        [Pelrimex.PecaTexto.RtIcpBrasil] = """
            Documento assinado digitalmente conforme MP nº 2.200-2/2001, que institui a Infraestrutura de Chaves Públicas Brasileira - ICP-Brasil.
            """,
        [Pelrimex.PecaTexto.RtManual] = """
            Documento assinado manualmente:

            __________________________________________________

            **{rt}**, {rt_qualificacao}, {formacao}, {g:rt:inscrito|inscrita} no {conselho} sob o nº {registro}
            """,
        [Pelrimex.PecaTexto.RtManualSelo] = """
            Documento assinado manualmente:

            __________________________________________________

            **{rt}**, {rt_qualificacao}, {formacao}, {g:rt:inscrito|inscrita} no {conselho} sob o nº {registro}, {qualificacao_rt}, com o selo de autenticação {selo_rt}
            """,
        [Pelrimex.PecaTexto.RtParte] = """
            __________________________________________________

            **{rt}**, {rt_qualificacao}, {formacao}, {g:rt:inscrito|inscrita} no {conselho} sob o nº {registro}

            {qualificacao_rt_completa}. {verbo_participou}
            """,
        [Pelrimex.PecaTexto.Coordenada] = """
            {p}-{e}E {n}-{lat}N
            """,
        [Pelrimex.PecaTexto.Local] = """
            até o vértice **{vertice_seguinte}**, de coordenadas Longitude {longitude_seguinte}, Latitude {latitude_seguinte} e Altitude {altitude_seguinte} m
            """,
        [Pelrimex.PecaTexto.SecaLonLon] = """
            {vertice_anterior} até o vértice **{vertice}**; daí, {azimute_distancia_normal}; "
            ate o vertice ** {vertice_seguinte} **
            """,
        [Pelrimex.PecaTexto.SecaAz] = """
            {vertice_anterior} até o mourão de coordenadas Longitude {longitude}, Latitude {latitude} e Altitude {altitude} m; daí, com azimute de {azimute} e distância de {distancia} m, até o vértice **{vertice_seguinte}**

            {linha_seca}
            """,
        [Pelrimex.PecaTexto.SecaDistPerdida] = """
            {vertice_anterior} até o vértice **{vertice}**, de coordenadas Longitude {longitude}, Latitude {latitude} e Altitude {altitude} m, daí, com a distância de {distancia} m, até o vértice **{vertice_seguinte}**, de coordenadas Longitude {longitude_seguinte}, Latitude {latitude_seguinte} e Altitude {altitude_seguinte} m
            """,
        [Pelrimex.PecaTexto.SecaDistIndefinida] = """
            {vertice_anterior} até o penúltimo vertice seguindo com azimute de {azimute} e distancia de {distancia} m, até o vértice **{vertice_seguinte}**, de coordenadas Longitude {longitude_seguinte}, Latitude {latitude_seguinte} e Altitude {altitude_seguinte} m
            """,
        [Pelrimex.PecaTexto.LinhaSecaCon] = """
            {sussessora} confrontando-se do vértice **{vertice}**, de coordenadas Longitude {longitude}, Latitude {latitude} e Altitude {altitude} m, até o vértice **{vertice_seguinte}**, de coordenadas Longitude {longitude_seguinte}, Latitude {latitude_seguinte} e Altitude {altitude_seguinte} m, com {proprietario_nome}, {cadastro_cpf}, com azimute de {azimute} e distância de {distancia} m
            """,
        [Pelrimex.PecaTexto.LinhaLimpaMur] = """
            {vertice_anterior} até o vértice **{vertice}**, de coordenadas Longitude {longitude}, Latitude {latitude} e Altitude {altitude} m
            """,
        [Pelrimex.PecaTexto.LinhaLimpaCon] = """
            {sussessora}; confrontando-se do vértice **{vertice}**, de coordenadas Longitude {longitude}, Latitude {latitude} e Altitude {altitude} m, até o vértice **{vertice_seguinte}**, de coordenadas Longitude {longitude_seguinte}, Latitude {latitude_seguinte} e Altitude {altitude_seguinte} m, com {proprietario_nome}, {proprietario_cadastro_cpf}, em linha limpa;
            """,
        [Pelrimex.PecaTexto.LogradouroLeito] = """
            {vertice_anterior}; confrontando-se do vértice **{vertice}**, de coordenadas Longitude {longitude}, Latitude {latitude} e Altitude {altitude} m, até o vértice **{vertice_seguinte}**, de coordenadas Longitude {longitude_seguinte}, Latitude {latitude_seguinte} e Altitude {altitude_seguinte} m, seguindo o leito da estrada logradouro público, com azimute de {azimute} e distância de {distancia} m,
            """,
        [Pelrimex.PecaTexto.ModalidadeGeneralizada] = """
            {sussessora}; confrontando-se do vértice **{vertice}**, de coordenadas Longitude {longitude}, Latitude {latitude} e Altitude {altitude} m, até o vértice **{vertice_seguinte}**, de coordenadas Longitude {longitude_seguinte}, Latitude {latitude_seguinte} e Altitude {altitude_seguinte} m, seguindo a {modalidade} {denominacao_anterior}, com azimute de {azimute} e distância de {distancia} m
            """,
        [Pelrimex.PecaTexto.SecaArgum] = """
            {vertice_anterior} até o vértice **{vertice}**, de coordenadas Longitude {longitude}, Latitude {latitude} e Altitude {altitude} m, daí, {azimute_distancia_normal}, até o vértice **{vertice_seguinte}**
            """,
        [Pelrimex.PecaTexto.Sna] = """
            {sussessora}; confrontando-se do vértice **{vertice}**, de coordenadas Longitude {longitude}, Latitude {latitude} e Altitude {altitude} m, até o vértice **{vertice_seguinte}**, de coordenadas Longitude {longitude_seguinte}, Latitude {latitude_seguinte} e Altitude {altitude_seguinte} m, com azimute de {azimute} e distância de {distancia} m, caindo em seguida até a estrada do posto
            """,
        [Pelrimex.PecaTexto.ObjetoIncorporado] = """
            de propriedade de **{proprietario}**, [sucedido a **{sucedido}**]; {i_id_desc}
            """,
        [Pelrimex.PecaTexto.NdConfrontanteReal] = """
            [localmente conhecido como **{nome_localmente}**,] de propriedade de **{proprietario}**, #{cpf}#, [sucedido a **{sucedido}**] o que pode ser confirmado nos autos da matrícula {matricula_confrontante} do Ofício {oficio_matr_confrontante}, no CAR #{mcar}#.
            """,
        [Pelrimex.PecaTexto.NdInvasao] = """
            [localmente, vizinho de direito da posse incompatível com o título do imóvel no trecho, conhecido como **{nome_localmente}**, de propriedade de **{proprietario}**, #{cpf}#, [sucedido a **{sucedido}**] o que pode ser confirmado nos autos da matrícula {matricula_confrontante} do Ofício {oficio_matr_confrontante}, no CAR #{mcar}#]. O trecho exige diligência administrativa de investigação, a ser realizada pelos técnicos de levantamento, para a consecução da certificação, vez que o vizinho de direito da posse incompatível não é lindeiro do imóvel em questão]
            """,
        [Pelrimex.PecaTexto.ByVert] = """
            [#Vértices:#
            {vertices_lonlat}
            [#Correção gleba comum:#
            {gleba_comum_lonlat}#Áreas sobrepostas localizadas:#
            {sobreposicoes_lonlat}#Pertences sobrepostos localizados:#
            {pertences_lonlat}#Área de escala irrisória:#
            {escala_lonlat}]]
            """,
        [Pelrimex.PecaTexto.ByLin] = """
            [#Segmentos:#
            {segmentos_az}
            [#Correção gleba comum:#
            {correcao_gleba_az}#Trechos de leito logradouro só perímetro comum:#
            {trechos_leito_az}#Áreas sobrepostas localizadas:#
            {sobreposicoes_az}#Pertences sobrepostos localizados:#
            {pertences_az}#Área de escala irrisória:#
            {escala_az}#Alerta:#
            {alerta}
            ]]
            """,
        [Pelrimex.PecaTexto.SobreFrase] = """
            {sobr_n}. **{par} deste {imovel}, {sobr_sig}**, {sobr_ext} metros quadrados, {mae_sig} como a área **{sobr_aen}**, em relação ao imóvel **{ipar} de propriedade de {sobr_ten} #{sobr_cpf}#,** com área SICAR declarada de {sobr_ext} metros quadrados, na forma do §3°, Art. 3º, Inc. V, da IN 77/2019.
            """
    };
}

/// <summary>
/// Uma imagem PNG do documento, com a sua largura e altura.
/// </summary>
public sealed record DocImage(byte[] Png, int Width, int Height);
