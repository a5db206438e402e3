namespace JalteTia.Assistant.Engineering;

public static partial class GeoStamp
{
}
