/*
 * Supplies one shared JSON serializer configuration for the assistant tools.
 */
using System.Text.Encodings.Web;
using System.Text.Json;

namespace JalteTia.Assistant.Mcp;

/// Serialização compartilhada das ferramentas do Assistente.
public static class AssistantJson {
    /// <summary>
    /// Relaxed escaping keeps accented text and HTML characters literal, on one line.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new() {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping, WriteIndented = false
    };
}
