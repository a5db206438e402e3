using System.Globalization;
using JalteTia.Licensing;

namespace JalteTia.App.Services;

/// <summary>
/// Textos do botão/menu da conta do ribbon. Sem Avalonia para a lógica de formatação
/// ficar testável.
/// </summary>
internal static class AccountTexts
{
    private static readonly CultureInfo Pt = CultureInfo.GetCultureInfo("pt-BR");

    public const int TamanhoNome = 18;

    public const string Entrar = "Entrar";
    public const string EntrarDica = "Entrar com a conta da Umbrella";
    public const string Sair = "_Sair";
    public const string GerenciarLicenca = "_Gerenciar licença no site";
    public const string PlanosECompras = "_Planos e compras";
    public const string Privacidade = "P_rivacidade";
    public const string Detalhes = "_Detalhes da conta…";
    public const string SemLicenca = "Sem licença válida";
    public const string SemPlano =
        "Esta conta está sem plano que inclua o JalteTia (Enterprise ou JalteTia). Veja Planos e compras.";
    public const string LicencaInvalida = "A licença do JalteTia não está válida neste computador.";
    public const string SairCorpo =
        "Você saiu da conta. Clique em Entrar, no alto da janela, para validar a licença de novo.";

    /// <summary>
    /// "Tux Tester" a partir do nome completo do login do servidor.
    /// </summary>
    public static string PrimeiroNome(string fullName)
    {
        var p = Partes(fullName);
        if (p.Length == 0)
            return Entrar;
        // Only the first and last words are kept, so "Ana Maria Souza" becomes "Ana Souza".
        var nome = p.Length == 1 ? p[0] : p[0] + " " + p[^1];

        // A 25-character name is cut to 18, any trailing space is trimmed, and "…" is added, so
        // the result is at most 19 characters.
        return nome.Length > TamanhoNome
            ? nome[..TamanhoNome].TrimEnd() + "…"
            : nome;
    }

    public static string Iniciais(string fullName)
    {
        var p = Partes(fullName);
        if (p.Length == 0)
            return "UC";
        var ini = Inicial(p[0]);

        return p.Length == 1 ? ini : ini + Inicial(p[^1]);
    }

    public static string Plano(ValidationResult? status)
    {
        if (status is not { IsReleased: true, License: { } licenca })
            return SemLicenca;

        return licenca.PlanoAte is { } ate
            ? $"{licenca.Plano} · válida até {Data(ate)}"
            : licenca.Plano;
    }

    /// <summary>
    /// Data de validade da licença em cache (para o Detalhes). Offline: a data devolvida pela validação.
    /// Senão, a menor entre ValidaAte, EmitidaEm + OfflineLimit e o fim do plano.
    /// </summary>
    public static DateTimeOffset? VencimentoCache(ValidationResult? status)
    {
        if (status is not { IsReleased: true, License: { } licenca })
            return null;

        // When offline, the date from the validation takes precedence over the locally computed
        // limits.
        if (status.Offline && status.ValidUntil is { } offlineAte)
            return offlineAte;

        var limite = licenca.EmitidaEm + LicenseValidator.OfflineLimit;
        // The cache expires at the earlier of ValidaAte and EmitidaEm plus OfflineLimit.
        var validaAte = licenca.ValidaAte < limite ? licenca.ValidaAte : limite;

        return licenca.PlanoAte is { } plan && plan < validaAte ? plan : validaAte;
    }

    /// <summary>
    /// A negative balance is shown as 0. A null balance means the credits could not be read.
    /// </summary>
    public static string CreditosIa(int? saldo) => saldo is { } n
        ? n == 1
            ? "1 crédito de IA restante."
            : $"{Math.Max(0, n)} crédito(s) de IA restantes."
        : "Créditos de IA indisponíveis no momento.";

    /// <summary>
    /// Aviso do status da licença para o diálogo de detalhes, ou null quando não há nada a dizer.
    /// </summary>
    public static string? AvisoStatus(ValidationResult? status, DateTimeOffset agora)
    {
        // The order of the cases matters: NotLoggedIn and Offline are checked before the
        // not-released case. A null status matches no case and reaches the check below, which
        // returns null.
        switch (status)
        {
            case { Kind: ValidationKind.NotLoggedIn }:
                return null;
            case { Kind: ValidationKind.Offline }:
                return "Este computador está sem internet. O registro do JalteTia será verificado novamente quando houver conexão.";
            case { IsReleased: false }:
                return SairCorpo;
        }
        if (status is not { License: { } licenca })
            return null;

        // Offline use is only reported once the cached license is more than OfflineAviso old.
        if (status.Offline && (agora - licenca.EmitidaEm) > OfflineAviso)
        {
            var prazo = LicenseTexts.Trial(VencimentoCache(status) ?? licenca.ValidaAte);
            return "Este computador está sem acesso à internet." + prazo +
                   " Conecte-se para manter o acesso ao JalteTia.";
        }

        if (licenca.PlanoAte is { } ate && (ate - agora) <= LembreteVencimento)
        {
            // Ceiling rounds partial days up, so 1.2 days left shows as 2. Zero or negative days
            // show "vence hoje".
            var dias = (int)Math.Ceiling((ate - agora).TotalDays);
            var falta = dias > 0
                ? $"vence em {dias} dia{(dias == 1 ? "" : "s")}"
                : "vence hoje";

            return licenca.Teste
                ? $"Seu teste do JalteTia {falta}, em {Data(ate)}."
                : $"Seu plano {licenca.Plano} {falta}, em {Data(ate)}.";
        }
        return null;
    }

    /// <summary>
    /// Com licença em cache, o cache segue válido até ValidaAte, mas a conexão caída avisa depois de
    /// 2 dias.
    /// </summary>
    public static readonly TimeSpan OfflineAviso = TimeSpan.FromDays(2);

    /// <summary>
    /// Antecedência com que o diálogo de detalhes avisa o fim do plano.
    /// </summary>
    public static readonly TimeSpan LembreteVencimento = TimeSpan.FromDays(7);
    /// <summary>
    /// The date is shown in local time with a fixed pt-BR pattern, whatever the machine's culture.
    /// </summary>
    private static string Data(DateTimeOffset d) => $"{d.ToLocalTime().ToString("dd/MM/yyyy", Pt)}";

    /// <summary>
    /// Splitting on null separators splits on any whitespace, and RemoveEmptyEntries collapses runs
    /// of spaces. A null or blank name gives an empty array, which callers treat as no name.
    /// </summary>
    private static string[] Partes(string? name) =>
        (name ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    private static string Inicial(string s)
    {
        // Text elements keep a letter together with its combining accent or surrogate pair, so the
        // initial is never half a character.
        var primeiro = new StringInfo(s);

        return primeiro.LengthInTextElements == 0
            ? ""
            : primeiro.SubstringByTextElements(0, 1).ToUpper(Pt);
    }
}
