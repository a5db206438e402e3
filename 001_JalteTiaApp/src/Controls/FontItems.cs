using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Styling;
using Avalonia.Threading;
using JalteTia.Rendering.Text;

namespace JalteTia.App.Controls
{
    // Pozycje ComboBoxa z fontami pokazują nazwę fontu tym samym fontem,
    // gdy jest zainstalowany w systemie. Fonty .shx zostają fontem domyślnym.
    public static class FontItems
    {
        /// <summary>
        /// One shared template instance serves every font list; each item gets a fresh TextBlock,
        /// and a null item shows as empty text.
        /// </summary>
        public static IDataTemplate Template { get; } = new FuncDataTemplate<object?>((value, _) =>
        {
            var tb = new TextBlock
            {
                Text = value?.ToString() ?? string.Empty,
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            // Only real font names pick a face: non-shx EditorFont names, or non-empty strings not
            // starting with a parenthesis; anything else keeps the default font.
            var face = value switch
            {
                EditorFont f when !f.IsShx => f.Name,
                string s when s.Length > 0 && s[0] != '(' => s,  // nie pozycje zastępcze w nawiasach
                _ => null,
            };
            // Checking installation first keeps unknown names on the default font.
            if (face != null && SystemFonts.IsInstalled(face)) tb.FontFamily = new FontFamily(face);
            return tb;
        });
    }
}
