using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Localization;

namespace JalteTia.Assistant.GallebexCode;

/// <summary>Base de conhecimento embutida neste assembly (GALLEBEX.md + docs/ia), lida dos resources.</summary>
public static class AssistantKnowledge
{
    private const string Prefix = "ia/";

    /// <summary>Rótulo da Skill de referência embutida (<c>ia/skills/referencia-umbrella/</c>).</summary>
    public const string ReferenceSkill = "referencia-umbrella";

    /// <summary>Documentos-fonte embutidos, chave relativa ao root da base ("GALLEBEX.md", "skills/...").</summary>
    public static IReadOnlyDictionary<string, string> Sources()
    {
        var asm = typeof(AssistantKnowledge).Assembly;
        var map = new SortedDictionary<string, string>(StringComparer.Ordinal);
        foreach (var name in asm.GetManifestResourceNames())
        {
            // Resource names are normalized to forward slashes before the prefix test, so names
            // using backslashes still match "ia/".
            var n = name.Replace('\\', '/');
            if (!n.StartsWith(Prefix, StringComparison.Ordinal)) continue;
            using var s = asm.GetManifestResourceStream(name)!;
            using var r = new StreamReader(s, Encoding.UTF8);
            // The key drops the "ia/" prefix. A later resource that maps to the same key
            // overwrites the earlier one.
            map[n.Substring(Prefix.Length)] = r.ReadToEnd();
        }
        return map;
    }

    /// <summary>Catálogo para materializar no workspace do SDK: <c>skills/&lt;pasta&gt;/SKILL.md</c> vira
    /// <c>.gallebex/skills/&lt;pasta&gt;/SKILL.md</c> (Skills do Gallebex Code), o <c>INDEX.md</c> fica em
    /// <c>docs/ia/INDEX.md</c> e o <c>GALLEBEX.md</c> mantém o mesmo caminho.</summary>
    public static IReadOnlyDictionary<string, string> WorkspaceFiles()
    {
        var map = new SortedDictionary<string, string>(StringComparer.Ordinal);
        foreach (var (key, content) in Sources())
        {
            if (key == "GALLEBEX.md") map["GALLEBEX.md"] = content;
            else if (key.StartsWith("skills/", StringComparison.Ordinal)) map[".gallebex/" + key] = content;
            else if (key == "INDEX.md") map["docs/ia/INDEX.md"] = "# docs/ia/INDEX.md (automático)\n" + content;
        }
        return map;
    }

    /// <summary>Versão que muda quando a base embutida muda. Prefixo = versão do app; sufixo = conteúdo.</summary>
    public static string Version(IReadOnlyDictionary<string, string> files)
    {
        var sb = new StringBuilder();
        // Ordinal key order makes the hash independent of the dictionary's enumeration order.
        foreach (var (key, content) in files.OrderBy(p => p.Key, StringComparer.Ordinal))
        {
            // Each entry is written as key, newline, content, NUL. Without the separators,
            // different splits of the same text between key and content would hash the same.
            sb.Append(key).Append('\n').Append(content).Append('\0');
        }
        var app = typeof(AssistantKnowledge).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? StringTable.GetString17();
        // Drops the "+metadata" suffix of the informational version, so "1.4.0+abc123" becomes
        // "1.4.0".
        var vApp = app.Split('+')[0];
        // Keeps the first 16 hex characters (64 bits) of the SHA-256, lowercased, e.g.
        // "1.4.0-3fa2c91b0d7e4a6f".
        return vApp + "-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString()))).Substring(0, 16).ToLowerInvariant();
    }
}
