namespace JalteTia.Assistant.Engineering;

/// <summary>The result of changing the project's scale — its old and new scale, and what happened
/// on the drawing: the labels re-laid-out (<see cref="Labels"/>) and how many point table pages
/// were rebuilt (<see cref="TablePages"/>).</summary>
public sealed record ProjectScaleChange(int Previous, int Scale, LabelArrangeResult Labels, int TablePages = 0)
{
    /// <summary>The line for this change: "Escala do projeto: 1:200.", with the effects behind.</summary>
    public string Summary => Previous != Scale
        ? "Escala do projeto: " + ProjectScale.Format(Scale) + "."
          + (Labels is not null && Labels.Points > 0 ? " " + Labels.Summary : string.Empty)
          + (TablePages > 0 ? " A planilha de pontos passou a caber na folha." : string.Empty)
        : "Escala do projeto: " + ProjectScale.Format(Scale) + " (já era essa).";
}
