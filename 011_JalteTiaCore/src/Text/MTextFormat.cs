using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using JalteTia.Core.Colors;
using JalteTia.Core.Model;

namespace JalteTia.Core.Text;
/// <summary>
/// The character- and paragraph-level formatting carried by an MTEXT run:
/// style, height, oblique angle, width factor, tracking, color, stacking, and
/// the paragraph alignment and indents.
/// </summary>
public static class MTextFormat
{ 
    /// <summary>
    /// The formatting a run starts from with no inline codes applied — the
    /// owning text style's font and the supplied text height.
    /// </summary>
    public static MTextCharFormat BaseFormat(TextStyle style, double height)
    {
        // A zero or negative height falls back to 1.0, and so does a width factor that is not
        // positive or a missing style.
        var h = height > 0 ? height : 1.0;
        var w = style is not null && style.WidthFactor > 0 ? style.WidthFactor : 1.0;

        
        return new MTextCharFormat(
            style,
            Height: h,
            WidthFactor: w,
            ObliqueAngle: style?.ObliqueAngle ?? 0.0,
            Tracking: 1.0,
            Color: null,
            Underline: false,
            VerticalAlignment: MTextVerticalAlignment.Bottom);
    }


    /// <summary> Parses raw MTEXT: inline codes and <c>{}</c> groups into <see cref="MTextParagraph"/> records. </summary>
    public static List<MTextParagraph> Parse(string raw, MTextCharFormat initial)
    {
       
        // A null raw string is parsed as empty text.
        var s = new Scanner(raw ?? string.Empty, initial);
       
       
        return s.Run();
    }

    /// <summary>
    /// Returns the ephemeral <b>inline font</b> <see cref="TextStyle"/> for a
    /// <c>\f</c> family run. Styles are interned by their cache key so repeated
    /// switches to the same face reuse one set of per-style caches.
    /// </summary>
    public static TextStyle InlineStyle(string family, bool shx, bool bold = false, bool italic = false, string bigFont = "")
    {
        // SHX faces are saved unqualified; resolve to the catalog file name.
        var file = shx && !Path.HasExtension(family) ? family + ".shx" : family;
        // The big-font name and the bold and italic flags are part of the key, so styles that
        // differ only in those get separate instances. The dictionary ignores case, so "Arial" and
        // "arial" share one.
        var key = (shx ? "shx:" : "ttf:")
                  + file + "|" + bigFont + "|"
                  + (bold ? "|b" : string.Empty) + (italic ? "|i" : string.Empty);


        
        // The factory may run more than once under contention, but only one instance is kept for
        // each key.
        return InlineStyles.GetOrAdd(key, _ => new TextStyle(key)
        {
            FontFile = file,
            BigFontFile = bigFont,
            TrueTypeFamily = shx ? string.Empty : family,
            Bold = bold,
            Italic = italic,
            IsInline = true
        });
    }

    // One style instance per distinct face, shared by every run that uses it.
    private static readonly ConcurrentDictionary<string, TextStyle> InlineStyles =
        new(StringComparer.OrdinalIgnoreCase);



    /// <summary>Linear MTEXT parser: codes, groups, and paragraph breaks.</summary>
    private sealed class Scanner(string raw, MTextCharFormat initial)
    {
        private string Raw = raw;
        private readonly List<MTextParagraph> _paragraphs = [];
        private readonly Stack<MTextCharFormat> _groups = new();
        private readonly StringBuilder _buf = new();
        private MTextCharFormat _fmt = initial;
        private MTextParagraph _para = new(initial);
        private int _i;

        public List<MTextParagraph> Run()
        {
            while (_i < Raw.Length)
            {
                var c = Raw[_i];
                // A trailing lone backslash fails this test and is kept as text by the default
                // case.
                if (c == '\\' && _i + 1 < Raw.Length)
                    Escape(Raw[_i + 1]);
                else switch (c)
                    {
                        // Flushing before the push makes pending text take the format from outside
                        // the group.
                        case '{': Flush(); _groups.Push(_fmt); _i++; break;
                        // An unmatched '}' flushes the text but leaves the format unchanged
                        // instead of failing on an empty stack.
                        case '}': Flush(); if (_groups.Count > 0) _fmt = _groups.Pop(); _i++; break;
                        // Carriage returns are dropped, so "\r\n" counts as one paragraph break.
                        case '\r': _i++; break;
                        case '\n': BreakParagraph(); _i++; break;
                        case '\t': AddTab(); _i++; break;
                        // Caret codes: "^I" is a tab, "^J" a paragraph break, and "^ " a literal
                        // caret. Any other caret stays as text.
                        case '^' when _i + 1 < Raw.Length && (Raw[_i + 1] is ' ' or 'I' or 'J'):
                            if (Raw[_i + 1] == 'I') AddTab();
                            else if (Raw[_i + 1] == 'J') BreakParagraph();
                            else _buf.Append('^');
                            _i += 2;
                            break;
                        default:
                            _buf.Append(c);
                            _i++;
                            break;
                    }
            }
            // The last paragraph is always added, so even empty input yields one paragraph with no
            // tokens.
            Flush();
            _paragraphs.Add(_para);
            return _paragraphs;
        }

        /// <summary>Emits the pending buffer as a text token in the current format.</summary>
        private void Flush()
        {
            if (_buf.Length == 0) return;
            _para.Tokens.Add(new MTextTextToken(
                TextCodes.DecodeSpecialCodes(_buf.ToString()), _fmt));
            _buf.Clear();
        }

        /// <summary>Ends the current paragraph and starts a new one, inheriting its properties.</summary>
        private void BreakParagraph()
        {
            Flush();
            _paragraphs.Add(_para);
            // The new paragraph keeps the active character format; open groups are not closed at a
            // break.
            _para = _para.Clone(_fmt);
        }

        /// <summary>Emits a tab alignment token in the current format.</summary>
        private void AddTab()
        {
            Flush();
            _para.Tokens.Add(new MTextTabToken(_fmt));
        }

        /// <summary>Updates the current format after flushing buffered text.</summary>
        private void Apply(MTextCharFormat fmt)
        {
            Flush();
            _fmt = fmt;
        }

        /// <summary>Reads the text in <c>prefix</c>…<c>;</c> and advances past the terminator.</summary>
        private string TakeUntilSemi()
        {
            // Skips the backslash and the code letter; the field starts right after them.
            var start = _i + 2;
            var semi = Raw.IndexOf(';', start);
            if (semi < 0) semi = Raw.Length;
            // With no ';' the field runs to the end of the text and the scanner stops there, so an
            // unclosed code swallows the rest of the string.
            _i = Math.Min(Raw.Length, semi + 1);
            return Raw[start..semi];
        }

        /// <summary>Interprets an MTEXT escape sequence and advances the scanner.</summary>
        private void Escape(char code)
        {
            switch (code)
            {
                case 'P' or 'N' or 'X':
                    BreakParagraph();
                    _i += 2;
                    break;
                case '~':
                    _buf.Append('\u00A0');
                    _i += 2;
                    break;
                case '\\' or '{' or '}':
                    _buf.Append(code);
                    _i += 2;
                    break;
                case 'L' or 'l':
                    // Upper-case turns the mark on and lower-case turns it off; each change
                    // flushes first, so earlier text keeps the old format.
                    Apply(_fmt with { Underline = code == 'L' });
                    _i += 2;
                    break;
                case 'O' or 'o':
                    Apply(_fmt with { Overline = code == 'O' });
                    _i += 2;
                    break;
                case 'K' or 'k':
                    Apply(_fmt with { Strikethrough = code == 'K' });
                    _i += 2;
                    break;
                case 'S':
                    ReadFraction(TakeUntilSemi());
                    break;
                case 'U' when _i + 2 < Raw.Length && Raw[_i + 2] == '+':
                    ReadCodePoint();
                    break;
                case 'M' when _i + 2 < Raw.Length && Raw[_i + 2] == '+':
                    _buf.Append('?');
                    // The \M+ escape takes eight characters in total (backslash, M, plus and five
                    // more) and is shown as a single '?'; the bytes are not decoded.
                    _i = Math.Min(Raw.Length, _i + 8);
                    break;
                case 'H' or 'h':
                    Apply(_fmt with { Height = Measure(TakeUntilSemi(), _fmt.Height) });
                    break;
                case 'W' or 'w':
                    Apply(_fmt with { WidthFactor = Measure(TakeUntilSemi(), _fmt.WidthFactor) });
                    break;
                case 'Q' or 'q':
                    // The angle is read in degrees and stored in radians, replacing the current
                    // angle rather than scaling it.
                    Apply(_fmt with { ObliqueAngle = Number(TakeUntilSemi(), 0) * Math.PI / 180.0 });
                    break;
                case 'T' or 't':
                    // Tracking is held between 0.75 and 4 after measuring. For example, "\T0.5;"
                    // gives 0.75.
                    Apply(_fmt with { Tracking = Math.Clamp(Measure(TakeUntilSemi(), _fmt.Tracking), 0.75, 4) });
                    break;
                case 'A' or 'a':
                    // Values outside 0 to 2 are clamped, and a fractional value is cut toward zero
                    // before the clamp.
                    Apply(_fmt with { VerticalAlignment = (MTextVerticalAlignment)Math.Clamp((int)Number(TakeUntilSemi(), 0), 0, 2) });
                    break;
                case 'C':
                    // A missing or unparsable index falls back to 256. That value and 0 both clear
                    // the colour to null, as does anything above 255.
                    var ci = (int)Number(TakeUntilSemi(), 256);
                    Apply(_fmt with { Color = ci < 1 || ci > 255 ? null : CadColor.FromIndex(ci) });
                    break;
                case 'c':
                    var rgb = (int)Number(TakeUntilSemi(), 0);
                    // The low byte is passed as red and the high byte as blue. For example,
                    // 0x0000FF gives R=255, G=0, B=0.
                    Apply(_fmt with { Color = CadColor.FromRgb((byte)(rgb & 0xFF), (byte)((rgb >> 8) & 0xFF), (byte)((rgb >> 16) & 0xFF)) });
                    break;
                case 'f':
                    ReadFace(TakeUntilSemi());
                    break;
                case 'F':
                    ReadShxFace(TakeUntilSemi());
                    break;
                case 'p':
                    ReadParagraphProperties(TakeUntilSemi());
                    break;
                default:
                    _buf.Append('\\').Append(code);
                    _i += 2;
                    break;
            }
        }

        /// <summary>Parses a <c>\U+XXXX</c> Unicode escape — up to four hex digits.</summary>
        private void ReadCodePoint()
        {
            var start = _i + 3;
            // Up to six hex digits are scanned but only the first four are parsed, so "\U+1F600"
            // reads as U+1F60 and leaves the last two digits as text.
            var end = start;
            while (end < Raw.Length && end < start + 6 && Uri.IsHexDigit(Raw[end])) end++;
            // Fewer than four hex digits keeps "\U" as literal text and resumes at the '+', which
            // then goes into the buffer as plain text.
            if (end - start >= 4
                && int.TryParse(Raw.AsSpan(start, Math.Min(end - start, 4)),
                       System.Globalization.NumberStyles.HexNumber,
                       CultureInfo.InvariantCulture, out var cp))
            {
                // Code points in the surrogate range cannot be turned into a string on their own,
                // so they become '?' rather than throwing.
                _buf.Append(char.ConvertFromUtf32(cp is >= 0xD800 and <= 0xDFFF ? 0x3F : cp));
                _i = start + 4;
            }
            else
            {
                _buf.Append("\\U");
                _i += 2;
            }
        }

        /// <summary>
        /// Renders a <c>\S</c> stack: a text before the first non-escape
        /// <c>/</c>, <c>#</c>, or <c>^</c> becomes numerator over denominator;
        /// otherwise the field is kept as text with its escapes removed.
        /// </summary>
        private void ReadFraction(string field)
        {
            var split = -1;
            for (var k = 0; k < field.Length; k++)
            {
                // Skipping the escaped character keeps "\/" from being taken as the split point.
                if (field[k] == '\\') { k++; continue; }
                if (field[k] is '/' or '#' or '^')
                {
                    split = k;
                    break;
                }
            }
            if (split < 0)
            {
                _buf.Append(StripEscapes(field));
                return;
            }

            // Text before the stack is flushed so it appears ahead of the stack token.
            Flush();
            var kind = field[split] switch
            {
                '#' => MTextStackKind.Diagonal,
                '^' => MTextStackKind.Tolerance,
                _ => MTextStackKind.Fraction,
            };
            var top = TextCodes.DecodeSpecialCodes(StripEscapes(field[..split]));
            var bottom = TextCodes.DecodeSpecialCodes(StripEscapes(field[(split + 1)..]));
            _para.Tokens.Add(new MTextStackToken(top, bottom, kind, _fmt));
        }

        /// <summary>Removes backslash escapes, keeping the character each one names.</summary>
        private static string StripEscapes(string s)
        {
            if (!s.Contains('\\', StringComparison.Ordinal)) return s;
            var sb = new StringBuilder(s.Length);
            for (var k = 0; k < s.Length; k++)
            {
                // A trailing lone backslash is kept as is.
                if (s[k] == '\\' && k + 1 < s.Length) k++;
                sb.Append(s[k]);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Applies an <c>\f</c> font switch: <c>family|b1|i1</c>.
        /// </summary>
        private void ReadFace(string spec)
        {
            var fields = spec.Split('|');
            var family = fields[0].Trim();
            var bold = fields.Skip(1).Any(f => f.Equals("b1", StringComparison.OrdinalIgnoreCase));
            var italic = fields.Skip(1).Any(f => f.Equals("i1", StringComparison.OrdinalIgnoreCase));
            if (family.Length == 0)
                family = _fmt.Style?.TrueTypeFamily is { Length: > 0 } f ? f : string.Empty;
            if (family.Length == 0) return; // no resolvable face: keep current style
            Apply(_fmt with { Style = InlineStyle(family, shx: false, bold, italic, "") });
        }

        /// <summary>Applies an <c>\F</c> font switch: <c>file.shx,bigfont-file</c>.</summary>
        private void ReadShxFace(string spec)
        {
            // Anything after '|' is dropped; only the font file and an optional big-font file
            // after ',' are used.
            var existing = spec.Split('|')[0];
            var parts = existing.Split(',');
            var file = parts[0].Trim();
            if (file.Length == 0) return;    // blank font name keeps current style
            var big = parts.Length > 1 ? parts[1].Trim() : string.Empty;
            Apply(_fmt with { Style = InlineStyle(file, shx: true, bold: false, italic: false, big) });
        }

        /// <summary>
        /// Applies <c>\p</c> paragraph properties: <c>indexchar value</c> pairs —
        /// i/l/r indents, q alignment, t tabs (each <c>t</c> replaces the stops and
        /// bare numbers after it add more), s paragraph spacing (ignored).
        /// A leading <c>x</c> is skipped.
        /// </summary>
        private void ReadParagraphProperties(string props)
        {
            var inTabs = false;
            foreach (var part in (props.StartsWith('x') ? props[1..] : props).Split(','))
            {
                var raw = part.Trim();
                if (raw.Length == 0) continue;
                // A bare number following a tab entry is another tab stop.
                if (inTabs && (char.IsDigit(raw[0]) || raw[0] is '-' or '.'))
                {
                    _para.TabStops.Add(Number(raw, 0));
                    continue;
                }
                inTabs = false;
                // Entries with a letter not handled below are skipped without effect.
                var value = raw[1..];
                switch (raw[0])
                {
                    case 's':
                        break; // paragraph spacing: deliberately ignored
                    case 'i':
                        _para.FirstIndent = Number(value, 0);
                        break;
                    case 'l':
                        _para.LeftIndent = Number(value, 0);
                        break;
                    case 'r':
                        _para.RightIndent = Number(value, 0);
                        break;
                    case 'q':
                        _para.Alignment = value.Length == 0 ? MTextParagraphAlignment.Default : value[0] switch
                        {
                            'l' => MTextParagraphAlignment.Left,
                            'c' => MTextParagraphAlignment.Center,
                            'r' => MTextParagraphAlignment.Right,
                            'j' => MTextParagraphAlignment.Justified,
                            'd' => MTextParagraphAlignment.Distributed,
                            _ => MTextParagraphAlignment.Default,
                        };
                        break;
                    case 't':
                        _para.TabStops.Clear();
                        inTabs = true;
                        // The sentinel value clears the stops without adding one.
                        if (value.Length > 0 && value != MTextDefaults.Sentinel)
                            _para.TabStops.Add(Number(value, 0));
                        break;
                }
            }
        }

        /// <summary>Reads a decimal number, falling back when it is not one.</summary>
        private static double Number(string s, double fallback)
            => double.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : fallback;

        /// <summary>
        /// Reads an MTEXT measurement: a plain number sets units of <paramref name="factor"/>,
        /// while a trailing <c>x</c> expresses a factor of the current <paramref name="factor"/>.
        /// </summary>
        private static double Measure(string s, double factor)
        {
            var t = s.Trim();
            if (t.EndsWith('x') || t.EndsWith('X'))
                return Number(t[..^1], 1) is var mult && mult > 0 ? factor * mult : factor;
            var v = Number(t, factor);
            // A zero or negative absolute value is rejected in favour of the current one, so
            // height and width factor always stay positive.
            return v > 0 ? v : factor;
        }
    }
}
