/*
 * Supplies MviewCommand's words through L, which hands the one shared Words object to a selector
 * such as w => w.Fit and returns what that property gives. Each Words property returns its own
 * identifier, so L(w => w.Fit) gives "Fit" and L(w => w.Viewports_____1) gives "Viewports_____1",
 * underscores and all.
 */
namespace JalteTia.Editor.Commands;

public sealed partial class MviewCommand
{
    /// <summary>One of the command's words; no table holds them, so each is its own name.</summary>
    private static string L(Func<Words, string> pick) => pick(Words.Instance);

    /// <summary>
    /// The words are instance properties, so L needs an object to read them from, and nesting the
    /// class privately keeps them inside the command.
    /// </summary>
    private sealed class Words
    {
        /// <summary>
        /// Created once and shared by every call to L; the properties hold no state, so sharing the
        /// one object changes nothing.
        /// </summary>
        public static readonly Words Instance = new();

        /// <summary>
        /// nameof yields the identifier as a compile-time constant, so renaming a property changes
        /// the text the command shows and any text compared against it.
        /// </summary>
        public string Above => nameof(Above);
        public string Activate4_Activate__Desativar__Flt6528 => nameof(Activate4_Activate__Desativar__Flt6528);
        public string Below => nameof(Below);
        public string CreateAndManageViewports => nameof(CreateAndManageViewports);
        public string Fit => nameof(Fit);
        public string HidePlot => nameof(HidePlot);
        public string Hideplotflag_Applyplotsetting => nameof(Hideplotflag_Applyplotsetting);
        public string Horizontal => nameof(Horizontal);
        public string Includeselectedrestorableviewport_Flt6241 => nameof(Includeselectedrestorableviewport_Flt6241);
        public string Invalidoption_InvalidoptionArgument => nameof(Invalidoption_InvalidoptionArgument);
        public string LayerAssociation => nameof(LayerAssociation);
        public string LayerAssociationNone__Associa__Flt0240 => nameof(LayerAssociationNone__Associa__Flt0240);
        public string Left => nameof(Left);
        public string Lock => nameof(Lock);
        public string Name => nameof(Name);
        public string New => nameof(New);
        public string NewViewports2_New__Novo_viewport__Flt9907 => nameof(NewViewports2_New__Novo_viewport__Flt9907);
        public string Object => nameof(Object);
        public string Objectsvar => nameof(Objectsvar);
        public string Off_Off => nameof(Off_Off);
        public string On => nameof(On);
        public string On_On => nameof(On_On);
        public string On_On__Off__Flt0803 => nameof(On_On__Off__Flt0803);
        public string OverrideVpClip_Overrideclip => nameof(OverrideVpClip_Overrideclip);
        public string Plotstyle_ApplyPlotstyle => nameof(Plotstyle_ApplyPlotstyle);
        public string Polygonal => nameof(Polygonal);
        public string Restore => nameof(Restore);
        public string Right => nameof(Right);
        public string ShadePlotSetting => nameof(ShadePlotSetting);
        public string Specifyfirstcorner_Flt9313 => nameof(Specifyfirstcorner_Flt9313);
        public string Specifyoppositecorner => nameof(Specifyoppositecorner);
        public string Specifytheviewporttosetlw_Flt8587 => nameof(Specifytheviewporttosetlw_Flt8587);
        public string Vertical => nameof(Vertical);
        public string Viewportdisplaylockingisnow => nameof(Viewportdisplaylockingisnow);
        public string Viewports => nameof(Viewports);
        public string Viewports_____1 => nameof(Viewports_____1);
        public string Vports => nameof(Vports);
    }
}
