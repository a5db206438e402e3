namespace JalteTia.App.Dialogs;

// The names the spell-check window is built from: the texts it shows (L/Lang), its own name and
// its controls' names (W, U, UmbrellaWindowChrome) and its help link (HelpLink), kept inside the
// window so the short names stay its own.
public sealed partial class SpellCheckWindow
{
    /// <summary>Looks a text up by its key. No translated table ships, so a key reads as itself.</summary>
    private static class L
    {
        public static string T(string key) => key;
    }

    /// <summary>The keys of the texts the spell-check window shows; each key is its own name.</summary>
    private static class Lang
    {
        public const string Cancel = nameof(Cancel);
        public const string NoKeyword = nameof(NoKeyword);
        public const string SpellAddToDictionary = nameof(SpellAddToDictionary);
        public const string SpellChange = nameof(SpellChange);
        public const string SpellChangeAll = nameof(SpellChangeAll);
        public const string SpellChanged = nameof(SpellChanged);
        public const string SpellCheckTitle = nameof(SpellCheckTitle);
        public const string SpellContext = nameof(SpellContext);
        public const string SpellDictionaries = nameof(SpellDictionaries);
        public const string SpellDone = nameof(SpellDone);
        public const string SpellIgnore = nameof(SpellIgnore);
        public const string SpellIgnoreAll = nameof(SpellIgnoreAll);
        public const string SpellNoDictionaries = nameof(SpellNoDictionaries);
        public const string SpellNotFound = nameof(SpellNotFound);
        public const string SpellNotInDictionary = nameof(SpellNotInDictionary);
        public const string SpellOf = nameof(SpellOf);
        public const string SpellReplacementWord = nameof(SpellReplacementWord);
        public const string SpellScopeAll = nameof(SpellScopeAll);
        public const string SpellScopeCurrentLayout = nameof(SpellScopeCurrentLayout);
        public const string SpellScopeSelection = nameof(SpellScopeSelection);
        public const string SpellStill = nameof(SpellStill);
        public const string SpellSuggestions = nameof(SpellSuggestions);
        public const string SpellWhere = nameof(SpellWhere);
        public const string SpellWords = nameof(SpellWords);
        public const string Start = nameof(Start);
        public const string Where = nameof(Where);
        public const string YesKeyword = nameof(YesKeyword);
    }

    /// <summary>A window known by name, and the command whose help page F1 opens.</summary>
    private sealed record UiWindow(string Id, string Command)
    {
        public UiMember Member(UiPart part) => new(this, part);
    }

    /// <summary>A control of a window: its kind (field, button, list) and key.</summary>
    private sealed record UiPart(string Kind, string Key, string Label);

    private sealed record UiMember(UiWindow Window, UiPart Part);

    /// <summary>The windows built in code that take their names from here.</summary>
    private static class W
    {
        public static readonly UiWindow SpellCheck = new(nameof(SpellCheck), CadCommandNames.LocateSpell);
    }

    /// <summary>The kinds of controls.</summary>
    private static class U
    {
        public static UiPart Field(string key, string label) => new(nameof(Field), key, label);
        public static UiPart Button(string key, string label) => new(nameof(Button), key, label);
        public static UiPart ListOf(string key, UiPart item) => new(nameof(ListOf), key, item.Label);
    }

    /// <summary>Names of windows and controls (what UI automation finds them by) and the style classes they share.</summary>
    private static class UmbrellaWindowChrome
    {
        public const string Warning = "warning";

        public static string Name(UiWindow window) => window.Id;

        /// <summary>"SpellCheck.Where", "SpellCheck.Ignore": the window, then the control's key.</summary>
        public static string Name(UiMember member) => member.Window.Id + "." + member.Part.Key;
    }

    /// <summary>The help F1 opens for a window: its command's page.</summary>
    private static class HelpLink
    {
        public static string Resolve(UiWindow window) => window.Command;
    }
}
