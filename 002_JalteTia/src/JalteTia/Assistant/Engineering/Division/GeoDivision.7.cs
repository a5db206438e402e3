namespace JalteTia.Assistant.Engineering.Division;

public static partial class GeoDivision
{
}
