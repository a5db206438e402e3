using System.Buffers.Text;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace JalteTia.Licensing;

/// <summary>JSON and Base64URL of the licence token (<see cref="LicenseToken"/>).</summary>
public static class LicenseJson
{
    /// <summary>Options of the token's payload: camelCase names, read without regard to case.</summary>
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);

    /// <summary>Decodes Base64URL without padding; throws <see cref="FormatException"/> on bad input.</summary>
    public static byte[] Base64UrlDecode(string text) => Base64Url.DecodeFromChars(text.AsSpan());
}

/// <summary>Options of the files of <see cref="AccountStore"/>.</summary>
public static class AppJson
{
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);
}

/// <summary>A string holding an unsigned 64-bit number, written as a JSON string; a JSON number is read too.</summary>
public sealed class UlongString : JsonConverter<string>
{
    public override string Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        var value = reader.TokenType == JsonTokenType.Number ? reader.GetUInt64()
            : ulong.Parse(reader.GetString() ?? throw new JsonException(), NumberStyles.None, CultureInfo.InvariantCulture);
        return value.ToString(CultureInfo.InvariantCulture);
    }

    public override void Write(Utf8JsonWriter writer, string value, JsonSerializerOptions options)
        => writer.WriteStringValue(value);
}

/// <summary>An instant read and written in UTC (ISO 8601).</summary>
public sealed class Utc : JsonConverter<DateTimeOffset>
{
    public override DateTimeOffset Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        => reader.GetDateTimeOffset().ToUniversalTime();

    public override void Write(Utf8JsonWriter writer, DateTimeOffset value, JsonSerializerOptions options)
        => writer.WriteStringValue(value.ToUniversalTime());
}

/// <summary><see cref="Utc"/> for an instant that may be null.</summary>
public sealed class UtcNullable : JsonConverter<DateTimeOffset?>
{
    public override bool HandleNull => true;

    public override DateTimeOffset? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        => reader.TokenType == JsonTokenType.Null ? null : reader.GetDateTimeOffset().ToUniversalTime();

    public override void Write(Utf8JsonWriter writer, DateTimeOffset? value, JsonSerializerOptions options)
    {
        if (value is { } v) writer.WriteStringValue(v.ToUniversalTime());
        else writer.WriteNullValue();
    }
}

/// <summary>Reading of the site's JSON answers without throwing: a missing or mistyped field gives null.</summary>
public static class JsonHelpers
{
    /// <summary>Options of the request bodies (names as written in the anonymous objects).</summary>
    public static readonly JsonSerializerOptions SerializerOptions = new();

    /// <summary>The field, or <c>default</c> (Undefined) when the element is no object or lacks it.</summary>
    public static JsonElement JsonGetValue(this JsonElement element, string name)
        => element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) ? value : default;

    public static string? JsonGetString(this JsonElement element, string name)
        => element.JsonGetValue(name) is { ValueKind: JsonValueKind.String } value ? value.GetString() : null;

    public static int? JsonGetInt(this JsonElement element, string name)
        => element.JsonGetValue(name) is { ValueKind: JsonValueKind.Number } value && value.TryGetInt32(out var n) ? n : null;

    public static bool JsonGetBool(this JsonElement element, string name)
        => element.JsonGetValue(name).ValueKind == JsonValueKind.True;

    public static DateTimeOffset? JsonGetTime(this JsonElement element, string name)
        => element.JsonGetString(name) is { } text
           && DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var time)
            ? time.ToUniversalTime()
            : null;
}
