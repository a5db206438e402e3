/*
 * Sealed exception subclass that can only be built from a message string.
 */
namespace JalteTia.Geo.Sigef;

public sealed class SigefModelException : Exception
{
    public SigefModelException(string message) : base(message)
    {
    }
}
