using JalteTia.Assistant.Engineering.Reurb;
using JalteTia.Rendering;

namespace JalteTia.Assistant.Engineering.Urban;

/// <summary>As páginas dos documentos urbanos: a planta do loteamento é desenho e compõe-se pela
/// grelha vetorial do REURB; o resto é texto e vai pela rota do Word.</summary>
public static class UrbanDocLayout
{
    public const string ServiceField = "urbano:servico";

    /// <summary>
    /// Relies on the urban kinds being declared contiguously from UrbanPlan to UrbanAreaTable; a
    /// kind added outside that range would not count as urban.
    /// </summary>
    public static bool IsUrban(DocKind kind) => kind >= DocKind.UrbanPlan && kind <= DocKind.UrbanAreaTable;

    public static IReadOnlyList<DocPage> Pages(GeoDoc doc, DocBrand brand)
    {
        if (doc.Kind == DocKind.UrbanPlan) return ReurbDocLayout.BuildPicturePages(doc);   // planta: mesma grelha vetorial
        // Documents without a service field fall back to the text-only setting.
        var bytes = doc.Fields.TryGetValue(UrbanLang.Service, out var service) ? service.Text : UrbanLang.TextOnly;
        var composed = ReurbDocModel.Compose(ReurbDocLayout.ToPiece(doc), brand, UrbanDocModel.Bytes(bytes, brand.DrawingPath));
        return DocxRender.Pages(composed.Bytes, null, composed.Vectors);
    }
}
