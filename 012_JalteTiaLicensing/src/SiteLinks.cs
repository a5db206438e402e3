/*
 * Relative site page paths kept as constants; none begins with a slash, so whatever joins them
 * must supply it.
 */
using System.Text.Json;

namespace JalteTia.Licensing;

public static class SiteLinks
{
    public const string Account = "jaltetia/conta";
    public const string Plans = "jaltetia/planos";
    public const string Password = "jaltetia/senha";
    public const string SignUp = "jaltetia/cadastro";
    public const string Privacy = "politica-de-privacidade";
}
