using System.Collections.Generic;
using System.Linq;
using Localization;

namespace JalteTia.Geo.Sigef;

/// <summary>
///   Resultado de uma análise de certificação SIGEF.
/// </summary>
public sealed class SigefReport
{
    /// <summary>
    /// Issues must be non-null, since the counts enumerate it on every read.
    /// </summary>
    public required IReadOnlyList<SigefIssue> Issues { get; init; }

    /// <summary>
    ///   Mensagem (descritiva do problema) que indica que existe algum problema na estrutura do texto,
    ///   inviabiliza todos os outros tipos de crítica.
    /// </summary>
    public string? StructureMessage { get; init; }

    /// <summary>
    ///   Mensagem (descritiva do problema) que indica que existe algum problema com a identificação, ou <see langword="null"/>,
    ///   se nenhum problema foi detectado.
    /// </summary>
    public string? IdentificationMessage { get; init; }

    /// <summary>
    ///   Mensagem (descritiva do problema) que indica que existe algum problema com os perímetros, ou <see langword="null"/>,
    ///   se nenhum problema foi detectado.
    /// </summary>
    public string? PerimetersMessage { get; init; }

    /// <summary>
    ///   Informações adicionais retornadas pelo Servidor, a exemplo do código SIGEF gerado em caso de certificação
    ///   aprovada, e demais informações relativas ao número de protocolo da análise.
    /// </summary>
    public string Information { get; init; } = string.Empty;

    /// <summary>
    ///   Indica que nenhum problema foi detectado na identificação.
    /// </summary>
    public bool IdentificationOk => StructureMessage == null
        && IdentificationMessage == null;

    /// <summary>
    ///   Indica que nenhum problema relativo aos perímetros foram detectados.
    /// </summary>
    public bool PerimetersOk => StructureMessage == null
        && PerimetersMessage == null;

    /// <summary>
    ///   Indica que o imóvel rural foi aprovado para certificação.
    /// </summary>
    public bool Approved => IdentificationOk
        && PerimetersOk;

    /// <summary>
    ///   Contagem de erros.
    /// </summary>
    public int ErrorCount => Issues.Count(b => b.Severity == SigefSeverity.Error);

    /// <summary>
    ///   Contagem de advertências.
    /// </summary>
    public int WarningCount => Issues.Count(b => b.Severity == SigefSeverity.Warning);

    /// <summary>
    ///   Indica que a análise foi realizada com sucesso e não restaram erros.
    /// </summary>
    public bool Clean => ErrorCount == 0;

    /// <summary>
    ///   Resumo do resultado da análise.
    /// </summary>
    public string Summary
    {
        get
        {
            int errorCount = ErrorCount;
            int warningCount = WarningCount;

            if (errorCount == 0
                && warningCount == 0)
            {
                return StringTable.NoIssues();
            }

            var builder = new List<string>();

            if (errorCount > 0)
            {
                // One issue uses the dedicated singular text; larger counts put the number
                // directly before the plural suffix, for example 3 errors become "3" plus
                // ErrorsSuffix.
                builder.Add(errorCount == 1
                    ? StringTable.OneError()
                    : $"{errorCount}{StringTable.ErrorsSuffix()}");
            }

            if (warningCount > 0)
            {
                builder.Add(warningCount == 1
                    ? StringTable.OneWarning()
                    : $"{warningCount}{StringTable.WarningsSuffix()}");
            }

            // With both kinds present the error part always comes before the warning part, joined
            // by the separator.
            return string.Join(StringTable.SummarySeparator(), builder);
        }
    }

    /// <summary>
    /// A null error yields the OK form of the section; any non-null text, even empty, is treated as
    /// an error and written after the error separator.
    /// </summary>
    internal static string FormatSection(string title, string error)
    {
        return error != null
            ? StringTable.SectionPrefix() + title + StringTable.SectionErrorSeparator() + error
            : StringTable.SectionPrefix() + title + StringTable.SectionOk();
    }

    /// <summary>
    ///   Obtém o texto no formato disponibilizado pelo Servidor.
    /// </summary>
    public string OfficialText
    {
        get
        {
            // A structure problem makes every other check meaningless, so its message alone is the
            // whole text and the sections are not built.
            if (StructureMessage != null)
            {
                return StructureMessage;
            }

            // Both sections are always emitted, identification first, then perimeters; a section
            // with a null message is written with the OK marker instead of an error text.
            string result = FormatSection(StringTable.IdentificationTitle(), IdentificationMessage)
                + FormatSection(StringTable.PerimetersTitle(), PerimetersMessage);

            // Server information is appended only when both sections passed and there is something
            // to append; an empty Information adds nothing.
            if (Approved && Information.Length > 0)
            {
                result += StringTable.GetString135() + Information;
            }

            return result;
        }
    }
}
