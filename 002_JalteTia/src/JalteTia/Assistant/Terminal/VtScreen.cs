/*
 * Turns a stream of characters from a pseudo-terminal into a grid of cells through a small state
 * machine. Feed hands each character to Process, which dispatches on _state. Ground writes
 * printable characters at the cursor, while escape, CSI and OSC states either collect or swallow
 * the bytes of a sequence. Completed sequences move the cursor, erase, scroll inside the scroll
 * region, set the foreground, bold and inverse attributes, or switch between the primary and
 * alternate buffers. _buffer always refers to one of those two row arrays, and cursor-position
 * reports leave through the Respond event.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Text;
using Localization;

// The pure virtual-terminal core (no WPF types), so it's fully unit-testable.
namespace JalteTia.Assistant.Terminal;

/// <summary>
/// A small VT100/xterm-subset terminal emulator — enough for ConPTY output rendering:
/// cursor movement and positioning, erase, scrolling, a cell-based color/attribute model
/// (SGR), insert/delete line &amp; character, the alternate screen buffer, saved cursor,
/// tab stops, and device-status (cursor position) responses. Unknown sequences are
/// swallowed; the emulator never throws on malformed input.
/// </summary>
public sealed class VtScreen
{
	/// <summary>
	/// Rows are separate arrays, so scrolling moves row references instead of copying cells, and
	/// _buffer is the one every write and read uses.
	/// </summary>
	private VtCell[][] _primary, _alternate, _buffer;
	private State _state = State.Ground;
	/// <summary>
	/// Collects the characters between ESC [ and the final byte, which is parsed when the sequence
	/// ends.
	/// </summary>
	private readonly StringBuilder _csi = new();
	/// <summary>
	/// Set after writing in the last column, so the wrap to the next line happens only when another
	/// printable character arrives. Writing exactly a full line therefore does not scroll.
	/// </summary>
	private bool _wrapPending;
	/// <summary>
	/// Shared by ESC 7/8, CSI s/u and the alternate-screen switch, so any of them overwrites what
	/// the others saved.
	/// </summary>
	private int _savedX, _savedY;
	/// <summary>
	/// Inclusive row bounds of the region that LineFeed, ReverseIndex and CSI S/T/L/M scroll.
	/// </summary>
	private int _scrollTop, _scrollBottom;
	private VtColor _curFg;
	private bool _bold, _inverse;
	private int _columns, _rows;
	private int _cursorX, _cursorY;
	private bool _cursorVisible = true;
	private bool _bracketedPaste;
	private Action<string>? _respond;

	public VtScreen(int columns, int rows)
	{
		// Sizes are floored at 10 columns and 3 rows. Resize applies the same minimum.
		_columns = Math.Max(10, columns);
		_rows    = Math.Max(3, rows);
		_primary = NewBuffer(_columns, _rows);
		_alternate = NewBuffer(_columns, _rows);
		_buffer  = _primary;
		_scrollBottom = _rows - 1;
	}

	/// <summary>Terminal response bytes (cursor-position / device-attribute queries) go here.</summary>
	public event Action<string> Respond { add => _respond += value; remove => _respond -= value; }

	public int Columns => _columns;
	public int Rows => _rows;

	public int CursorX { get => _cursorX; private set => _cursorX = value; }
	public int CursorY { get => _cursorY; private set => _cursorY = value; }
	public bool CursorVisible { get => _cursorVisible; private set => _cursorVisible = value; }
	public bool BracketedPaste { get => _bracketedPaste; private set => _bracketedPaste = value; }
	public bool IsAlternateScreen => _buffer == _alternate;

	/// <summary>
	/// Indexed row first, then column, and it reads whichever buffer is active.
	/// </summary>
	public VtCell this[int row, int column] => _buffer[row][column];

	private static VtCell[][] NewBuffer(int columns, int rows) => Enumerable.Range(0, rows).Select(_ => Enumerable.Repeat(VtCell.Blank, columns).ToArray()).ToArray();

	/// <summary>One row as plain text (trailing spaces trimmed).</summary>
	public string LineText(int row) => new string(Enumerable.Select(_buffer[row], static cell => cell.Char).ToArray().AsSpan()).TrimEnd();

	/// <summary>The whole visible screen as plain text, lines joined with '\n'.</summary>
	public string Text()
	{
		var lines = Enumerable.Range(0, Rows).Select(LineText).ToList();
		// Per-line trimming happens in LineText. Removing empty rows from the end keeps a mostly
		// blank screen from returning a run of newlines.
		while (lines.Count > 0 && lines[^1].Length == 0)
			lines.RemoveAt(lines.Count - 1); // drop trailing blank rows
		return string.Join('\n', lines);
	}

	public void Resize(int columns, int rows)
	{
		columns = Math.Max(10, columns); rows = Math.Max(3, rows);
		// When the screen gets shorter, the top rows are dropped. For example, going from 24 to 20
		// rows gives shift 4, and a cursor on row 10 moves to row 6.
		int shift = Math.Max(0, _rows - rows);
		bool wasAlternate = IsAlternateScreen;
		_primary  = Reshape(_primary, columns, rows);
		_alternate = Reshape(_alternate, columns, rows);
		_buffer   = wasAlternate ? _alternate : _primary;
		_columns = columns; _rows = rows;
		_scrollTop = 0; _scrollBottom = rows - 1;
		// The cursor moves up with the kept rows, and it and the saved cursor are clamped so they
		// stay inside the new size. The scroll region resets to full height.
		_cursorX = Math.Min(_cursorX, columns - 1); _cursorY = Math.Clamp(_cursorY - shift, 0, rows - 1);
		_savedX = Math.Min(_savedX, columns - 1); _savedY = Math.Min(_savedY, rows - 1);
		_wrapPending = false;
	}

	private static VtCell[][] Reshape(VtCell[][] source, int columns, int rows)
	{
		var target = NewBuffer(columns, rows);
		// Copies the bottom rows of the source. With 24 source rows and 20 target rows, the offset
		// is 4, so rows 4..23 land in rows 0..19. Narrower targets truncate each row, and wider
		// ones keep blanks on the right.
		int offset = Math.Max(0, source.Length - rows);
		for (int row = 0; row < Math.Min(rows, source.Length); row++)
			Array.Copy(source[row + offset], target[row], Math.Min(columns, source[row + offset].Length));
		return target;
	}

	/// <summary>Feed raw bytes (as text) from the PTY.</summary>
	public void Feed(ReadOnlySpan<char> text)
	{
		foreach (char c in text)
			Process(c);
	}

	private void Process(char ch)
	{
		switch (_state)
		{
			case State.Ground:
			{
				HandleGround(ch);
				break;
			}
			case State.Escape:
			{
				HandleEscape(ch);
				break;
			}
			case State.EscapeCharset:
			{
				_state = State.Ground; // ESC ( X — ignore charset designations
				break;
			}
			case State.Csi:
			{
				// A byte in 0x40..0x7E ends a CSI sequence. Anything else, including private
				// markers and intermediates, is accumulated for ParseParams.
				if (ch >= 0x40 && ch <= 0x7E)
				{
					_state = State.Ground;
					HandleCsi(ch, _csi.ToString());
					break;
				}
				_csi.Append(ch);
				break;
			}
			case State.Osc:
			{
				// OSC content is discarded. It ends on BEL or ESC \, and an ESC followed by any
				// other character drops back into the OSC string.
				if (ch == 0x07)
				{
					_state = State.Ground;
					break;
				}
				if (ch == 0x1B)
				{
					_state = State.OscEscape;
					break;
				}
				break;
			}
			case State.OscEscape:
			{
				_state = ch == '\\' ? State.Ground : State.Osc;
				break;
			}
		}
	}

	private void HandleGround(char ch)
	{
		if (ch < 0x20)
		{
			switch (ch)
			{
				case '\x1B': _state = State.Escape; return;
				case '\r': _cursorX = 0; _wrapPending = false; return;
				// Vertical tab and form feed act like a line feed. The column is left unchanged.
				case '\n' or '\v' or '\f': LineFeed(); return; // IND (+CR when LNM—ignore)
				case '\b': _cursorX = Math.Max(0, _cursorX - 1); _wrapPending = false; return;
				// Moves to the next multiple of 8, clamped to the last column. For example, column
				// 5 goes to 8, and column 8 goes to 16.
				case '\t': _cursorX = Math.Min(_columns - 1, (_cursorX / 8 + 1) * 8); return;
				default: return; // BEL, SO/SI, etc.
			}
		}
		if (ch == 0x7F)
			return; // DEL
		// Performs the deferred wrap: a carriage return plus line feed, which may scroll, before
		// the character is placed.
		if (_wrapPending)
		{
			_cursorX = 0;
			LineFeed();
		}
		// The cell captures the current foreground, bold and inverse state. Later SGR changes do
		// not touch cells already written.
		_buffer[_cursorY][_cursorX] = new VtCell(ch, _curFg, _bold, _inverse);
		if (_cursorX == _columns - 1)
			_wrapPending = true;
		else
			_cursorX++;
	}

	private void HandleEscape(char ch)
	{
		// Set first, so an unrecognised escape character returns the parser to Ground.
		_state = State.Ground;
		switch (ch)
		{
			case '[': _csi.Clear(); _state = State.Csi; break;
			case ']': _state = State.Osc; break;
			case '(' or ')' or '*' or '+': _state = State.EscapeCharset; break; // designate charset—next char swallowed
			case '7': _savedX = _cursorX; _savedY = _cursorY; break;
			case '8': _cursorX = _savedX; _cursorY = _savedY; _wrapPending = false; break;
			case 'D': LineFeed(); break; // IND
			case 'E': _cursorX = 0; LineFeed(); break; // NEL
			case 'M': ReverseIndex(); break; // RI
			case 'c': Reset(); break; // RIS full reset
			// '=', '>', and other single-byte escapes are swallowed
		}
	}

	/// <summary>
	/// Replaces both buffers with blank ones, homes the cursor, restores the full-height scroll
	/// region and clears the attributes.
	/// </summary>
	private void Reset()
	{
		_primary = NewBuffer(_columns, _rows);
		_alternate = NewBuffer(_columns, _rows);
		_buffer = _primary;
		_cursorX = _cursorY = 0;
		_scrollTop = 0; _scrollBottom = _rows - 1;
		_curFg = VtColor.Default; _bold = _inverse = false;
		_cursorVisible = true;
	}

	private void LineFeed() // LF
	{
		_wrapPending = false;
		// Scrolls only when the cursor sits on the region's bottom row. Below the region, the
		// cursor moves down until the last screen row and then stays put.
		if (_cursorY == _scrollBottom)
			ScrollUp(1);
		else if (_cursorY < _rows - 1)
			_cursorY++;
	}

	private void ReverseIndex() // reverse index
	{
		if (_cursorY == _scrollTop)
			ScrollDown(1);
		else if (_cursorY > 0)
			_cursorY--;
	}

	private void ScrollUp(int count)
	{
		// A count larger than the region just blanks the whole region. Each pass gives the bottom
		// row a fresh array, so no row array ends up shared between rows.
		count = Math.Min(count, _scrollBottom - _scrollTop + 1);
		for (int n = 0; n < count; n++)
		{
			for (int row = _scrollTop; row < _scrollBottom; row++)
				_buffer[row] = _buffer[row + 1];
			_buffer[_scrollBottom] = Enumerable.Repeat(VtCell.Blank, _columns).ToArray();
		}
	}

	private void ScrollDown(int count)
	{
		count = Math.Min(count, _scrollBottom - _scrollTop + 1);
		for (int n = 0; n < count; n++)
		{
			for (int row = _scrollBottom; row > _scrollTop; row--)
				_buffer[row] = _buffer[row - 1];
			_buffer[_scrollTop] = Enumerable.Repeat(VtCell.Blank, _columns).ToArray();
		}
	}

	/// <summary>
	/// Private markers are stripped before splitting, and empty or non-numeric fields become 0. For
	/// example, "?25" gives [25], and ";5" gives [0, 5].
	/// </summary>
	private static int[] ParseParams(string text) => text.TrimStart('?', '>', '=')
		.Split(';').Select(static c => int.TryParse(c, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) ? value : 0).ToArray();

	private void HandleCsi(char final, string paramText)
	{
		bool isPrivate = paramText.StartsWith('?');
		int[] parameters = ParseParams(paramText);
		_wrapPending = false;
		switch (final)
		{
			// Relative moves clamp at the screen edges, not at the scroll region.
			case 'A': CursorY = Math.Max(0, CursorY - Param(0, 1)); break;
			case 'B': CursorY = CursorY + Math.Min(Param(0, 1), _rows - 1 - CursorY); break;
			case 'C': CursorX = CursorX + Math.Min(Param(0, 1), _columns - 1 - CursorX); break;
			case 'D': CursorX = Math.Max(0, CursorX - Param(0, 1)); break;
			case 'E': CursorX = 0; CursorY = CursorY + Math.Min(Param(0, 1), _rows - 1 - CursorY); break;
			case 'F': CursorX = 0; CursorY = Math.Max(0, CursorY - Param(0, 1)); break;
			case 'G' or '`': CursorX = Math.Clamp(Param(0, 1) - 1, 0, _columns - 1); break;
			case 'd': CursorY = Math.Clamp(Param(0, 1) - 1, 0, _rows - 1); break;
			// Parameters are 1-based. ESC[;5H has params [0,5]; Param turns the 0 into 1, so the
			// cursor goes to row 0, column 4.
			case 'H' or 'f':
				CursorY = Math.Clamp(Param(0, 1) - 1, 0, _rows - 1);
				CursorX = Math.Clamp(Param(1, 1) - 1, 0, _columns - 1);
				break;
			// An empty parameter parses to 0, which erases from the cursor to the end.
			case 'J': EraseInDisplay(parameters.Length != 0 ? parameters[0] : 0); break;
			case 'K': EraseInLine(parameters.Length != 0 ? parameters[0] : 0); break;
			case 'X':
				{
					int count = Math.Min(Param(0, 1), _columns);
					ClearCells(_cursorY, _cursorX, Math.Min(_columns, _cursorX + count));
					break;
				}
			case 'P':
				DeleteChars(Param(0, 1));
				break;
			case '@':
				InsertChars(Param(0, 1));
				break;
			case 'L':
				// The top of the region is temporarily moved to the cursor row, so only rows from
				// the cursor down to the region bottom shift. For example, with region 0..23, the
				// cursor on row 10 and 2L, rows 10..21 move to 12..23 and rows 10 and 11 become
				// blank.
				if (_cursorY >= _scrollTop && _cursorY <= _scrollBottom)
				{
					int savedTop = _scrollTop; _scrollTop = _cursorY; ScrollDown(Param(0, 1)); _scrollTop = savedTop;
				}
				break;
			case 'M':
				if (_cursorY >= _scrollTop && _cursorY <= _scrollBottom)
				{
					int savedTop = _scrollTop; _scrollTop = _cursorY; ScrollUp(Param(0, 1)); _scrollTop = savedTop;
				}
				break;
			case 'S':
				ScrollUp(Param(0, 1));
				break;
			case 'T':
				ScrollDown(Param(0, 1));
				break;
			case 'r':
				_scrollTop = Math.Clamp(Param(0, 1) - 1, 0, _rows - 1);
				// The bottom is clamped to at least the top, so the region is never empty. The
				// cursor is then homed.
				_scrollBottom = Math.Clamp(Param(1, _rows) - 1, _scrollTop, _rows - 1);
				_cursorX = 0; _cursorY = 0;
				break;
			case 's':
				_savedX = _cursorX; _savedY = _cursorY;
				break;
			case 'u':
				_cursorX = _savedX; _cursorY = _savedY;
				break;
			case 'm':
				SelectGraphicRendition(parameters);
				break;
			case 'n': // device status — cursor position report
				if (parameters.Length != 0 && parameters[0] == 6)
					_respond?.Invoke($"\x1b[{_cursorY + 1};{_cursorX + 1}R");
				break;
			// The when guard covers both h and l, so only the ?-prefixed forms reach
			// SetPrivateModes.
			case 'h' or 'l' when isPrivate:
				SetPrivateModes(parameters, final == 'h'); // set/reset private modes
				break;
				// 'h'/'l' without '?' (SM/RM), 'I/Z/t/c/q/x/g/i' and the rest: swallowed.
		}

		// Treats a missing or zero parameter as the fallback.
		int Param(int index, int fallback) => index < parameters.Length && parameters[index] > 0 ? parameters[index] : fallback;
	}

	private void SetPrivateModes(int[] modes, bool enable)
	{
		// Each mode in one sequence is applied in order, so ?25;2004h sets both.
		foreach (int mode in modes)
		{
			switch (mode)
			{
				case 25: CursorVisible = enable; break;
				case 2004: BracketedPaste = enable; break;
				case 47 or 1047 or 1049:
					// Entering the alternate screen saves the cursor and starts from a freshly
					// blanked alternate buffer each time. The cursor position itself is kept.
					// Leaving restores the primary buffer and the saved position.
					if (enable && !IsAlternateScreen)
					{
						int x = CursorX, y = CursorY;
						_savedX = x; _savedY = y;
						_alternate = NewBuffer(_columns, _rows);
						_buffer = _alternate;
					}
					else if (!enable && IsAlternateScreen)
					{
						_buffer = _primary;
						int x = _savedX, y = _savedY;
						CursorX = x; CursorY = y;
					}
					break;
			}
		}
	}

	private void SelectGraphicRendition(int[] codes)
	{
		if (codes.Length == 0)
			codes = [0];
		for (int i = 0; i < codes.Length; i++)
		{
			int code = codes[i];
			switch (code)
			{
				// Reset clears the foreground, bold and inverse. Codes outside the cases below are
				// ignored.
				case 0: _curFg = VtColor.Default; _bold = _inverse = false; break;
				case 1: _bold = true; break;
				case 22: _bold = false; break;
				case 7: _inverse = true; break;
				case 27: _inverse = false; break;
				case >= 30 and <= 37: _curFg = VtColor.Indexed(code - 30); break;
				// Bright colours 90..97 map to palette indices 8..15.
				case >= 90 and <= 97: _curFg = VtColor.Indexed(code - 90 + 8); break;
				case 39: _curFg = VtColor.Default; break;
				case 38:
					// Handles 38;5;n for an indexed colour and 38;2;r;g;b for RGB, then skips the
					// consumed arguments. An incomplete form consumes nothing.
					if (i + 2 < codes.Length && codes[i + 1] == 5)
					{
						_curFg = VtColor.Indexed(codes[i + 2]);
						i += 2;
					}
					else if (i + 4 < codes.Length && codes[i + 1] == 2)
					{
						_curFg = VtColor.Rgb(codes[i + 2], codes[i + 3], codes[i + 4]);
						i += 4;
					}
					break;
				// Background colour is not stored, but its arguments are skipped. Otherwise, in
				// 48;5;31 the 31 would be read as a red foreground.
				case 48:
					if (i + 2 < codes.Length && codes[i + 1] == 5)
						i += 2;
					else if (i + 4 < codes.Length && codes[i + 1] == 2)
						i += 4;
					break;
			}
		}
	}

	private void ClearCells(int row, int from, int to)
	{
		// The range is half-open and clamped to the row, so callers may pass an end past the last
		// column.
		for (int column = Math.Max(0, from); column < Math.Min(_columns, to); column++)
			_buffer[row][column] = VtCell.Blank;
	}

	private void EraseInLine(int mode)
	{
		switch (mode)
		{
			// Mode 1 erases from the start of the line through the cursor cell. Mode 0 erases from
			// the cursor to the end, and any other mode erases the whole line.
			case 1: ClearCells(_cursorY, 0, _cursorX + 1); break;
			case 0: ClearCells(_cursorY, _cursorX, _columns); break; // to end of line
			default: ClearCells(_cursorY, 0, _columns); break;
		}
	}

	private void EraseInDisplay(int mode)
	{
		switch (mode)
		{
			// EraseInDisplay combines a partial erase of the cursor line with whole-row clears
			// above (mode 1) or below (mode 0). Other modes clear every row, ignoring the scroll
			// region.
			case 1:
				EraseInLine(1);
				for (int row = 0; row < _cursorY; row++)
					ClearCells(row, 0, _columns);
				break;
			case 0:
				EraseInLine(0);
				for (int row = _cursorY + 1; row < _rows; row++)
					ClearCells(row, 0, _columns);
				break;
			default:
				for (int row = 0; row < _rows; row++)
					ClearCells(row, 0, _columns);
				break;
		}
	}

	private void DeleteChars(int count)
	{
		count = Math.Min(count, _columns);
		VtCell[] line = _buffer[_cursorY];
		// Cells to the right of the cursor shift left by count, and blanks fill the vacated end.
		// With the cursor on column 2 and count 3, column 5 moves to column 2.
		for (int column = _cursorX; column < _columns; column++)
			line[column] = column + count < _columns ? line[column + count] : VtCell.Blank;
	}

	private void InsertChars(int count)
	{
		count = Math.Min(count, _columns);
		VtCell[] line = _buffer[_cursorY];
		// Runs right to left so each source cell is read before it is overwritten. Cells pushed
		// past the last column are lost.
		for (int column = _columns - 1; column >= _cursorX; column--)
			line[column] = column - count >= _cursorX ? line[column - count] : VtCell.Blank;
	}

	/// <summary>The escape sequence most apps expect for a named special key.</summary>
	[SuppressMessage("Design", "MA0051:Method is too long", Justification = "keep the mapping contiguous")]
	public static string? KeySequence(string key) => key switch
	{
		_ when key == StringTable.GetString119() => StringTable.GetString132(),
		_ when key == StringTable.GetString120() => StringTable.GetString133(),
		_ when key == StringTable.GetString121() => StringTable.GetString135(),
		_ when key == StringTable.GetString122() => StringTable.GetString136(),
		_ when key == StringTable.GetString123() => StringTable.GetString142(),
		_ when key == StringTable.GetString124() => StringTable.GetString134(),
		_ when key == StringTable.GetString125() => StringTable.GetString141(),
		_ when key == StringTable.GetString126() => StringTable.GetString137(),
		_ when key == StringTable.GetString127() => StringTable.GetString143(),
		_ when key == StringTable.GetString128() => StringTable.GetString138(),
		_ when key == StringTable.GetString129() => StringTable.GetString139(),
		_ when key == StringTable.GetString130() => StringTable.GetString144(),
		_ when key == StringTable.GetString131() => StringTable.GetString140(),
		_ => null,
	};

	/// <summary>
	/// Parser states that Process switches on between characters. Ground is the state for plain
	/// text.
	/// </summary>
	private enum State
	{
		Ground,
		Escape,
		EscapeCharset,
		Csi,
		Osc,
		OscEscape,
	}
}
