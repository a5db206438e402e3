/*
 * Parses and orders date-led versions of the form year.month.batch with an optional pre-release
 * suffix. Ler accepts text only when the whole regex matches and all three numeric groups parse;
 * otherwise it returns null. CompareTo compares the numbers first, then applies SemVer-style
 * pre-release rules.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
namespace JalteTia.Licensing.Atualizacao;
/// <summary>
/// Versão com data à esquerda: <c>YYYY.mês.lote[-prévia]</c>, ordenada como
/// SemVer.
/// </summary>
public sealed partial record VersaoApp(
int Maior,
int Menor,
int Correcao,
string? Previa = null) : IComparable<VersaoApp>
{
/// <summary>Lê <c>AAAA.mês.lote[-prévia]</c>.</summary>
public static VersaoApp? Ler(string? texto)
{
var match = RegexVersao().Match(texto ?? "");
// \d also matches non-ASCII digits, which int.TryParse rejects, so such text yields null as well.
return match.Success
&& int.TryParse(match.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var maior)
&& int.TryParse(match.Groups[2].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var menor)
&& int.TryParse(match.Groups[3].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var correcao)
? new VersaoApp(maior, menor, correcao, match.Groups[4].Success ? match.Groups[4].Value : null)
: null;
}
/// <summary>Ordena como SemVer sobre a data: prévia é menor que estável; prévias por identificadores.</summary>
public int CompareTo(VersaoApp? other)
{
if (other is null) return 1;
var comparacao = Maior.CompareTo(other.Maior);
if (comparacao == 0) comparacao = Menor.CompareTo(other.Menor);
if (comparacao == 0) comparacao = Correcao.CompareTo(other.Correcao);
if (comparacao != 0) return comparacao;
// A version without a pre-release ranks above the same numbers with one, so 2026.1.0 is greater
// than 2026.1.0-rc.
if (Previa is null || other.Previa is null)
return Previa is null ? other.Previa is null ? 0 : 1 : -1;
var aPartes = Previa.Split('.');
var bPartes = other.Previa.Split('.');
for (var i = 0; i < Math.Min(aPartes.Length, bPartes.Length); i++)
{
var aNumero = long.TryParse(aPartes[i], NumberStyles.None, CultureInfo.InvariantCulture, out var av);
var bNumero = long.TryParse(bPartes[i], NumberStyles.None, CultureInfo.InvariantCulture, out var bv);
// Numeric identifiers compare by value, so rc.2 is below rc.10, and any numeric identifier ranks
// below an alphanumeric one.
comparacao = aNumero && bNumero ? av.CompareTo(bv)
: aNumero ? -1
: bNumero ? 1
: string.CompareOrdinal(aPartes[i], bPartes[i]);
if (comparacao != 0) return Math.Sign(comparacao);
}
// When all shared identifiers match, the longer list is greater, so rc is below rc.1.
return aPartes.Length.CompareTo(bPartes.Length);
}
public override string ToString()
=> FormattableString.Invariant($"{Maior}.{Menor}.{Correcao}") + (Previa is null ? "" : "-" + Previa);
[GeneratedRegex(@"^(\d{1,6})\.(\d{1,6})\.(\d{1,6})(?:-([0-9A-Za-z-]+(?:\.[0-9A-Za-z-]+)*))?$")]
private static partial Regex RegexVersao();
}
