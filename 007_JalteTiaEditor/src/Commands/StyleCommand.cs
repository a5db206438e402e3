/*
 * Prompts on the command line for a text style's name, font, height, width factor, obliquing angle
 * and flags, or hands off to a form dialog when dialogs are enabled and the UI supports them.
 * Every answer edits a working copy, so cancelling any prompt returns before a transaction starts
 * and leaves the document untouched. After the last prompt, ApplyStyle adds or overwrites the
 * style inside one transaction, makes it current, and records undo and redo actions for each
 * change. ApplyFont turns the typed font string into the font file, big font file and TrueType
 * family fields.
 */
using JalteTia.Core.Model;
using JalteTia.Editor.Input;

namespace JalteTia.Editor.Commands;

/// <summary>
/// STYLE: define or modify a text style (font, height, width factor, obliquing angle and
/// backwards/upside-down/vertical flags) and make it current.
/// </summary>
public sealed class StyleCommand : EditorCommand
{
    public override string Name => "STYLE";
    public override string LocalName => "ST";
    public override IReadOnlyList<string> Aliases => ["STYLES", "TEXTSTYLE"];
    public override string Description => "Defines a text style";

    /// <summary>
    /// The Paperspace keyword is accepted by the height prompt only so that it can be refused and
    /// the height asked again.
    /// </summary>
    private static readonly KeywordList HeightKeywords = KeywordList.Parse("Paperspace");
    private static readonly KeywordList YesNo = KeywordList.Parse("Yes/No");

    // Maps a typed font family name to its font file.
    private static readonly Dictionary<string, string> FontAliases =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["arial"] = "arial.ttf",
            ["helvetica"] = "arial.ttf",
            ["verdana"] = "arial.ttf",
            ["times"] = "times.ttf",
            ["times new roman"] = "times.ttf",
            ["timesnewroman"] = "times.ttf",
            ["courier"] = "cour.ttf",
            ["courier new"] = "cour.ttf",
            ["couriernew"] = "cour.ttf",
            ["calibri"] = "calibri.ttf",
            ["cambria"] = "cambria.ttf",
            ["georgia"] = "georgia.ttf",
            ["tahoma"] = "tahoma.ttf"
        };

    public override async Task RunAsync(EditorSession s)
    {
        if (s.UseDialogs && s.Ui.HasFormDialog)
        {
            await TextStyleDialog.RunAsync(s); return;
        }
        var doc = s.Document;
        var settings = doc.Settings;
        while (true)
        {
            // The loop repeats only after the "?" listing or an invalid name; every other path
            // returns.
            var name = await s.GetStringAsync($"Enter text style name or [?] <{settings.CurrentTextStyleName}>: ");
            if (name.IsCancel) return;
            if (name.Text == "?")
            {
                // A false result from the listing ends the whole command.
                if (!await CLI.Commands.StyleCommand.RunAsync(s)) return;
                continue;
            }
            // An empty answer selects the current style for modification.
            var wanted = name.Text.Length == 0 ? settings.CurrentTextStyleName : name.Text;
            if (wanted.IndexOfAny(new[] { '<', '>', '/', '\\', '"', ':', ';', '?', '*', '|', ',', '=', '`' }) >= 0)
            { s.WriteLine("Invalid style name."); continue; }

            var existing = doc.TextStyles[wanted];
            s.WriteLine(existing == null ? "New style." : "Modifying style.");

            // The working copy keeps the stored style's name rather than the typed text, and the
            // document style changes only in ApplyStyle.
            var work = new TextStyle(existing?.Name ?? wanted);
            if (existing != null) work.CopyFrom(existing);

            var font = await s.GetStringAsync($"Enter font name or font file <{Describe(work)}>: ");
            if (font.IsCancel) return;
            // An empty answer keeps the font; if the measurer is not a SkiaTextEngine the cast
            // yields null and ApplyFont falls back to its name heuristic.
            if (font.Text.Length > 0) ApplyFont(work, font.Text, s.TextMeasurer as Rendering.Text.SkiaTextEngine);

            while (true)
            {
                var height = await s.GetDistanceAsync(new DistancePrompt
                {
                    Message = $"Enter height <{s.FormatLinear(work.FixedHeight)}>: ",
                    Keywords = HeightKeywords,
                    AllowNone = true,
                    RequirePositive = false
                });
                if (height.IsCancel) return;
                if (height.Status == PromptStatus.Keyword) { s.WriteLine("Cannot set paper text height from here."); continue; }
                // Enter keeps the shown height; a negative value is clamped to 0.
                if (height.IsOk) work.FixedHeight = Math.Max(0, height.Value);
                break;
            }

            var width = await s.GetDistanceAsync(new DistancePrompt
            {
                Message = $"Enter width factor <{work.WidthFactor.ToString("0.############", System.Globalization.CultureInfo.InvariantCulture)}>: ",
                AllowNone = true
            });
            if (width.IsCancel) return;
            // The width factor is taken as entered, with no range check.
            if (width.IsOk) work.WidthFactor = width.Value;

            while (true)
            {
                var angle = await s.GetAngleAsync(new AnglePrompt
                {
                    Message = $"Enter obliquing angle <{s.FormatDegrees(work.ObliqueAngle * 180 / Math.PI)}>: ",
                    AllowNone = true
                });
                if (angle.IsCancel) return;
                if (angle.IsOk)
                {
                    // Angles above π are shifted down one turn so the check sees a signed value;
                    // for example 6.109 rad (350°) becomes −0.1745 rad (−10°) and is accepted,
                    // while 100° fails the ±85° limit and is asked again.
                    var radians = JalteTia.Core.Geometry.PlanarTransform.NormalizeAngle(angle.Value);
                    if (radians > Math.PI) radians -= 2.0 * Math.PI;
                    if (Math.Abs(radians) > Math.PI / 180.0 * 85.0) { s.WriteLine("Must be in the range -85 <> 85."); continue; }
                    work.ObliqueAngle = radians;
                }
                break;
            }

            var backwards = await AskYesNoAsync(s, "Enter backwards", work.IsBackward);
            if (backwards == null) return;
            work.IsBackward = backwards.Value;
            var upsideDown = await AskYesNoAsync(s, "Enter upside-down", work.IsUpsideDown);
            if (upsideDown == null) return;
            work.IsUpsideDown = upsideDown.Value;
            // Vertical mode is offered only for SHX fonts; any other font forces it off.
            if (work.IsShx)
            {
                var vertical = await AskYesNoAsync(s, "Enter vertical mode", work.IsVertical);
                if (vertical == null) return;
                work.IsVertical = vertical.Value;
            }
            else work.IsVertical = false;

            // The transaction opens only after all prompts have been answered, so it never holds a
            // half-edited style.
            using var tr = s.StartTransaction(LocalName);
            ApplyStyle(doc, tr, existing, work);
            tr.Commit();
            s.WriteLine(string.Empty);
            s.WriteLine($"Text style \"{work.Name}\" is now current.");
            return;
        }
    }

    /// <summary>
    /// A new style is added; an existing one is snapshotted and then overwritten in place, so
    /// objects referring to it keep the same instance, and RunReactors is set only in that case.
    /// </summary>
    internal static void ApplyStyle(Document doc, JalteTia.Core.Model.Editing.Transaction tr, TextStyle? existing, TextStyle work)
    {
        var settings = doc.Settings;
        TextStyle current;
        if (existing == null)
        {
            var added = doc.TextStyles.Add(work);
            current = added;
            tr.Record(() => doc.TextStyles.Remove(added), () => doc.TextStyles.Add(added), false);
        }
        else
        {
            current = existing;
            // The snapshot must be taken before CopyFrom(work), because undo restores from it.
            var before = new TextStyle(existing.Name);
            before.CopyFrom(existing);
            existing.CopyFrom(work);
            tr.Record(() => existing.CopyFrom(before), () => existing.CopyFrom(work), true);
            tr.RunReactors = true;
        }
        // The previous name is captured before the overwrite so undo can restore it.
        var previous = settings.CurrentTextStyleName;
        settings.CurrentTextStyleName = current.Name;
        tr.Record(() => settings.CurrentTextStyleName = previous,
            () => settings.CurrentTextStyleName = current.Name, false);
    }

    /// <summary>
    /// "a,b" sets FontFile a and BigFontFile b; a .shx extension sets an SHX file; .ttf, .ttc or
    /// .otf sets a TrueType file with a family found by a reverse alias lookup, then the system
    /// fonts, then the base name. A bare name counts as SHX when the engine finds name.shx, or,
    /// with no engine, when it is lowercase without spaces. Otherwise it becomes a TrueType family
    /// whose file comes from the alias table, the system fonts, or the name lowercased with spaces
    /// removed, so "Gill Sans" falls back to "gillsans.ttf".
    /// </summary>
    internal static void ApplyFont(TextStyle style, string value, Rendering.Text.SkiaTextEngine? engine)
    {
        var text = value.Trim();
        var comma = text.IndexOf(',', StringComparison.Ordinal);
        if (comma >= 0)
        {
            style.FontFile = text[..comma].Trim();
            style.BigFontFile = text[(comma + 1)..].Trim();
            style.TrueTypeFamily = string.Empty;
            return;
        }
        // Every form except the comma pair clears the big font file.
        style.BigFontFile = string.Empty;
        var ext = System.IO.Path.GetExtension(text).ToLowerInvariant();
        if (ext == ".shx") { style.FontFile = text; style.TrueTypeFamily = string.Empty; return; }
        if (ext == ".ttf" || ext == ".ttc" || ext == ".otf")
        {
            style.FontFile = text;
            var basename = System.IO.Path.GetFileNameWithoutExtension(text);
            style.TrueTypeFamily = FontAliases.FirstOrDefault(p => string.Equals(p.Value, text, StringComparison.OrdinalIgnoreCase)).Key
                ?? Rendering.Text.SystemFonts.FamilyOf(text) ?? basename;
            return;
        }
        if (engine != null ? engine.ShxLibrary.Locate(text + ".shx") != null
                           : !text.Contains(' ', StringComparison.Ordinal) && text == text.ToLowerInvariant())
        { style.FontFile = text; style.TrueTypeFamily = string.Empty; return; }
        style.TrueTypeFamily = Rendering.Text.SystemFonts.Canonical(text) ?? text;
        style.FontFile = FontAliases.TryGetValue(text, out var aliased) ? aliased
            : (Rendering.Text.SystemFonts.FileOf(text) ?? text.Replace(" ", string.Empty, StringComparison.Ordinal).ToLowerInvariant() + ".ttf");
    }

    /// <summary>
    /// Shows the TrueType family, else "font,bigfont", else the font file's base name, using "txt"
    /// when no font file is set.
    /// </summary>
    private static string Describe(TextStyle style)
        => style.TrueTypeFamily.Length > 0 ? style.TrueTypeFamily
            : (style.BigFontFile.Length > 0 ? style.FontFile + "," + style.BigFontFile
                : System.IO.Path.GetFileNameWithoutExtension(style.FontFile.Length > 0 ? style.FontFile : "txt"));

    /// <summary>
    /// Returns null on cancel so callers can abort; pressing Enter takes the current value through
    /// Default.
    /// </summary>
    private static async Task<bool?> AskYesNoAsync(EditorSession s, string label, bool current)
    {
        var result = await s.GetKeywordAsync(new KeywordPrompt
        {
            Message = label + " [Yes/No] <" + (current ? "Yes" : "No") + ">: ",
            Keywords = YesNo,
            Default = current ? "Yes" : "No"
        });
        return result.IsCancel ? null : result.Keyword == "Yes";
    }
}
