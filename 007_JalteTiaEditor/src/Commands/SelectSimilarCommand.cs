using JalteTia.Core.Entities;
using JalteTia.Editor.Input;

namespace JalteTia.Editor.Commands;

/// <summary>
/// AutoCAD's 'SELECTSIMILAR' command: picks seed entities and selects
/// every entity in the current space similar to one of them.
/// The object type always has to match; color, layer, linetype, linetype
/// scale, lineweight, the text/dimension/leader style and the
/// block-reference name/hatch pattern are compared only when their bit is set
/// in <see cref="EditorSession.SelectSimilarMode"/>, which the
/// "COnfigurações" keyword lets the user change.
/// </summary>
public sealed class SelectSimilarCommand : EditorCommand {
    public override string Name => JalteTia.Editor.Properties.Resources.SelectSimilarCommand_Name;
    public override string LocalName => JalteTia.Editor.Properties.Resources.SelectSimilarCommand_Name;
    public override string Description => JalteTia.Editor.Properties.Resources.SelectSimilarCommand_Description;

    public const string Prompt = "Selecione objetos ou [COnfigurações]:";
    public const string ModePrompt = "Inserir valor novo para SELECTSIMILARMODE";

    static readonly KeywordList Keywords = KeywordList.Parse(
        JalteTia.Editor.Properties.Resources.SelectSimilarCommand_KeywordsGlobal,
        JalteTia.Editor.Properties.Resources.SelectSimilarCommand_KeywordsLocal);

    public override async Task RunAsync(EditorSession s) {
        var choice = await ObjectSelector.SelectAsync(s, new SelectionOptions {
            Prompt = JalteTia.Editor.Properties.Resources.SelectSimilarCommand_Selecioneobjetosou,
            Keywords = Keywords,
            AllowLockedLayers = true,
        });

        // Choosing the keyword only edits the mode and ends the command; no selection is made in
        // the same run.
        if (choice.Keyword != null) {
            var mode = await s.GetIntegerAsync(new IntegerPrompt {
                Message = $"{JalteTia.Editor.Properties.Resources.SelectSimilarCommand_SelectSimilarModePromptPrefix}{s.SelectSimilarMode}{JalteTia.Editor.Properties.Resources.SelectSimilarCommand_SelectSimilarModePromptSuffix}",
                Default = s.SelectSimilarMode,
                Min = 0,
                Max = 255,
            });
            // A cancelled or invalid entry leaves the existing mode unchanged.
            if (mode.IsOk) {
                s.SelectSimilarMode = (int)mode.Value;
            }

            return;
        }

        // A null or empty selection leaves both the previous and the current selection as they
        // were.
        if (choice.Entities is { Count: > 0 } seeds) {
            var found = Find(s, seeds, s.SelectSimilarMode);
            s.PreviousSelection = found;
            s.Ui.SetSelection(found);
        }
    }

    /// <summary>
    /// Every selectable entity in the current space matching any one of the
    /// seeds. <paramref name="mode"/> is a bitmask of the comparison options
    /// the user left enabled in "cOnfigurações"
    /// (<see cref="EditorSession.SelectSimilarMode"/>).
    /// </summary>
    public static List<Entity> Find(EditorSession s, IReadOnlyList<Entity> models, int mode)
        => s.Document.CurrentSpace.Entities
            .Where(e => EditorSession.IsSelectable(e) && models.Any(m => IsSimilar(m, e, mode)))
            .ToList();

    /// <summary>
    /// True when <paramref name="a"/> and <paramref name="b"/> share their
    /// object type and match on every property enabled in
    /// <paramref name="mode"/> (AutoCAD's 'SELECTSIMILAR' settings).
    /// </summary>
    public static bool IsSimilar(Entity a, Entity b, int mode)
        => a.DxfName == b.DxfName
        && ((mode & 1) == 0 || a.Color == b.Color)
        && ((mode & 2) == 0 || ReferenceEquals(a.Layer, b.Layer))
        && ((mode & 4) == 0 || string.Equals(a.LineTypeName, b.LineTypeName, StringComparison.OrdinalIgnoreCase))
        && ((mode & 8) == 0 || Math.Abs(a.LineTypeScale - b.LineTypeScale) < 1e-9)
        && ((mode & 16) == 0 || a.LineWeight == b.LineWeight)
        && ((mode & 64) == 0 || string.Equals(TextStyleName(a), TextStyleName(b), StringComparison.OrdinalIgnoreCase))
        && ((mode & 128) == 0 || string.Equals(BlockNameOrHatchPattern(a), BlockNameOrHatchPattern(b), StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Returns null for types that carry no text, dimension or leader style.
    /// </summary>
    private static string TextStyleName(Entity e)
        => e switch {
            Text t => t.Style?.Name,
            MText t => t.Style?.Name,
            Dimension d => d.StyleName,
            Leader l => l.StyleName,
            _ => null,
        };

    /// <summary>
    /// Only block references and hatches give a name; every other type gives null and compares
    /// equal to any other null.
    /// </summary>
    private static string BlockNameOrHatchPattern(Entity e)
        => e switch {
            Insert ins => ins.Block.Name,
            Hatch h => h.PatternName,
            _ => null,
        };
}
