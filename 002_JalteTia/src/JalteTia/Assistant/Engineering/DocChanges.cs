using Localization;
using System.Text.Json.Nodes;

namespace JalteTia.Assistant.Engineering;

public static class DocChanges
{
    // O documento `dados` não é peça — é a base estruturada dos dados dos
    // documentos.
    public const string DataDocument = "dados";

    // Peça de venda de um documento: o rótulo que o engenheiro reconhece na
    // Subida.
    public static string? PieceOf(GeoDoc doc) => doc.Kind switch
    {
        DocKind.Memorial => "Memorial",
        DocKind.Carta => "Carta de anuência",
        DocKind.Termo => "Termo de responsabilidade",
        DocKind.ReurbLotMemorial => "Memorial do lote",
        DocKind.ReurbLotPlan => "Planta do lote",
        DocKind.ReurbPerimeter => "Perímetro da ZEIS",
        DocKind.ReurbAreas => "Quadro de áreas",
        DocKind.ReurbGeneralPlan => "Planta geral",
        DocKind.ReurbRegistrations => "Matrículas da área",
        DocKind.ReurbAreaTable => "Tabela de áreas da matrícula",
        DocKind.ReurbOccupants => "Mapas de ocupação",
        DocKind.ReurbCrf => "CRF do lote",
        DocKind.ReurbNotices => "Notificações",
        _ => doc.Title,
    } + (doc.Kind is DocKind.Carta or DocKind.ReurbLotMemorial or DocKind.ReurbAreas or DocKind.ReurbNotices ? " · " + doc.Title : string.Empty);

    // Rótulo do trecho: o do modelo que gerou o parágrafo; sem modelo, o do
    // tipo de bloco.
    public static string PassageOf(DocParagraph p) => p.TemplateKey is { } key ? DocTemplates.LabelOf(key) : p.Block switch
    {
        DocBlock.Place => "Informe de dados",
        DocBlock.Note => "Nota",
        _ when p.Inserted => p.Block switch
        {
            DocBlock.Heading => "Título",
            DocBlock.Table => "Tabela",
            DocBlock.Image => "Imagem",
            _ => "Parágrafo",
        },
        _ => "Parágrafo " + p.Id,
    };

    /// <summary>
    /// Order is per document: paragraph changes, then structure proposals; data-base proposals come
    /// last and only when no single document is requested.
    /// </summary>
    public static IReadOnlyList<DocChange> Of(DocSet set, DocState state, GeoDoc? only = null)
    {
        List<DocChange> changes = [];
        foreach (GeoDoc doc in only is null ? set.Documents : [only])
        {
            foreach (DocParagraph p in doc.Paragraphs.Where(p => p.Editable))
            {
                // An AI proposal outranks a manual edit, which outranks an insertion, so each
                // editable paragraph yields at most one change here.
                if (state.Suggestions.FirstOrDefault(s => s.ParagraphId == p.Id) is { } proposel)
                {
                    changes.Add(new DocChange(p.Id, doc.Id, PieceOf(doc)!, PassageOf(p), DocOrigin.Ai, proposel.At, true, p.Text, proposel.Proposed));
                }
                else if (p.Edited && state.Edits.TryGetValue(p.Id, out DocEdit? corrigiu))
                {
                    // An inserted paragraph had no generated text, so its edit compares against an
                    // empty before.
                    changes.Add(new DocChange(p.Id, doc.Id, PieceOf(doc)!, PassageOf(p), corrigiu.Origin, corrigiu.At, false, p.Inserted ? string.Empty : p.Generated, p.Text));
                }
                else if (p.Inserted && state.Inserts.FirstOrDefault(i => i.Id == p.Id) is { } criou)
                {
                    changes.Add(new DocChange(p.Id, doc.Id, PieceOf(doc)!, "Criado — " + DocStructure.Describe(criou), criou.Origin, criou.At, false, string.Empty, p.Text));
                }
            }

            // Structure operations are listed separately because their paragraph may not exist yet
            // in the document.
            foreach (DocSuggestion s in state.Suggestions.Where(s => s.Op is not null && DocumentOf(s, set, state) == doc.Id))
            {
                changes.Add(new DocChange(s.ParagraphId, doc.Id, PieceOf(doc)!, "Estrutura do documento", DocOrigin.Ai, s.At, true, s.Current, s.Proposed));
            }
        }

        if (only is null)
        {
            foreach (DocSuggestion s in state.Suggestions)
            {
                // A non-null data key marks a proposal against the data base; its field label is
                // used when known, otherwise the raw key.
                string? key = DocEditing.DataKey(s.ParagraphId);
                if (key is not null)
                {
                    changes.Add(new DocChange(s.ParagraphId, DataDocument, "Base de dados", GeoPropertyData.Field(key)?.Label ?? key, DocOrigin.Ai, s.At, true, s.Current, s.Proposed));
                }
            }
        }

        return changes;
    }

    /// <summary>A settled edit that changes the text (neither a pending proposal nor an emptied passage).</summary>
    public static bool IsChange(DocChange c) => !IsReveal(c) && !IsBlank(c);

    /// <summary>A pending proposal, still to be revealed to the user.</summary>
    public static bool IsReveal(DocChange c) => c.Pending;

    /// <summary>A change that leaves the passage empty.</summary>
    public static bool IsBlank(DocChange c) => string.IsNullOrWhiteSpace(c.After);

    /// <summary>The row text of a change: its header.</summary>
    public static string Describe(DocChange c) => c.Header;

    // Em qual documento vive a proposta: de onde o parágrafo veio; se nasceu, o
    // documento do que criou.
    public static string? DocumentOf(DocSuggestion s, DocSet set, DocState state)
    {
        // Uma operação já carrega o documento de destino.
        if (s.Op is not null && (JsonNode.Parse(s.Op) as JsonObject)?[StringTable.GetString445()]?[StringTable.GetString1213()]?.GetValue<string>() is { } destino)
        {
            // An operation naming a target document wins over any paragraph lookup.
            return destino;
        }

        // The insert prefix is stripped so the identifier matches the stored insertion or the
        // existing paragraph; when neither matches, null is returned.
        string id = s.ParagraphId.StartsWith(StringTable.GetString1654(), StringComparison.Ordinal) ? s.ParagraphId[StringTable.GetString1654().Length..] : s.ParagraphId;
        return state.Inserts.FirstOrDefault(i => i.Id == id)?.DocumentId ?? set.FindParagraph(id)?.Doc.Id;
    }
}
