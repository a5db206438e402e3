using System.Text.Json.Nodes;
using JalteTia.Core.Model;

namespace JalteTia.Assistant.Engineering;

/// <summary>
/// Лист ЧГД, полученный при раскладке.
/// </summary>
/// <param name="Layout">Вкладка листа.</param>
/// <param name="Number">Номер листа.</param>
/// <param name="Record">Данные листа.</param>
public sealed record GeoSheetPage(Layout Layout, int Number, JsonObject Record);

/// <summary>
/// Итог инструмента раскладки листов ЧГД.
/// </summary>
/// <param name="Layouts">Имена созданных вкладок.</param>
/// <param name="Plan">План-схема разбивки.</param>
/// <param name="PreviousScale">Предыдущий масштаб до обработки.</param>
public sealed record GeoSheetResult(
    IReadOnlyList<string> Layouts,
    GeoSheetPlan Plan,
    int PreviousScale)
{
    /// <summary>
    /// Not a positional parameter, so callers set it in an object initializer; when left unset it
    /// stays zero, which reads the same as a run that removed no leaders.
    /// </summary>
    public int LeadersRemoved { get; init; }
}
