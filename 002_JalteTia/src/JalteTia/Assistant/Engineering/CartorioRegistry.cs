using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Localization;

namespace JalteTia.Assistant.Engineering;

/// <summary>
/// Registro nacional de serventias extrajudiciais (CNJ), consultado pelo Código CNS.
/// Fonte: Justiça Aberta/CNJ via serventias-br, coleta de 15/09/2026.
/// </summary>
public static partial class CartorioRegistry
{
    /// <summary>
    /// Attribution shown to the user alongside the data; it states where the bundled table came
    /// from.
    /// </summary>
    public const string Source = "Justiça Aberta (CNJ), via serventias-br, coleta de 15/09/2026";

    /// <summary>
    /// Lazy so the embedded table is read once, on first lookup, and never again; a missing
    /// resource throws then, not at startup.
    /// </summary>
    private static readonly Lazy<Dictionary<string, Entry>> Entries = new(Load);

    /// <summary>Entradas carregadas.</summary>
    public static int Count => Entries.Value.Count;

    /// <summary>A serventia de um Código CNS, ou <c>null</c> quando não consta.</summary>
    public static Entry? Find(string cns)
    {
        // Punctuation and spaces are dropped, so "12.345-6" and "123456" find the same office;
        // null counts as empty.
        string digits = new((cns ?? string.Empty).Where(char.IsAsciiDigit).ToArray());
        // Only exactly six digits are looked up; any other length gives null without touching the
        // table.
        return digits.Length == 6 && Entries.Value.TryGetValue(digits, out var entry) ? entry : null;
    }

    private static Dictionary<string, Entry> Load()
    {
        using Stream stream = typeof(CartorioRegistry).Assembly.GetManifestResourceStream(StringTable.aVB()) ?? throw new InvalidOperationException(StringTable.aVb());
        using StreamReader reader = new(stream, Encoding.UTF8);

        // Ordinal keys: codes are compared digit by digit, with no culture rules.
        var map = new Dictionary<string, Entry>(StringComparer.Ordinal);
        while (reader.ReadLine() is { } line)
        {
            // Blank lines and lines starting with '#' are comments in the resource and are
            // skipped.
            if (line.Length == 0 || line[0] == '#') continue;
            string[] cells = line.Split('\t');
            // Rows with fewer than five tab-separated cells are ignored; extra cells are dropped.
            // A repeated code keeps the last row.
            if (cells.Length >= 5)
                map[cells[0]] = new(cells[0], cells[1], cells[2], cells[3], cells[4]);
        }
        return map;
    }

    /// <summary>Prefixo do tribunal no nome oficial ("TJSP - …"). Um nome sem o prefixo
    /// passa intacto.</summary>
    [GeneratedRegex("^TJ[A-Z]{2}\\s*-\\s*")]
    private static partial Regex UfPrefix();

    /// <summary>Uma serventia do CNS: nome, cidade, UF.</summary>
    public sealed record Entry(string Cns, string Name, string Municipality, string Uf, string Status)
    {
        /// <summary>Funcionamento regular.</summary>
        public bool Active => Status == StringTable.aLE();

        /// <summary>O nome sem o prefixo do tribunal — ver <see cref="CartorioRegistry.UfPrefix"/>.</summary>
        public string OfficeName => CartorioRegistry.UfPrefix().Replace(Name, string.Empty).Trim();
    }
}
