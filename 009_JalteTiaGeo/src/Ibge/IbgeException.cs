namespace JalteTia.Geo.Ibge;

public sealed class IbgeException : Exception
{
}
