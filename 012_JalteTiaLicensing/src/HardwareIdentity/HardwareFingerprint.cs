/*
 * Reads the firmware SMBIOS table on Windows and turns it into a hardware fingerprint of BIOS,
 * system and baseboard maker, model and serial strings plus the system UUID. ReadSystemFingerprint
 * asks kernel32 for the raw table through ReadRawTable and hands the bytes to ParseSmbios.
 * ParseSmbios walks the structures one by one, using ReadStrings to find each structure's string
 * set and where the next structure starts. GetString resolves a structure's string references, and
 * NormalizeSerial and FormatUuid turn placeholder serials and weak UUIDs into null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;

namespace HardwareIdentity;

internal sealed class HardwareFingerprint
{
    private const int RsmbProvider = 0x52534d42; // "RSMB".

    private string uuid;
    private string systemMaker;
    private string systemModel;
    private string systemSerial;
    private string boardMaker;
    private string boardModel;
    private string boardSerial;
    private string biosMaker;

    /// <summary>
    /// Private so instances come only from ParseSmbios, which fills the properties through their
    /// private setters.
    /// </summary>
    private HardwareFingerprint()
    {
    }

    /// <summary>Gets SMBIOS structure type 1 UUID as a lowercase hexadecimal string.</summary>
    public string Uuid { get => uuid; private set => uuid = value; }

    /// <summary>Gets SMBIOS structure type 1 manufacturer.</summary>
    public string SystemMaker { get => systemMaker; private set => systemMaker = value; }

    /// <summary>Gets SMBIOS structure type 1 product name.</summary>
    public string SystemModel { get => systemModel; private set => systemModel = value; }

    /// <summary>Gets SMBIOS structure type 1 serial number.</summary>
    public string SystemSerial { get => systemSerial; private set => systemSerial = value; }

    /// <summary>Gets SMBIOS structure type 2 manufacturer.</summary>
    public string BoardMaker { get => boardMaker; private set => boardMaker = value; }

    /// <summary>Gets SMBIOS structure type 2 product name.</summary>
    public string BoardModel { get => boardModel; private set => boardModel = value; }

    /// <summary>Gets SMBIOS structure type 2 serial number.</summary>
    public string BoardSerial { get => boardSerial; private set => boardSerial = value; }

    /// <summary>Gets SMBIOS structure type 0 BIOS manufacturer.</summary>
    public string BiosMaker { get => biosMaker; private set => biosMaker = value; }

    /// <summary>Gets a normalized board anchor string combining UUID and board serial when available.</summary>
    public string Anchor => Uuid is not null || BoardSerial is not null ? $"smbios:uuid={Uuid}+board={BoardSerial}" : null;

    /// <summary>
    /// Captures a normalized SMBIOS telemetry snapshot on supported operating systems.
    /// </summary>
    /// <returns>A normalized SMBIOS snapshot, or <see langword="null"/> when unsupported.</returns>
    public static HardwareFingerprint ReadSystemFingerprint()
    {
        // On other platforms no native call is attempted and the caller gets null instead of an
        // exception.
        if(!OperatingSystem.IsWindows())
        {
            return null;
        }

        try
        {
            // ParseSmbios does not return null, so null here comes only from ReadRawTable
            // rejecting the size or write count.
            return ReadRawTable() is { } raw && ParseSmbios(raw) is { } snapshot ? snapshot : null;
        }
        catch(Exception ex) when(ex is DllNotFoundException or EntryPointNotFoundException)
        {
            return null;
        }
    }

    /// <summary>
    /// Parses raw SMBIOS bytes into a normalized telemetry snapshot.
    /// </summary>
    /// <param name="raw">The raw SMBIOS table bytes, including the 8-byte Windows RawSMBiosData header.</param>
    /// <returns>A normalized SMBIOS telemetry snapshot.</returns>
    public static HardwareFingerprint ParseSmbios(byte[] raw)
    {
        ArgumentNullException.ThrowIfNull(raw);
        // Starts past the header so the first byte read is the type of the first SMBIOS structure.
        var offset = 8;
        bool systemSeen = false, boardSeen = false;
        var snap = new HardwareFingerprint();
        while(offset + 4 <= raw.Length)
        {
            var type = raw[offset];
            var length = raw[offset + 1];
            // A formatted area under 4 bytes or one running past the buffer means the data is
            // corrupt, so parsing stops and returns whatever was gathered so far.
            if(length < 4 || offset + length > raw.Length)
            {
                break;
            }
            var strings = ReadStrings(raw, offset + length, out var next);
            // Only the first structure of types 0, 1 and 2 is used. For type 0 the null check
            // means a later type 0 can still fill BiosMaker if the first gave no string.
            if(type == 0 && snap.BiosMaker is null)
            {
                snap.BiosMaker = GetString(4, raw, offset, length, strings);
            }
            else if(type == 1 && !systemSeen)
            {
                systemSeen = true;
                snap.SystemMaker = GetString(4, raw, offset, length, strings);
                snap.SystemModel = GetString(5, raw, offset, length, strings);
                snap.SystemSerial = NormalizeSerial(GetString(7, raw, offset, length, strings));
                // The UUID sits at bytes 8 to 23 of the formatted area, so a structure needs at
                // least 24 bytes (0x18) to hold it.
                snap.Uuid = length >= 0x18 ? FormatUuid(raw.AsSpan(offset + 8, 16)) : null;
            }
            else if(type == 2 && !boardSeen)
            {
                boardSeen = true;
                snap.BoardMaker = GetString(4, raw, offset, length, strings);
                snap.BoardModel = GetString(5, raw, offset, length, strings);
                snap.BoardSerial = NormalizeSerial(GetString(7, raw, offset, length, strings));
            }
            else if(type == 127)
            {
                // Type 127 marks the end of the table, so any bytes after it are ignored.
                break;
            }
            offset = next;
        }
        return snap;
    }

    /// <summary>
    /// Normalizes a candidate SMBIOS identifier by rejecting placeholders and whitespace-only values.
    /// </summary>
    /// <param name="value">The candidate identifier to normalize.</param>
    /// <returns>A normalized identifier, or <see langword="null"/> when the value is unavailable or invalid.</returns>
    public static string NormalizeSerial(string value)
    {
        // Null becomes empty and is rejected by the length test. Comparisons below are
        // case-insensitive because of the lowering here.
        var normalized = (value ?? string.Empty).Trim().ToLowerInvariant();
        // Rejects filler such as "0000" or "ffff-ffff", where every character repeats the first
        // one or is a space, dash or dot.
        if(normalized.Length < 4 || normalized.All(ch => ch == normalized[0] || ch is ' ' or '-' or '.'))
        {
            return null;
        }
        return (normalized switch
        {
            "o.e.m" or "none" or "null" or "unknown" or "invalid" or "fillrdim" => true,
            _ => false
        }) || normalized.Contains("type1productconfigid", StringComparison.Ordinal) || normalized.Contains("baseboardsn", StringComparison.Ordinal) || normalized.Contains("chassisasset", StringComparison.Ordinal) || normalized.Contains("o.e.m.", StringComparison.Ordinal) || normalized.Contains("not applicable", StringComparison.Ordinal) || normalized.Contains("system manufacturer", StringComparison.Ordinal) || normalized.Contains("system product name", StringComparison.Ordinal) || normalized.Contains("system version", StringComparison.Ordinal) || normalized.Contains("to be filled by o.e.m.", StringComparison.Ordinal) ? null : normalized;
    }

    private static string FormatUuid(ReadOnlySpan<byte> bytes)
    {
        var distinct = new HashSet<byte>();
        foreach(var value in bytes)
        {
            distinct.Add(value);
        }
        var hex = Convert.ToHexString(bytes).ToLowerInvariant();
        // Fewer than six distinct byte values among the 16 UUID bytes is treated as a filler UUID
        // rather than a real one.
        var invalid = distinct.Count < 6 || hex == "000000000000000000000000000000000000" || hex == "00000000000000000000000000000000";
        return !invalid ? hex : null;
    }

    private static List<string> ReadStrings(byte[] data, int start, out int next)
    {
        var strings = new List<string>();
        // Each string is null-terminated. The loop stops at the extra null that ends the set.
        while(start < data.Length && data[start] != 0)
        {
            var end = Array.IndexOf(data, (byte)0, start);
            if(end < 0)
            {
                end = data.Length;
            }
            strings.Add(Encoding.Latin1.GetString(data, start, end - start));
            start = end + 1;
        }
        // Works out where the next structure starts. An empty set is two nulls, so it skips two
        // bytes. For "A\0B\0\0" at s, start ends at s+4 on the closing null, so the next structure
        // starts at s+5.
        next = strings.Count == 0 ? start + 2 : start + 1;
        return strings;
    }

    [SupportedOSPlatform("windows")]
    private static byte[] ReadRawTable()
    {
        // A first call with a null buffer returns the size the table needs. Zero means failure,
        // and sizes above 1 MiB are refused.
        var size = FirmwareNative.GetSystemFirmwareTable(RsmbProvider, 0, null, 0);
        if(size > 1048576 || size == 0)
        {
            return null;
        }
        var buffer = new byte[size];
        var written = FirmwareNative.GetSystemFirmwareTable(RsmbProvider, 0, buffer, size);
        if(written == 0 || written > size)
        {
            return null;
        }
        // Trims the buffer to the byte count the second call actually wrote.
        return buffer[..(int)written];
    }

    private static string GetString(int field, byte[] data, int offset, int length, List<string> strings)
    {
        // The byte at the field offset is a 1-based index into the string set. Zero means no
        // string, and the field must lie inside the formatted area.
        if(field < length && data[offset + field] is var index && index > 0 && index <= strings.Count)
        {
            return strings[index - 1];
        }
        return null;
    }

    private static class FirmwareNative
    {
        [DllImport("kernel32.dll", EntryPoint = "GetSystemFirmwareTable", ExactSpelling = true, SetLastError = true)]
        public static extern uint GetSystemFirmwareTable(uint provider, uint tableId, byte[] buffer, uint bufferSize);
    }
}
