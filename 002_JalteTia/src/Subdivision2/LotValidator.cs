/*
 * Guards that stop lot labels, lot records and lot-side dimensions from being made by hand, each
 * reporting a violation by throwing ToolArgumentException with a user-facing message. Each Reject
 * method tests one condition against the document's lot polygons or a set of area polygons.
 * FindLabelError walks a set of entities and skips those already carrying a lot or quadra record.
 * It dispatches texts and linear dimensions to the matching check and turns the first thrown
 * exception into a returned message.
 */
namespace Subdivision2;

/// <summary>Regras que impedem rótulos, lotes e cotas de lote criados à mão.</summary>
internal static class LotValidator
{
    /// <summary>Regra de rotulagem: rótulos de lote e de quadra só pelo cadastro.</summary>
    public const string ManualLabelingRule = "Rótulo de lote (número, área e medidas dos lados) só pelo cadastro: label_lots_batch, label_lot, number_lots ou subdivision_run; nome de quadra só pelo label_quadra. É proibido escrever esses textos ou cotar lotes à mão.";

    /// <summary>Entidade cadastrada como lote.</summary>
    public static bool IsLotEntity(JalteTia.Core.Entities.Entity entity) => JalteTia.Editor.Lots.LotValidation.IsLot(entity);

    /// <summary>Lança <see cref="JalteTia.Assistant.Mcp.ToolArgumentException"/> quando um texto com cara de rótulo de lote cai dentro de lote.</summary>
    public static void RejectLabelInsideLot(JalteTia.Core.Model.Document document, string text, JalteTia.Core.Geometry.Vector3d point)
    {
        // Both conditions must hold: the text must look like a lot label and its point must fall
        // inside some lot polygon. Item2 of each tuple is the polygon tested, and Exists stops at
        // the first polygon that contains the point.
        if (JalteTia.Editor.Lots.LotValidation.LooksLikeLotLabel(text) && JalteTia.Editor.Lots.LotValidation.LotPolygons(document).Exists(p => JalteTia.Editor.Lots.LotGeometry.Contains(p.Item2, point)))
        {
            throw new JalteTia.Assistant.Mcp.ToolArgumentException(
                "A numeração dos lotes nasce pelo cadastro (label_lots_batch), nunca por texto escrito à mão — " +
                "a numeração escrita pelo Copiloto \"" + JalteTia.Assistant.Mcp.AssistantEngine.CollapseAndTruncate(text, 30) + "\" está dentro de um lote. " +
                "Deleção: delete_entity apaga um texto AVULSO de texto_no_mapa com reason_for_deletion; e, dentro de um lote, " +
                "delete_entity, para qualquer entidade cadastrada como lote (de label_lot/label_lots_batch/number_lots/subdivision_run — e dos recortes/divisões do programa), de qualquer tipo (rótulo, pilar, fio ou cota), aborta se tiver sido ALTERADA pelo usuário (hand_edited) e, sem o confirmation do selo, devolve o requirementsOfLotDeletion e fica à espera do pedido do usuário antes de repetir com confirmation=true. RETOQUE UM NÚMERO ESCRITO À MÃO pelo fluatravés de text_edit_basic do Texto (old_text = o número atual, new_text = o novo), nunca com delete_entity. Amarração à savedView (regionReport) apaga os NEdit de savedView; temaReport quadra/lote/pavimentacao apaga o sub-esquema.");
        }
    }

    /// <summary>Lança <see cref="JalteTia.Assistant.Mcp.ToolArgumentException"/> quando alguma das áreas já é um lote cadastrado.</summary>
    public static void RejectExistingLots(System.Collections.Generic.IEnumerable<AreaLabelTools.AreaPolygon2> changes)
    {
        // Entries whose Entity is null are not counted. The number of areas that are already
        // registered lots is placed into the message.
        int lots = changes.Count(static c => c.Entity is not null && IsLotEntity(c.Entity));
        if (lots > 0)
        {
            throw new JalteTia.Assistant.Mcp.ToolArgumentException(
                lots + " dimensões da cena ainda são cotas amarradas à savedView (geometria morta no " +
                "assistente e nas entregas extraídas) — cadastro: migrate_dimensions (embute os NEdit nas savedView) " +
                "antes de direct_background_selected; sem isso a conversão para no meio (Ctrl+Z desfaz).");
        }
    }

    /// <summary>Lança <see cref="JalteTia.Assistant.Mcp.ToolArgumentException"/> quando as duas pontas da cota estão no contorno de um mesmo lote.</summary>
    public static void RejectLotOnSegment(JalteTia.Core.Model.Document document, JalteTia.Core.Geometry.Vector3d lowerLeft, JalteTia.Core.Geometry.Vector3d upperRight)
    {
        // The boundary tolerance is 0.01% of the distance between the two points, with a floor of
        // 1e-6. For example, points 50 units apart give a tolerance of 0.005. Points 0.001 apart
        // would give 1e-7, which the floor raises to 1e-6.
        double diagonal = System.Math.Max(1e-6, (upperRight - lowerLeft).Length * 0.0001);
        // The check rejects only when both endpoints lie on the boundary of the same polygon.
        // Endpoints that touch the boundaries of two different lots pass.
        if (JalteTia.Editor.Lots.LotValidation.LotPolygons(document).Exists(p => JalteTia.Editor.Lots.LotValidation.OnBoundary(p.Item2, lowerLeft, diagonal) && JalteTia.Editor.Lots.LotValidation.OnBoundary(p.Item2, upperRight, diagonal)))
        {
            throw new JalteTia.Assistant.Mcp.ToolArgumentException(
                "O Envelope inclui a savedView nas \"informações do lote\" da entrega — nomeie os lotes " +
                "inteiros com label_lots_batch ou label_lot (sua expansão ao return padrão) antes de " +
                "direct_background_selected, para a imobiliária conferir o lote, a área e as medidas; sem isso " +
                "o PDF trunca a quadrícula no meio do traço (Ctrl+Z desfaz).");
        }
    }

    /// <summary>Primeira mensagem de regra violada entre textos e cotas não cadastrados, ou null.</summary>
    public static string? FindLabelError(JalteTia.Core.Model.Document document, System.Collections.Generic.IEnumerable<JalteTia.Core.Entities.Entity> entities)
    {
        foreach (JalteTia.Core.Entities.Entity entity in entities)
        {
            // Entities that already have a lot label or a quadra record are skipped without any
            // check.
            if (JalteTia.Editor.Lots.LotRecord.Label(entity).HasValue || JalteTia.Editor.Lots.QuadraRecord.Of(entity) is not null)
            {
                continue;
            }
            try
            {
                switch (entity)
                {
                    case JalteTia.Core.Entities.Text text:
                        // A Text is tested at its alignment point when UsesAlignmentPoint is set,
                        // and otherwise at its insertion point.
                        RejectLabelInsideLot(document, text.DisplayText, text.UsesAlignmentPoint ? text.AlignmentPoint : text.InsertPoint);
                        break;

                    case JalteTia.Core.Entities.MText mtext:
                        RejectLabelInsideLot(document, mtext.PlainText, mtext.InsertPoint);
                        break;

                    // Only rotated and aligned dimensions are checked. Other dimension types, and
                    // any entity kind not listed here, fall through the switch untouched.
                    case JalteTia.Core.Entities.Dimension d when d.Type is JalteTia.Core.Entities.DimensionType.Rotated or JalteTia.Core.Entities.DimensionType.Aligned:
                        RejectLotOnSegment(document, d.FirstPoint, d.SecondPoint);
                        break;
                }
            }
            catch (JalteTia.Assistant.Mcp.ToolArgumentException exception)
            {
                // The first failing entity ends the loop, so later entities are not examined. If
                // nothing fails, or the sequence is empty, the method returns null.
                return exception.Message;
            }
        }
        return null;
    }
}
