/*
 * Persists one latest UTC instant through Save; Load's result may be null.
 */
namespace JalteTia.Licensing;

public interface IClockMirror
{
    DateTimeOffset? Load();
    void Save(DateTimeOffset maxUtc);
}
