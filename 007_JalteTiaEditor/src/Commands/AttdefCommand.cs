/*
 * Builds an attribute definition from a series of prompts and adds it to the current space in one
 * transaction. It first loops over a mode menu that toggles flags kept in the session defaults,
 * then reads the tag, the prompt and default value (or only the value for a constant), and finally
 * text placement. Mode changes are written straight into the defaults, so they persist even if a
 * later prompt is cancelled. The new definition is remembered as the last text, so a later run can
 * copy its appearance.
 */
using JalteTia.Core.Edit;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Editor.Input;
using JalteTia.I18n;

namespace JalteTia.Editor.Commands;

/// <summary>
/// ATTDEF — creates an attribute DEFINITION: a prompt/tag template that block
/// inserts instantiate.
///
/// Flow: a mode loop (invisible/constant/verification/preset/lock position),
/// the tag, the attribute prompt (skipped for a constant) and the value, then
/// the text properties dialog for placement. Modes persist in
/// <see cref="CommandDefaults"/>.
/// </summary>
public sealed class AttdefCommand : EditorCommand
{
    private const string ModesPrompt = "Insira uma opção para alterar [Invisível/Constante/Verificação/Predefinido/Bloquear posição/Anotativo/Múltiplas linhas] <concluído>:";

    /// <summary>On/off label for the mode menu.</summary>
    internal static string OnOff(bool on) => on ? Strings.Dcm_On : Strings.Dcm_Off;

    private static readonly KeywordList ModeKeywords = KeywordList.Parse(
        Strings.Attdef_Modes,
        Strings.Attdef_ModesKeywords);

    public override string Name => "ATTDEF";
    public override string LocalName => Strings.Attdef_Name;
    public override IReadOnlyList<string> Aliases => [Strings.Attdef_Alias1, Strings.Attdef_Alias2, Strings.Attdef_Alias3];
    public override string Description => Strings.Attdef_Description;

    public override async Task RunAsync(EditorSession s)
    {
        var d = s.Defaults;
        // Each pass reprints the current modes. An empty answer leaves the loop and moves on to
        // the tag, while cancelling ends the command.
        while (true)
        {
            var modes = d.AttributeModes;
            s.WriteLine(Strings.Attdef_CurrentModes);
            // Invisible/Constant, Verification/Preset, then Lock position.
            s.WriteLine($"{Strings.Dcm_Invisible} {OnOff(modes.HasFlag(AttributeModes.Invisible))}" +
                        $"{Strings.Dcm_Constant} {OnOff(modes.HasFlag(AttributeModes.Constant))}\n" +
                        $"{Strings.Dcm_Verification} {OnOff(modes.HasFlag(AttributeModes.Verify))}" +
                        $"{Strings.Dcm_Preset} {OnOff(modes.HasFlag(AttributeModes.Preset))}\n" +
                        $"{Strings.Dcm_LockPosition} {OnOff(d.AttributeLockPosition)}");

            var mode = await s.GetKeywordAsync(new KeywordPrompt
            {
                Message = ModesPrompt,
                Keywords = ModeKeywords,
                AllowNone = true
            });
            if (mode.IsCancel)
                return;
            if (mode.Status == PromptStatus.None)
                break;

            switch (mode.Keyword)
            {
                case var k when k == Strings.Attdef_ModeInvisible:
                    // XOR flips the flag, so choosing Invisible twice restores the original state.
                    d.AttributeModes ^= AttributeModes.Invisible;
                    break;
                case var k when k == Strings.Attdef_ModeConstant:
                    d.AttributeModes ^= AttributeModes.Constant;
                    break;
                case var k when k == Strings.Attdef_ModeVerification:
                    d.AttributeModes ^= AttributeModes.Verify;
                    break;
                case var k when k == Strings.Attdef_ModePreset:
                    d.AttributeModes ^= AttributeModes.Preset;
                    break;
                case var k when k == Strings.Attdef_ModeLockPosition:
                    d.AttributeLockPosition = !d.AttributeLockPosition;
                    break;
                default:
                    // The remaining modes aren't modelled — report and continue.
                    s.WriteLine(Strings.Attdef_ModeUnsupported);
                    break;
            }
        }

        // Prompt fields — the attribute prompt is omitted for Constant.
        string tag;
        // Repeats until the tag is non-empty and has no space. For example, "part no" is asked
        // again, while "partno" is stored as "PARTNO".
        while (true)
        {
            var tagResult = await s.GetStringAsync(Strings.Attdef_TagPrompt, false);
            if (tagResult.IsCancel)
                return;
            if (tagResult.Text.Length > 0 && !tagResult.Text.Contains(' '))
            {
                tag = tagResult.Text.ToUpperInvariant();
                break;
            }
        }

        string prompt = string.Empty;
        string defaultValue;
        // A constant attribute asks only for its value and keeps an empty prompt. The other modes
        // ask for a prompt and then a default value.
        if (d.AttributeModes.HasFlag(AttributeModes.Constant))
        {
            var valueResult = await s.GetStringAsync(Strings.Attdef_DialogValue, false);
            if (valueResult.IsCancel)
                return;
            defaultValue = valueResult.Text;
        }
        else
        {
            var promptResult = await s.GetStringAsync(Strings.Attdef_DialogPrompt, false);
            if (promptResult.IsCancel)
                return;
            prompt = promptResult.Text;

            var valueResult = await s.GetStringAsync(Strings.Attdef_DialogDefault, false);
            if (valueResult.IsCancel)
                return;
            defaultValue = valueResult.Text;
        }

        // Seed from the last text placed, if it is still in the current space.
        var attribOwner = d.LastText is { } lastText
                          && s.Document.CurrentSpace.Entities.Contains(lastText)
            ? lastText
            : null;

        // Finishing without new text is offered only when the last text still exists in the
        // current space. A null result with proceed set means the appearance is copied from that
        // text.
        var (to, proceed) = await Draw.TextPrompts.PromptSingleLineTextAsync(s,
            allowFinish: attribOwner is not null);
        // Cancelled: neither the text form nor a demanded dialog was committed.
        if (to is null && !proceed)
            return;

        // Created at the origin with the drawing's text size. Position and appearance are then
        // applied from the text form or copied from the last text.
        var attdef = new AttributeDefinition(s.Document.CurrentLayer, tag,
                Vector3d.Zero, s.Document.Settings.TextSize)
        {
            Prompt = prompt,
            DefaultValue = defaultValue,
            Modes = d.AttributeModes,
            LockPosition = d.AttributeLockPosition
        };
        if (to is not null)
            to.ApplyTo(attdef, s.TextMeasurer);
        else
        {
            // Seeded from the last text; the per-attdef modes above stay as typed.
            TextOptionsForm.CopyAppearance(attdef, attribOwner!, s.TextMeasurer);
            // Reset after copying, so the definition goes on the current layer rather than on the
            // layer of the text it was seeded from.
            attdef.Layer = s.Document.CurrentLayer;
        }

        // The transaction is named with the localized command name. The using disposes it once the
        // commit is done.
        using var t = s.StartTransaction(LocalName);
        t.Add(attdef);
        t.Commit();
        // Recorded only after the commit, so the next text or attribute command can seed from this
        // definition.
        d.LastText = attdef;
    }
}
