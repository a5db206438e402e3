using System.Collections.Concurrent;
using System.IO;
using System.Text;
using StringTables;

namespace JalteTia.Fonts.Shx;

/// <summary>
/// <para>
/// A single Autodesk SHX font: a file of vector shapes plus the font-level metric bytes.
/// </para>
/// <para>
/// Three container variants are handled: <b>shapes</b>, <b>unifont</b> and <b>bigfont</b>.
/// In the shapes and unifont variants the metrics block is shape 0; in a big font it is the
/// map entry with key 0.
/// </para>
/// </summary>
public sealed class ShxFont
{
    // CJK double-byte code pages: 932 Japanese, 936 Chinese Simplified, 949 Korean, 950 Chinese Traditional.
    private static readonly int[] bigFontCodePages = [932, 936, 949, 950];

    private Dictionary<string, int> shapeNames = new(StringComparer.OrdinalIgnoreCase);

    // number -> offset and length of its compiled bytes within the file.
    private readonly Dictionary<int, (int Offset, int Length)> shapes;
    private readonly (int First, int Last)[] escapeRanges;
    private readonly byte[] data;
    private readonly ConcurrentDictionary<int, ShxGlyph> glyphs = new();

    private ShxFont(
        string fileName,
        ShxFontKind kind,
        byte[] data,
        Dictionary<int, (int Offset, int Length)> specs,
        (int First, int Last)[] escapeRanges,
        string fontName,
        int above,
        int below,
        int modes)
    {
        FileName = fileName;
        Kind = kind;
        this.data = data;
        shapes = specs;
        this.escapeRanges = escapeRanges;
        FontName = fontName;
        Above = above;
        Below = below;
        Modes = modes;
    }

    /// <summary>Name of the file the font was read from, e.g. <c>romans.shx</c>.</summary>
    public string FileName { get; }

    public ShxFontKind Kind { get; }

    /// <summary>Name as declared in the metrics block. Empty when the file declares none.</summary>
    public string FontName { get; }

    /// <summary>First metric byte of the metrics block.</summary>
    public int Above { get; }

    public int Below { get; }
    public int Modes { get; }

    /// <summary>Number of shapes defined in the file.</summary>
    public int ShapeCount => shapes.Count;

    public bool HasShape(int number) => shapes.ContainsKey(number);

    /// <summary>Shape number for a declared shape name, case-insensitively, or null when the file
    /// declares no such shape.</summary>
    public int? ShapeNumberByName(string name) => shapeNames.TryGetValue(name, out var number) ? number : null;

    /// <summary>Reads and parses a file from disk.</summary>
    public static ShxFont Load(string path) => Parse(Path.GetFileName(path), File.ReadAllBytes(path));

    /// <summary>Parses an SHX font already in memory.</summary>
    public static ShxFont Parse(string fileName, byte[] data)
    {
        // The header text ends at the first 0x1A within the first 64 bytes; data after that byte
        // is binary, so the reader starts one past it.
        var eof = Array.IndexOf(data, (byte)0x1A, 0, Math.Min(data.Length, 64));
        if (eof < 0) throw new InvalidDataException(fileName + ": missing the 0x1A header terminator.");

        var header = Encoding.ASCII.GetString(data, 0, eof);
        if (!header.StartsWith("AutoCAD-86 ", StringComparison.Ordinal))
        {
            throw new InvalidDataException(fileName + ": not an SHX font (missing the AutoCAD-86 header).");
        }

        var reader = new FontDataReader(data, eof + 1, fileName);
        // Unifont and bigfont are tested before shapes, so a header naming more than one of them
        // takes the earlier match.
        if (header.Contains("unifont", StringComparison.OrdinalIgnoreCase))
        {
            return ParseUnifont(fileName, data, reader);
        }

        if (header.Contains("bigfont", StringComparison.OrdinalIgnoreCase))
        {
            return ParseBigFont(fileName, data, reader);
        }

        if (header.Contains("shapes", StringComparison.OrdinalIgnoreCase))
        {
            return ParseShapes(fileName, data, reader);
        }

        throw new InvalidDataException(fileName + ": unknown SHX container type '" + header.Trim() + "'.");
    }

    private static ShxFont ParseShapes(string fileName, byte[] data, FontDataReader reader)
    {
        // Two leading 16-bit fields are read only to advance past them; the third is the count of
        // shape entries.
        reader.ReadUInt16();
        reader.ReadUInt16();
        var registered = reader.ReadUInt16();

        var specs = new (int Number, int Size)[registered];
        for (var i = 0; i < registered; i++)
        {
            specs[i] = (reader.ReadUInt16(), reader.ReadUInt16());
        }

        var table = new Dictionary<int, (int, int)>();
        var names = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var offset = reader.Position;
        var fontName = "";
        int above = 0, below = 0, modes = 0;

        foreach (var (number, size) in specs)
        {
            // Shape bodies follow the index back to back, in index order, so each body starts
            // where the previous one ended.
            if (offset + size > data.Length)
            {
                throw new InvalidDataException(fileName + ": shape " + number + " runs past the end of the file.");
            }

            var (bodyOffset, name) = ReadShapeName(data, offset, size);
            var bodyEnd = offset + size;

            if (number == 0)
            {
                // Shape 0 is the font metrics block, not a glyph.
                fontName = name;
                // Metric bytes missing from a short metrics block default to 0 instead of reading
                // past the block.
                above = bodyEnd > bodyOffset ? data[bodyOffset] : 0;
                below = bodyEnd > bodyOffset + 1 ? data[bodyOffset + 1] : 0;
                modes = bodyEnd > bodyOffset + 2 ? data[bodyOffset + 2] : 0;
            }
            else
            {
                table[number] = (bodyOffset, bodyEnd - bodyOffset);
                if (name.Length > 0)
                {
                    // TryAdd keeps the first shape declaring a name, so a duplicate name never
                    // replaces an earlier number.
                    names.TryAdd(name, number);
                }
            }

            offset += size;
        }

        // The table excludes shape 0, so HasShape(0) is false and character 0 never maps to the
        // metrics block.
        return new ShxFont(fileName, ShxFontKind.Shapes, data, table, [], fontName, above, below, modes)
        {
            shapeNames = names,
        };
    }

    private static ShxFont ParseUnifont(string fileName, byte[] data, FontDataReader reader)
    {
        // The header gives the shape count including the metrics block, hence numbering from 1
        // below; the loop also stops when fewer than 4 bytes remain, so a short file yields fewer
        // shapes instead of failing.
        var maximum = (int)reader.ReadUInt32();
        var registered = reader.ReadUInt16();
        var start = reader.Position;
        // The metrics block directly follows the count, and shape records start right after it.
        reader.Skip(registered);

        var (bodyOffset, name) = ReadShapeName(data, start, registered);
        var length = start + registered - bodyOffset;

        var above = length > 0 ? data[bodyOffset] : 0;
        var below = length > 1 ? data[bodyOffset + 1] : 0;
        var modes = length > 2 ? data[bodyOffset + 2] : 0;

        var table = new Dictionary<int, (int, int)>();
        for (var number = 1; number < maximum && reader.Remaining >= 4; number++)
        {
            int index = reader.ReadUInt16();
            int size = reader.ReadUInt16();
            int shapeOffset = reader.Position;
            // Skip throws on a size that overruns the file, so every stored span lies inside the
            // data.
            reader.Skip(size);
            var bodyStart = ReadShapeName(data, shapeOffset, size).Item1;
            // Entries are keyed by the index read from the file, not the loop counter; a repeated
            // index overwrites the earlier entry.
            table[index] = (bodyStart, shapeOffset + size - bodyStart);
        }

        return new ShxFont(fileName, ShxFontKind.Unifont, data, table, [], name, above, below, modes);
    }

    private static ShxFont ParseBigFont(string fileName, byte[] data, FontDataReader reader)
    {
        reader.ReadUInt16();
        var entryCount = reader.ReadUInt16();
        var rangeCount = reader.ReadUInt16();

        var ranges = new (int First, int Last)[rangeCount];
        for (var i = 0; i < rangeCount; i++)
        {
            ranges[i] = (reader.ReadUInt16(), reader.ReadUInt16());
        }

        var table = new Dictionary<int, (int, int)>();
        var fontName = "";
        var above = 0;
        var below = 0;
        var modes = 0;

        for (var i = 0; i < entryCount; i++)
        {
            var key = reader.ReadUInt16();
            var value = reader.ReadUInt16();
            var spec = (int)reader.ReadUInt32();

            // An entry with zero key and zero length is an empty slot and is skipped; a nonzero
            // key with zero length is skipped as well.
            if (key != 0 || value != 0)
            {
                if (value != 0)
                {
                    if (spec < 0 || spec + value > data.Length)
                    {
                        throw new InvalidDataException(fileName + ": shape " + key + StringTable.Text13());
                    }

                    var (bodyOffset, name) = ReadShapeName(data, spec, value);
                    var bodyEnd = spec + value;
                    if (key == 0)
                    {
                        fontName = name;
                        // A metrics block of 5 or more bytes sets only the first and third byte;
                        // Below stays 0 in this branch.
                        if (bodyEnd - bodyOffset >= 5)
                        {
                            above = data[bodyOffset];
                            modes = data[bodyOffset + 2];
                        }
                        else
                        {
                            above = bodyEnd > bodyOffset ? data[bodyOffset] : 0;
                            below = bodyEnd > bodyOffset + 1 ? data[bodyOffset + 1] : 0;
                            modes = bodyEnd > bodyOffset + 2 ? data[bodyOffset + 2] : 0;
                        }
                    }
                    else
                    {
                        table[key] = (bodyOffset, bodyEnd - bodyOffset);
                    }
                }
            }
        }

        return new ShxFont(fileName, ShxFontKind.BigFont, data, table, ranges, fontName, above, below, modes);
    }

    // A shape body is a NUL-terminated name followed by its compiled bytes.
    private static (int BodyOffset, string Name) ReadShapeName(byte[] data, int offset, int size)
    {
        var end = offset + size;
        // Math.Max guards a negative size, which would make Array.IndexOf throw.
        var nul = Array.IndexOf(data, (byte)0, offset, Math.Max(0, size));
        if (nul < 0)
        {
            // Without a terminator the whole span is treated as name-less header bytes and the
            // body is empty.
            return (end, "");
        }

        // Latin1 maps every byte to one char, so any name bytes decode without failure.
        var name = Encoding.Latin1.GetString(data, offset, nul - offset);
        return (nul + 1, name);
    }

    /// <summary>
    /// An unknown number gives an empty span.
    /// </summary>
    internal ReadOnlySpan<byte> GetShapeBytes(int number) =>
        shapes.TryGetValue(number, out var span) ? new ReadOnlySpan<byte>(data, span.Offset, span.Length) : default;

    /// <summary>The decoded glyph, or null for a shape number that has no definition.</summary>
    public ShxGlyph GetShape(int number) => glyphs.GetOrAdd(number, CompileShape);

    /// <summary>
    /// Draw-time shape number for a character code.
    /// </summary>
    /// <remarks>
    /// <para>
    /// <c>shapes</c> fonts are looked up by the character's windows-1252 byte value; <c>unifont</c>
    /// fonts by the code point itself; big fonts by the character's double-byte form in the CJK
    /// code pages.
    /// </para>
    /// </remarks>
    /// <returns><c>-1</c> when the font has no shape for the character.</returns>
    public int ShapeNumberFor(int codePoint) => Kind switch
    {
        ShxFontKind.Shapes => ToWindows1252(codePoint) is var byteValue and >= 0 && HasShape(byteValue) ? byteValue : -1,
        ShxFontKind.Unifont => HasShape(codePoint) ? codePoint : -1,
        _ => ToBigFontShape(codePoint),
    };

    private static int ToWindows1252(int codePoint)
    {
        // windows-1252 is the identity on ASCII and on the upper half.
        if (codePoint is < 128 or (>= 160 and <= 255))
        {
            return codePoint;
        }

        // Larger code points cannot be one UTF-16 char and have no windows-1252 byte.
        if (codePoint > ushort.MaxValue)
        {
            return -1;
        }

        // The encoder falls back to "?", so a lone "?" means unmappable; the real "?" character is
        // below 128 and returns before here.
        var encoded = EncodingCache.GetEncoding(1252).GetBytes(char.ConvertFromUtf32(codePoint));
        return encoded.Length == 1 && encoded[0] != '?' ? encoded[0] : -1;
    }

    private int ToBigFontShape(int codePoint)
    {
        // Single-byte ASCII shapes take precedence over any code page mapping.
        if (codePoint < 128 && HasShape(codePoint))
        {
            return codePoint;
        }

        if (codePoint > ushort.MaxValue)
        {
            return -1;
        }

        var text = char.ConvertFromUtf32(codePoint);
        // Code pages are tried in the fixed order of bigFontCodePages; the first one producing a
        // shape the font has wins, e.g. a character encoding to 0x88 0x9F yields shape 0x889F.
        foreach (var codePage in bigFontCodePages)
        {
            var bytes = EncodingCache.GetEncoding(codePage).GetBytes(text);
            int number = bytes.Length switch
            {
                1 when bytes[0] != '?' => bytes[0],
                2 when IsLeadByte(bytes[0]) => (bytes[0] << 8) | bytes[1],
                _ => -1,
            };

            // Zero is excluded because key 0 is the metrics block, not a glyph.
            if (number > 0 && HasShape(number))
            {
                return number;
            }
        }

        return -1;
    }

    private bool IsLeadByte(byte value)
    {
        // No escape ranges could be read: accept any pair rather than reject glyphs the font has.
        if (escapeRanges.Length == 0)
        {
            return true;
        }

        foreach (var (first, last) in escapeRanges)
        {
            if (value >= first && value <= last)
            {
                return true;
            }
        }

        return false;
    }

    private static class EncodingCache
    {
        private static readonly ConcurrentDictionary<int, Encoding> encodings = new();

        /// <summary>
        /// Registering the provider before any lookup makes the CJK and 1252 code pages available
        /// on .NET 8, where they are not built in.
        /// </summary>
        static EncodingCache()
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }

        /// <summary>
        /// Encodings are cached per code page with "?" replacement in both directions, so
        /// unmappable text never throws.
        /// </summary>
        public static Encoding GetEncoding(int codePage) =>
            encodings.GetOrAdd(codePage, static cp => Encoding.GetEncoding(
                cp,
                new EncoderReplacementFallback("?"),
                new DecoderReplacementFallback("?")));
    }

    private ShxGlyph? CompileShape(int number)
    {
        if (!shapes.ContainsKey(number))
        {
            return null;
        }

        // Compile receives this font, so it can look up other shapes of the same font.
        return ShxGlyphCompiling.GlyphCompiler.Compile(this, GetShapeBytes(number));
    }

    #region byte reading

    // Little-endian reader over the font file.
    private sealed class FontDataReader
    {
        private readonly byte[] data;
        private readonly string fileName;

        public FontDataReader(byte[] data, int position, string fileName)
        {
            this.data = data;
            this.fileName = fileName;
            Position = position;
        }

        public int Position { get; private set; }

        public int Remaining => data.Length - Position;

        public int ReadUInt16()
        {
            Require(2);
            var value = data[Position] | (data[Position + 1] << 8);
            Position += 2;
            return value;
        }

        public uint ReadUInt32()
        {
            Require(4);
            // The top byte is cast to uint before shifting, so a set high bit does not produce a
            // negative int.
            var value = data[Position] | ((uint)data[Position + 1] << 8) | ((uint)data[Position + 2] << 16) | ((uint)data[Position + 3] << 24);
            Position += 4;
            return value;
        }

        public void Skip(int bytes)
        {
            Require(bytes);
            Position += bytes;
        }

        private void Require(int bytes)
        {
            // Also rejects a negative count, whose sum stays within the length.
            if (Position + bytes > data.Length)
            {
                throw new InvalidDataException(fileName + ": the font file is truncated.");
            }
        }
    }

    #endregion
}
