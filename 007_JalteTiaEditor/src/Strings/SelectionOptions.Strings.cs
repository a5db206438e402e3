// Resource classes the command names, prompts and messages come from. No table in the project holds
// these entries, so each getter returns its own name (a keyed lookup returns its key, a lookup with a
// fallback returns the fallback): command names stay unique and findable.

namespace JalteTia.Editor;

partial class SelectionOptions
{
    private static class Strings
    {
        public const string SpecifyFirstCornerPromptNoPreSel = nameof(SpecifyFirstCornerPromptNoPreSel);
    }
}
