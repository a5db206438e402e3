/*
 * Converts between text and numbers in the manner of VBA and checks CPF and CNPJ numbers. CDbl is
 * the base parser, using the culture held in Invariant and turning anything unparsable into 0;
 * CInt and Convert2Dbl build on it, while CStr and Str format numbers back without decimals for
 * whole values. CpfError checks layout and both check digits in one call. For CNPJ the work is
 * split: CnpjError checks only the layout and CnpjDigitsOk checks the digits, so a full check
 * needs both calls.
 */
using System.Globalization;
using Localization;

namespace JalteTia.Geo.Sigef;

// conversoes numericas no estilo do VBA e conferencia de CPF/CNPJ
public static class SigefBasic
{
    // numero inteiro com sinal so no inicio; a primeira virgula e trocada antes da conferencia
    public static bool IsDoubleLimit(string text) {
        string value = text ?? string.Empty;
        int comma = value.IndexOf(',', StringComparison.Ordinal);
        // Only the first comma is replaced, so a second comma survives and fails the next check;
        // the replacement text must itself pass the digit loop below.
        if (comma >= 0) value = value[..comma] + StringTable.GetString6() + value[(comma + 1)..];
        if (value.Contains(',', StringComparison.Ordinal)) return false;
        // Every character must be an ASCII digit, except a '-' at index 0: "-12" passes, while
        // "1-2" and "+3" fail; empty or null input passes because the loop never runs.
        for (int i = 0; i < value.Length; i++) {
            if (!char.IsAsciiDigit(value[i])) {
                if (value[i] != '-' || i != 0) return false;
            }
        }
        return true;
    }

    // parte inteira e decimais separadas pela virgula e convertidas em separado
    public static double Convert2Dbl(string text)
    {
        var value = text ?? string.Empty;
        var comma = value.IndexOf(',', StringComparison.Ordinal);
        if (comma < 0)
            return CDbl(value);
        var integer = value[..comma];
        var decimals = value[(comma + 1)..];
        // Each side goes through CDbl, so a side that does not parse counts as 0.
        var intDbl = CDbl(integer);
        var decDbl = CDbl(decimals);
        // The digit count of the decimal part sets the scale: "12,5" gives 12 + 5*0.1 = 12.5, and
        // "3,05" gives 3 + 5*0.01 = 3.05, so leading zeros of the decimals still count.
        var power = Math.Pow(10, -(value.Length - (comma + 1)));   // 10^-(n. de decimais)
        var result = intDbl < 0 ? intDbl - decDbl * power : intDbl + decDbl * power;   // -0,85 -> integer="-0"
        // For "-0,85", intDbl is zero and not below 0, so the line above yields +0.85 and this
        // flips it to -0.85; "-3,5" needs no flip because intDbl is already negative.
        if (intDbl == 0 && integer.StartsWith('-'))
            result = -result;                                      // preserva sinal de -0
        return result;
    }

    // converte texto para double na cultura fixa, devolvendo 0 quando nao e' numero
    public static double CDbl(string text)
    {
        var value = (text ?? string.Empty).Trim();
        if (value.Length == 0 || value == StringTable.GetString539())
            return 0;
        // NumberStyles.Float accepts surrounding white space, a leading sign, a decimal point and
        // an exponent, but no thousands separators; any failure gives 0, so a caller cannot tell
        // "0" from bad text.
        return double.TryParse(value, NumberStyles.Float, Invariant, out var result) ? result : 0;
    }

    // inteiro no padrao do VBA (arredondamento bancario, assim como CInt); fora do intervalo devolve 0
    public static int CInt(string text)
    {
        var value = CDbl(text);
        // Values outside the int range give 0 instead of reaching the cast below.
        if (value > int.MaxValue || value < int.MinValue)
            return 0;
        // Halves go to the even neighbour: 2.5 gives 2, 3.5 gives 4, -2.5 gives -2.
        return (int)Math.Round(value, MidpointRounding.ToEven);
    }

    // inteiros sem casas decimais; os demais no formato fixo, com virgula decimal
    public static string CStr(double value)
    {
        // Whole values below 1e15 in magnitude are written through long with no decimal part (3.0
        // gives "3", -0.0 gives "0"); all other values use the format from GetString633, and every
        // '.' then becomes ','.
        if (value == Math.Floor(value) && Math.Abs(value) < 1e15)
            return ((long)value).ToString(CultureInfo.InvariantCulture);
        return value.ToString(StringTable.GetString633(), CultureInfo.InvariantCulture).Replace('.', ',');
    }

    // como CStr, mas com ponto decimal
    public static string Str(double value)
    {
        // Same split as CStr without the comma swap, so both give identical text for whole
        // numbers.
        if (value == Math.Floor(value) && Math.Abs(value) < 1e15)
            return ((long)value).ToString(CultureInfo.InvariantCulture);
        return value.ToString(StringTable.GetString633(), CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Splits on each single space, so two spaces in a row yield an empty entry; SplitTrim trims
    /// the parts and drops the empty ones.
    /// </summary>
    public static string[] Split(string text) => (text ?? string.Empty).Split(' ');

    public static List<string> SplitTrim(string text, char separator)
        => (text ?? string.Empty).Split(separator).Select(part => part.Trim()).Where(part => part.Length > 0).ToList();

    // CPF: formato 000.000.000-00 e digitos verificadores; devolve o aviso ou null
    public static string? CpfError(string cpf)
    {
        var value = cpf ?? string.Empty;
        if (value.Length == 0) return StringTable.GetString634();
        if (value.Length != 14) return StringTable.GetString635();
        var separators = new List<int>();
        for (int i = 0; i < value.Length; i++)
        {
            if (!char.IsAsciiDigit(value[i]))
                separators.Add(i);
        }
        // Any non-digit counts as a separator, so this needs exactly three, at indexes 3, 7 and
        // 11, with digits everywhere else.
        if (separators.Count != 3 || separators[0] != 3 || separators[1] != 7 || separators[2] != 11)
            return StringTable.GetString636();
        var digits = new List<int>();
        foreach (var i in new[] { 0, 1, 2, 4, 5, 6, 8, 9, 10 })
            digits.Add(value[i] - '0');
        var d1 = CheckDigit(digits);
        // Both check-digit failures return the same message; the second digit is computed over the
        // nine base digits plus the first check digit.
        if (d1 != value[12] - '0') return StringTable.GetString637();
        digits.Add(d1);
        var d2 = CheckDigit(digits);
        return d2 == value[13] - '0' ? null : StringTable.GetString637();
    }

    /// <summary>
    /// Weights run from Count+1 down to 2, so 10..2 for nine digits and 11..2 for ten. For
    /// 111.444.777 the sum is 162, and 162 % 11 = 8, giving 3; a remainder of 0 or 1 gives 0.
    /// </summary>
    private static int CheckDigit(List<int> digits)
    {
        int total = 0, weight = digits.Count + 1;
        foreach (var d in digits) total += d * weight--;
        var rem = total % 11;
        return rem < 2 ? 0 : 11 - rem;
    }

    // CNPJ: so o formato (00.000.000/0000-00); os digitos sao conferidos em CnpjDigitsOk
    public static string? CnpjError(string cnpj) {
        string value = cnpj ?? string.Empty;
        if (value.Length == 0) return StringTable.GetString638();
        if (value.Length != 18) return StringTable.GetString639();
        List<int> separators = new List<int>();
        // Collects the indexes of '-', '.' and '/', and returns its own message at the first
        // space; other characters, letters included, are not checked here.
        for (int i = 0; i < value.Length; i++) {
            switch (value[i]) {
            case '-':
            case '.':
            case '/':
                separators.Add(i);
                break;
            default:
                if (value[i] == ' ') return StringTable.GetString640();
                break;
            }
        }
        // Passes only with exactly four separators at indexes 2, 6, 10 and 15, whichever of the
        // three characters sits at each.
        if (separators.Count == 4 && separators[0] == 2 && separators[1] == 6 && separators[2] == 10 && separators[3] == 15) return null;
        return StringTable.GetString641();
    }

    // digitos verificadores do CNPJ (14 digitos; a pontuacao e ignorada)
    public static bool CnpjDigitsOk(string cnpj) {
        // Keeps only ASCII digits, so punctuation and any other text are ignored and only the
        // digit count must be 14.
        int[] digits = System.Linq.Enumerable.ToArray(
            System.Linq.Enumerable.Select(System.Linq.Enumerable.Where(
                cnpj ?? string.Empty, char.IsAsciiDigit), c => c - '0'));
        if (digits.Length != 14) return false;
        return CnpjCheckDigit(digits, 12) == digits[12] && CnpjCheckDigit(digits, 13) == digits[13];
    }

    /// <summary>
    /// Weights start at count-7, fall to 2, then wrap to 9: count 12 gives 5,4,3,2,9,8,7,6,5,4,3,2
    /// and count 13 gives 6,5,4,3,2,9,...,2. A remainder below 2 gives 0, otherwise 11 minus the
    /// remainder.
    /// </summary>
    internal static int CnpjCheckDigit(int[] digits, int count) {
        int sum = 0;
        int weight = count - 7;
        for (int i = 0; i < count; i++) {
            sum += digits[i] * weight--;
            if (weight < 2) weight = 9;
        }
        int rem = sum % 11;
        if (rem >= 2) return 11 - rem;
        return 0;
    }

    private static readonly CultureInfo Invariant = CultureInfo.GetCultureInfo(StringTable.GetString257());
}
