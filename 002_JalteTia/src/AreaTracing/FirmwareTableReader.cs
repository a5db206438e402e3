/*
 * Builds a text identity for the machine from the raw SMBIOS firmware table, using the UUID of the
 * first system-information structure and the serial string of the first baseboard structure.
 * ReadFirmwareIdentity fetches the table and hands the filled part to ParseSmbiosIdentity, which
 * walks the structures and then drops either value if it looks like a placeholder. The surviving
 * parts are joined with a prefix and a separator from the string table. The result is null when
 * the table can't be read or neither part survives.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using Localization;

namespace AreaTracing;

/// <summary>
///     Reads the machine's SMBIOS table and derives an identity from the system UUID and the
///     baseboard serial, skipping placeholder values.
/// </summary>
internal static class FirmwareTableReader
{
    // 'RSMB': raw SMBIOS firmware table provider.
    private const uint RawSmbiosProvider = 0x52534D42;

    [DllImport("kernel32.dll", EntryPoint = "GetSystemFirmwareTable", ExactSpelling = true, SetLastError = true)]
    private static extern uint GetSystemFirmwareTable(uint provider, uint tableId, byte[] buffer, uint bufferSize);

    public static string ReadFirmwareIdentity()
    {
        if (!OperatingSystem.IsWindows())
            return null;

        try
        {
            // A table larger than 256 KiB is not copied; the call then returns the size it needs
            // instead, which fails the size check below and yields null.
            var buffer = new byte[256 * 1024];
            var size = GetSystemFirmwareTable(RawSmbiosProvider, 0, buffer, (uint)buffer.Length);
            // Only the bytes actually written are parsed, and a zero return means the call failed.
            return size != 0 && size <= buffer.Length
                ? ParseSmbiosIdentity(buffer.AsSpan(0, (int)size).ToArray())
                : null;
        }
        catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException)
        {
            return null;
        }
    }

    internal static string ParseSmbiosIdentity(byte[] data)
    {
        byte[] uuid = null;
        string serial = null;
        var baseboardSeen = false;
        var systemSeen = false;
        // The raw table starts with an 8-byte header.
        var offset = 8;
        while (offset + 4 <= data.Length)
        {
            var type = data[offset];
            int length = data[offset + 1];
            // Type 127 marks the end of the table. A length under 4, or a formatted area running
            // past the data, also stops the walk, and whatever was found so far is kept.
            if (type == 127 || length < 4 || offset + length > data.Length)
                break;

            // The structure's string area ends with a double zero.
            var end = offset + length;
            // If no double zero is found, end stops at the last index, and the next offset then
            // lies past the data, so the outer loop ends.
            while (end + 1 < data.Length && (data[end] != 0 || data[end + 1] != 0))
                end++;

            // Type 1: system information, UUID at offset 8.
            if (type == 1 && !systemSeen)
            {
                systemSeen = true;
                // Only the first type 1 structure counts, even when it is shorter than 24 bytes
                // and so has no UUID.
                uuid = length >= 24 ? data[(offset + 8)..(offset + 24)] : null;
            }

            // Type 2: baseboard information, serial string index at offset 7.
            if (type == 2 && !baseboardSeen)
            {
                baseboardSeen = true;
                // Splitting on zeros makes strings[0] string number 1: with the string area "A",
                // zero, "B", index byte 2 picks "B". Index 0 means no string, and an index past
                // the array gives null.
                var strings = Encoding.Latin1
                    .GetString(data, offset + length, Math.Max(0, Math.Min(end, data.Length) - offset - length))
                    .Split('\0');
                int index = length > 7 ? data[offset + 7] : 0;
                serial = index >= 1 && index <= strings.Length ? strings[index - 1] : null;
            }

            // Skips both terminating zeros to reach the next structure's header.
            offset = end + 2;
        }

        // Each part is dropped on its own. A valid serial with a placeholder UUID still gives an
        // identity, and the null UUID text concatenates as an empty string.
        var uuidText = uuid == null || IsPlaceholderUuid(uuid) ? null : ToHex(uuid);
        var serialText = serial == null || IsPlaceholderSerial(serial) ? null : serial.Trim().ToLowerInvariant();
        if (uuidText == null && serialText == null)
            return null;

        return StringTable.FirmwareIdentityPrefix() + uuidText + StringTable.FirmwareIdentitySeparator() + serialText;
    }

    private static bool IsPlaceholderUuid(byte[] uuid)
    {
        var hex = ToHex(uuid);
        // Fewer than 6 distinct byte values counts as a placeholder; for example, sixteen equal
        // bytes form a set of size 1.
        return new HashSet<byte>(uuid).Count < 6
               || hex == StringTable.PlaceholderUuid1()
               || hex == StringTable.PlaceholderUuid2();
    }

    private static bool IsPlaceholderSerial(string serial)
    {
        var s = serial.Trim().ToLowerInvariant();
        // Trimmed serials under 4 characters are treated as placeholders.
        if (s.Length < 4)
            return true;

        // A serial made of one repeated character (separators aside) is a placeholder.
        var varied = false;
        // The serial "1111-1111" has no character other than the first, a space, a dash or a dot,
        // so it stays not varied and counts as a placeholder.
        foreach (var ch in s)
            varied |= ch != s[0] && ch != ' ' && ch != '-' && ch != '.';
        if (!varied)
            return true;

        if (s == StringTable.PlaceholderSerial1() || s == StringTable.PlaceholderSerial2() ||
            s == StringTable.PlaceholderSerial3() || s == StringTable.PlaceholderSerial4() ||
            s == StringTable.PlaceholderSerial5() || s == StringTable.PlaceholderSerial6() ||
            s == StringTable.PlaceholderSerial7() || s == StringTable.PlaceholderSerial8() ||
            s == StringTable.PlaceholderSerial9() || s == StringTable.PlaceholderSerial10() ||
            s == StringTable.PlaceholderSerial11() || s == StringTable.PlaceholderSerial12() ||
            s == StringTable.PlaceholderSerial13() || s == StringTable.PlaceholderSerial14())
            return true;

        // Fragments are pipe-separated, and any one found in the lowercased serial marks it as a
        // placeholder.
        foreach (var fragment in StringTable.PlaceholderSerialFragments().Split('|'))
        {
            if (s.Contains(fragment, StringComparison.Ordinal))
                return true;
        }

        return false;
    }

    private static string ToHex(byte[] bytes)
    {
        var sb = new StringBuilder(bytes.Length * 2);
        foreach (var b in bytes)
            sb.Append(b.ToString(StringTable.HexByteFormat(), CultureInfo.InvariantCulture));
        return sb.ToString();
    }
}
