/*
 * Asks for objects to array, then asks which array type to build and hands the selection to the
 * rectangular, path or polar array routine. The last type chosen is stored as an index in the
 * session defaults and becomes the next run's default. Choosing no objects, or giving any answer
 * that is not a keyword, ends the command without change.
 */
using JalteTia.Core.Edit;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Math;
using JalteTia.Editor.Input;
using JalteTia.I18n;

namespace JalteTia.Editor.Commands;

/// <summary>
/// ARRAY. Selects objects, asks the array type (remembered in the command
/// defaults) and hands the selection to the rectangular, path or polar array.
/// </summary>
public sealed class ArrayCommand : EditorCommand
{
    private static readonly KeywordList TypeKeywords = KeywordList.Parse(
        Strings.Array_Type, Strings.Array_TypeKeywords);

    /// <summary>
    /// Tokens and labels are parallel arrays: index 0 is rectangular, 1 is path and 2 is polar,
    /// matching the stored default and the switch cases below.
    /// </summary>
    private static readonly string[] TypeTokens =
    {
        Strings.Array_TokenRectangular,
        Strings.Array_TokenPath,
        Strings.Array_TokenPolar
    };

    private static readonly string[] TypeLabels =
    {
        Strings.Array_LabelRectangular,
        Strings.Array_LabelPath,
        Strings.Array_LabelPolar
    };

    public const string TypePrompt = "Insira o tipo de matriz [Retangular/CAminho/POlar] <{0}>:";

    public override string Name => "ARRAY";
    public override string LocalName => Strings.Array_Name;

    public override IReadOnlyList<string> Aliases =>
        [Strings.Array_Alias1];

    public override string Description => Strings.Array_Description;

    public override async Task RunAsync(EditorSession s)
    {
        var originals = await ObjectSelector.SelectAsync(s);
        if (originals == null || originals.Count == 0)
            return;

        // The stored default is clamped into the table range, so a stored 5 becomes 2 (polar) and
        // a stored -1 becomes 0 (rectangular).
        int current = Math.Clamp(s.Defaults.ArrayType, 0, TypeTokens.Length - 1);
        var type = await s.GetKeywordAsync(new KeywordPrompt
        {
            Message = string.Format(Strings.Array_Prompt, TypeLabels[current]),
            Keywords = TypeKeywords,
            Default = TypeTokens[current]
        });
        if (type.Status != PromptStatus.Keyword)
            return;
        // If the keyword matches no token, IndexOf gives -1; the switch then falls to rectangular,
        // and the clamp turns the stored -1 into 0 on the next run.
        s.Defaults.ArrayType = Array.IndexOf(TypeTokens, type.Keyword);

        switch (s.Defaults.ArrayType)
        {
            case 1:
                await ArrayPathCommand.ArrayPathSession(s, LocalName, originals);
                break;
            case 2:
                await ArrayPolarCommand.RunAsync(s, LocalName, originals);
                break;
            default:
                await ArrayRectCommand.RunAsync(s, LocalName, originals);
                break;
        }
    }
}
