/*
 * JSON-serializable lock holder: user, machine, process id and start time, with property names set
 * by attributes.
 */
using System.Text.Json.Serialization;
namespace JalteTia.IO.Project;
public sealed class DalrodorLockInfo {
    [JsonPropertyName("usuario")]
    public string User
    {
        get => _user;
        set => _user = value;
    }
    private string _user = string.Empty;

    [JsonPropertyName("maquina")]
    public string Machine
    {
        get => _machine;
        set => _machine = value;
    }
    private string _machine = string.Empty;

    [JsonPropertyName("processo")]
    public int ProcessId
    {
        get => _processId;
        set => _processId = value;
    }
    private int _processId;

    [JsonPropertyName("desde")]
    public DateTimeOffset Since
    {
        get => _since;
        set => _since = value;
    }
    private DateTimeOffset _since;

    /// <summary>
    /// The raw literal drops its indentation and prints user, machine and the start time as local
    /// hours and minutes, such as 14:05.
    /// </summary>
    public string Describe() => $"""
        {User} em {Machine}, desde {Since.LocalDateTime:HH:mm}
        """;
}
