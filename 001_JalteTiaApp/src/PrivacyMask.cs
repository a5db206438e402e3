using System.Text.RegularExpressions;

namespace JalteTia.App.Services;

/// <summary>Masks personal data in text bound for the log and the crash reports: e-mail
/// addresses, CPF/CNPJ numbers and the user's home folder.</summary>
public static partial class PrivacyMask
{
    private static readonly string Home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    /// <summary>The text with e-mails as <c>***@domain</c>, CPF/CNPJ digits as <c>***</c> and the
    /// home folder as <c>~</c>.</summary>
    public static string Text(string text)
    {
        if (string.IsNullOrEmpty(text)) return text;
        if (Home.Length > 1) text = text.Replace(Home, "~", StringComparison.OrdinalIgnoreCase);
        text = Email().Replace(text, m => "***@" + m.Groups[1].Value);
        return TaxId().Replace(text, "***");
    }

    [GeneratedRegex(@"[A-Za-z0-9._%+-]+@([A-Za-z0-9.-]+\.[A-Za-z]{2,})")]
    private static partial Regex Email();

    [GeneratedRegex(@"\b(\d{3}\.\d{3}\.\d{3}-\d{2}|\d{2}\.\d{3}\.\d{3}/\d{4}-\d{2})\b")]
    private static partial Regex TaxId();
}
