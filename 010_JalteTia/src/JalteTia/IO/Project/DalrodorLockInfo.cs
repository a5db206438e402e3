using System.Text.Json.Serialization;
namespace JalteTia.IO.Project;
/// <summary>
/// Serialized with Portuguese JSON names, so renaming properties keeps the file format as long as
/// the attributes stay.
/// </summary>
public sealed class DalrodorLockInfo {
    [JsonPropertyName("usuario")]
    public string User
    {
        get => awO;
        set => awO = value;
    }
    private string awO = string.Empty;

    [JsonPropertyName("maquina")]
    public string Machine
    {
        get => awo;
        set => awo = value;
    }
    private string awo = string.Empty;

    [JsonPropertyName("processo")]
    public int ProcessId
    {
        get => awP;
        set => awP = value;
    }
    private int awP;

    [JsonPropertyName("desde")]
    public DateTimeOffset Since
    {
        get => awp;
        set => awp = value;
    }
    private DateTimeOffset awp;

    /// <summary>
    /// Shows only the local hour and minute, so a lock held since an earlier day reads like one
    /// from today.
    /// </summary>
    public string Describe() => $"""
        {User} em {Machine}, desde {Since.LocalDateTime:HH:mm}
        """;
}
