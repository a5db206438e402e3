namespace JalteTia.Assistant.Engineering;

/// <summary>Entity-data keys read across the engineering parts.</summary>
public static partial class AppDataKeys
{
    /// <summary>The record a gleba's cards are drawn from: the perimeter's own record on its polyline.</summary>
    public const string CardSubject = GeoPerimeter.RecordName;
}
