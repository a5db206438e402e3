namespace JalteTia.Geo.Points
{
    /// <summary>
    /// Представляет код точки вместе с его слоем, цветом и параметрами.
    /// </summary>
    /// <param name="Code">Код точки в формате строки</param>
    /// <param name="Layer">Имя слоя для точки с указанным кодом</param>
    /// <param name="Color">Цвет точки</param>
    /// <param name="Link">Флаг линкования точки</param>
    /// <param name="Limit">Тип предела точки</param>
    public sealed record PointCode(string Code, string Layer, int Color, bool Link = false, LimitType Limit = LimitType.Artificial)
    {
    }
}
