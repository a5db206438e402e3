using Localization;
using JalteTia.Core.Model;

namespace JalteTia.Assistant.Mcp.Tools;

/// <summary>Why a command token was refused, and what to do instead.</summary>
public sealed record CommandRefusal(string Summary, string Guidance);

/// <summary>Decides which command tokens and script text the assistant's tools may run.</summary>
public static class CommandFilter
{
    /// <summary>Commands not exposed over MCP.</summary>
    private static readonly HashSet<string> NotExposed = new(StringComparer.OrdinalIgnoreCase)
    {
        StringTable.GetString579(), StringTable.GetString583(), StringTable.GetString581(), StringTable.GetString585(),
        StringTable.GetString3442(), StringTable.GetString769(), StringTable.GetString3443(), StringTable.GetString586(),
        StringTable.GetString765(), StringTable.GetString577(), StringTable.GetString3444(), StringTable.GetString3445(),
        StringTable.GetString622(), StringTable.GetString624(), StringTable.GetString3446(), StringTable.GetString3447(),
        StringTable.GetString3448(), StringTable.GetString3449(), StringTable.GetString3450(), StringTable.GetString3451(),
        StringTable.GetString3452(), StringTable.GetString3453(), StringTable.GetString620(), StringTable.GetString3454(),
        StringTable.GetString625(), StringTable.GetString785(), StringTable.GetString783(), StringTable.GetString771(),
        StringTable.GetString3455(), StringTable.GetString3456(), StringTable.GetString3457(), StringTable.GetString814(),
        StringTable.GetString3458(), StringTable.GetString3459(), StringTable.GetString3460(), StringTable.GetString3461(),
        StringTable.GetString3462(), StringTable.GetString3463(), StringTable.GetString773(), StringTable.GetString3464(),
        StringTable.GetString3465(), StringTable.GetString3466(), StringTable.GetString775(), StringTable.GetString3467(),
        StringTable.GetString782(), StringTable.GetString788(), StringTable.GetString3468(), StringTable.GetString3469(),
        StringTable.GetString3470(), StringTable.GetString778(), StringTable.GetString3471(), StringTable.GetString3472(),
        StringTable.GetString3473(), StringTable.GetString3474(), StringTable.GetString3475(), StringTable.GetString590(),
        StringTable.GetString588(),
    };

    /// <summary>Verbs that close the session or open a new one — destructive *process* changes, not drawing changes.</summary>
    private static readonly HashSet<string> Verbs = new(StringComparer.OrdinalIgnoreCase)
    {
        StringTable.GetString549(), StringTable.GetString3476(), StringTable.GetString3477(), StringTable.GetString3478(),
    };

    /// <summary>Commands whose whole scope (definitions / layers / global settings) is too destructive to drive from the MCP tools.</summary>
    private static readonly HashSet<string> Scopes = new(StringComparer.OrdinalIgnoreCase)
    {
        StringTable.GetString551(), StringTable.GetString3479(), StringTable.GetString3480(), StringTable.GetString3481(),
        StringTable.GetString553(), StringTable.GetString3482(), StringTable.GetString3483(), StringTable.GetString3484(),
        StringTable.GetString3485(), StringTable.GetString3486(), StringTable.GetString3487(), StringTable.GetString3488(),
        StringTable.GetString3489(), StringTable.GetString3490(), StringTable.GetString3491(),
    };

    /// <summary>Endings that make a script token refused.</summary>
    private static readonly string[] Banned =
    [
        StringTable.GetString2065(), StringTable.GetString2064(), StringTable.GetString2088(), StringTable.GetString3492(),
        StringTable.GetString3493(), StringTable.GetString3494(), StringTable.GetString3495(), StringTable.GetString3496(),
        StringTable.GetString1772(), StringTable.GetString2092(), StringTable.GetString2093(), StringTable.GetString3497(),
        StringTable.GetString3498(), StringTable.GetString3499(), StringTable.GetString3500(), StringTable.GetString3501(),
        StringTable.GetString906(),
    ];

    /// <summary>Classify one command token against the filter; null when the token is allowed.</summary>
    public static CommandRefusal? Classify(string token)
    {
        string up = token.Trim().TrimStart('_', '.', '\'').ToUpperInvariant();
        string name = up.TrimStart('-');
        if (Verbs.Contains(name))
            return new CommandRefusal(
                $"{up} closes or opens a session — destructive to the user's drawing and out of scope for MCP tools.",
                $"Next step: if the user asked to close/save, restate the intent on screen and let the user do it; checkpoint instead with SAVESTATE or FLATTEN.");
        return Scopes.Contains(name) || DimensionVariables.Find(name) is not null
            ? new CommandRefusal(
                $"{up} would rewrite the drawing's own definitions, layers or global settings.",
                $"Next step: set the individual property instead — use uc_set_properties for layer/linetype/lineweight/color/entity changes. For a LAYER-page change, name the specific property (e.g. uc_set_properties (state …)).")
            : CommandAccess.BlockedReasons.TryGetValue(name, out string? why) && !NotExposed.Contains(name)
                ? new CommandRefusal($"{up}: {why}", $"“{up}” is not exposed because: {why} Next step: choose the narrower uc_* tool or editor UI path for that behavior.")
                : NotExposed.Contains(up) || NotExposed.Contains(name) ? new CommandRefusal($"{up} is not on the script allow-list", $"“{up}” is not exposed over MCP (only drawing-producing surface automation is). Next step: check uc_status for shipped capabilities and use a uc_* tool if one covers the request.") : null;
    }

    /// <summary>The concrete “what to do instead” string for a refused token; null when the token is allowed.</summary>
    public static string? Refusal(string token) => Classify(token) is CommandRefusal refusal ? refusal.Guidance : null;

    /// <summary>First disallowed token in a runScript <c>script</c> string; null when the script looks safe.</summary>
    public static string? ScriptRefusal(string script)
    {
        foreach (string token in script.Split([' ', '\n', '\r', '\t'], StringSplitOptions.RemoveEmptyEntries))
        {
            string t = token.Trim('"');
            if (t.Contains("rm-", StringComparison.Ordinal) ||
                t.EndsWith("/rm", StringComparison.Ordinal) ||
                t.Equals("rm", StringComparison.Ordinal) ||
                t.Contains("||", StringComparison.Ordinal) ||
                t.StartsWith('%') ||
                t.StartsWith('~') ||
                Banned.Any(b => t.EndsWith(b, StringComparison.OrdinalIgnoreCase)))
                return $"refusing {t}";
        }

        return null;
    }
}
