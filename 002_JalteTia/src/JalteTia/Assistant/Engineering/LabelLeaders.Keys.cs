namespace JalteTia.Assistant.Engineering;

// The entity-data records the label leaders look for: the point marks, the confrontante cards, and
// the stamp a leader carries of its card (a hidden record name and field, returning their own name).
internal static class AppData
{
    public const string PointRecord = PointSurvey.RecordName;
    public const string CardRecord = GeoConfrontanteCard.RecordName;
    public const string CardLeaderRecord = nameof(CardLeaderRecord);
    public const string CardLeaderHandleField = nameof(CardLeaderHandleField);
}
