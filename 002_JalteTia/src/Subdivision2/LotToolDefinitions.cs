/*
 * Registers one read-only assistant tool that checks a subdivision scene and supplies the handler
 * that answers it. GetToolDefinitions yields the definition lazily and binds
 * CheckLoteamentoSceneAsync as the handler delegate. When the tool is invoked, the handler asks
 * LoteamentoScene for a guide over the context's document. It then reshapes that guide into a JSON
 * object holding the next command, its text and the state of each step.
 */
using System.Text.Json.Nodes;
using Schemas;
using JalteTia.Assistant.Engineering.Loteamento;
using JalteTia.Assistant.Mcp;
using JalteTia.Core.Model;

namespace Subdivision2;

/// <summary>Ferramentas de conferência da cena.</summary>
internal static class LotToolDefinitions
{
    /// <summary>Roteiro do loteamento — próximo comando e estado de cada passo.</summary>
    public static IEnumerable<ToolDefinition> GetToolDefinitions()
    {
        // The trailing false in the schema tuple marks subdivisionId as not required, so a call
        // with no arguments still satisfies the schema.
        yield return new ToolDefinition(
            "loteamento_scene_check",
                "Inspeciona a cena de um loteamento e devolve (a) a lista COMPLETA dos objetos aptos a envio ao segundo " +
                "plano — todo o envelope da quadra, as vias, as linhas de eixo, a área verde, a área dos lotes, os pontos " +
                "e rótulos, um item a item —, exatamente as entidades que direct_background_selected converte; e (b) o " +
                "estado de cada regra da cena — as cotas cerrem, a soma dos lotes bate com o envelope, nenhuma medida " +
                "em escala de projeto e o rótulo das quadras, com o motivo de cada uma que falha. Conferência sem " +
                "vínculo: o corrija_as_cotas cotas-preto (ação VISUAL, SEM referência externa atualizável) não aparece " +
                "como inconforme; os grips das medidas de GERÊNCIA e de VIAS (cotas de vínculo) aparecem como sidecars e " +
                "a GT-02 é cabeçalho — as passagens de pedestres entram na bandeira GT-01 do canhoto. Os rótulos de " +
                "pavimentação e as dimensões da numeração dos lotes são recriados pelos passos seguintes e não entram no " +
                "envio — logo não contam como sobra. Usa scene_audit_for_background sob o capô; os grips dos rótulos " +
                "aparecem como sidecars.",
            "Conferência da cena de loteamento",
            SchemaHelpers.BuildObject(new (string, JsonObject, bool)[]
            {
                ("subdivisionId", new JsonObject { ["type"] = "string", ["description"] = "ID da quadra/loteamento a conferir (opcional). Sem ele, usa o 1º envelope da cena ou, na falta, o seu 1º vértice." }, false)
            }),
            ToolKind.Read,
            CheckLoteamentoSceneAsync,
            null);
    }

    /// <summary>
    /// The whole handler runs synchronously and works only from ctx.Document. Nothing here awaits,
    /// and the result is wrapped at the end.
    /// </summary>
    static Task<ToolOutcome> CheckLoteamentoSceneAsync(ToolContext ctx)
    {
        Document document = ctx.Document;
        LoteamentoGuide guide = LoteamentoScene.Guide(document);

        JsonObject result = new()
        {
            ["nextCommand"] = guide.NextCommand,
            ["nextText"] = guide.NextText,
            ["steps"] = new JsonArray(guide.Steps.Select((LoteamentoStep step, int i) => (JsonNode)new JsonObject
            {
                ["n"] = i + 1,
                ["done"] = step.Done,
                ["note"] = step.Note,
                ["warning"] = step.Warning
            }).ToArray())
        };
        // Task.FromResult returns an already completed task, which fits the asynchronous handler
        // signature without any real asynchronous work.
        return Task.FromResult(ToolOutcome.Json(result));
    }
}
