using System.Buffers.Text;
using System.Text.Json;

namespace JalteTia.Licensing;

/// <summary>Codificações da prova do Período de Avaliação: Base64URL e leitura de campo JSON.</summary>
public static class Codificacao
{
    /// <summary>Base64URL sem preenchimento.</summary>
    public static string Base64Url(byte[] dados) => System.Buffers.Text.Base64Url.EncodeToString(dados);

    /// <summary>Desfaz <see cref="Base64Url(byte[])"/>; lança <see cref="FormatException"/> se malformado.</summary>
    public static byte[] UnBase64Url(string texto) => System.Buffers.Text.Base64Url.DecodeFromChars(texto.AsSpan());

    /// <summary>O campo de texto do objeto, ou <c>null</c> se faltar ou não for texto.</summary>
    public static string? Json(JsonElement objeto, string campo)
        => objeto.ValueKind == JsonValueKind.Object && objeto.TryGetProperty(campo, out var valor)
           && valor.ValueKind == JsonValueKind.String ? valor.GetString() : null;
}
