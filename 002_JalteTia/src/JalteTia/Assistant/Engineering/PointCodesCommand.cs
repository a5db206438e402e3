/*
 * Manages the point code table and applies it to the points in the document. One keyword prompt
 * picks the action: list the rules, restore the factory table, delete a code, edit a code, or by
 * default apply the codes to the points on a layer. Cancelling, or choosing the exit keyword,
 * leaves everything unchanged. Changes to the table never edit it in place; PointCodeTable.Current
 * is replaced by a table built from the one read at the start. Applying runs inside one
 * transaction and reports the counts that Apply returns.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using JalteTia.Assistant.Engineering.Terrain;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Editor;
using JalteTia.Editor.Commands;
using JalteTia.Editor.Input;
using Strings = Localization.StringTable;

namespace JalteTia.Assistant.Engineering;

/// <summary>
/// The point code table: each code maps to a layer, a symbol and whether it drives the
/// terrain surface.
/// </summary>
public sealed class PointCodesCommand : EditorCommand
{
    public override string Name => Strings.ByX();
    public override string LocalName => Strings.Byx();
    public override IReadOnlyList<string> Aliases => [Strings.ByY(), Strings.Byy()];

    public override string Description => Strings.ByZ();

    public override async Task RunAsync(EditorSession s)
    {
        // Runs before the action prompt, so it happens even when the user then cancels.
        TerrainSurfaces.EnsureReactor();
        Document doc = s.Document;
        // Snapshot read once; the delete and edit branches build their new table from this
        // instance and assign it back to Current.
        PointCodeTable table = PointCodeTable.Current;

        PromptResult ask = await s.GetKeywordAsync(new KeywordPrompt
        {
            Message = Strings.cuy(),
            Keywords = KeywordList.Parse(Strings.cuZ(), Strings.cuz()),
            Default = Strings.cVA(),
        });

        if (ask.IsCancel || ask.IsKeyword(Strings.cVa()))
        {
            return;
        }

        if (ask.IsKeyword(Strings.cVB()))
        {
            s.WriteLine($"{Strings.cVb()}{table.Rules.Count}{Strings.cVC()}");
            foreach (PointCodeRule rule in table.Rules)
            {
                s.WriteLine($"{Strings.bMO()}{PointCodeTable.Describe(rule)}");
            }

            return;
        }
        if (ask.IsKeyword(Strings.cVc()))
        {
            // The count is read from the new Current, not from the snapshot, so it reports the
            // size of the factory table.
            PointCodeTable.Current = PointCodeTable.Factory();
            s.WriteLine($"{Strings.cVD()}{PointCodeTable.Current.Rules.Count}{Strings.cVd()}");
            return;
        }
        if (ask.IsKeyword(Strings.cVE()))
        {
            PromptResult code = await s.GetStringAsync(Strings.cVe());
            if (!code.IsOk)
            {
                return;
            }

            // Codes are compared trimmed and upper-cased, so typing " ab " matches a rule whose
            // Code is "AB"; an unknown code prints a message and the table stays as it was.
            if (table.Rules.All(r => r.Code != code.Text.Trim().ToUpperInvariant()))
            {
                s.WriteLine($"{Strings.cVF()}{code.Text.Trim()}{Strings.GetString199()}");
                return;
            }

            PointCodeTable.Current = table.Without(code.Text);
            // The confirmation echoes the normalised form of the code, not the raw input.
            s.WriteLine($"{Strings.cVf()}{code.Text.Trim().ToUpperInvariant()}{Strings.cVG()}");
            return;
        }
        if (ask.IsKeyword(Strings.cVg()))
        {
            await EditRuleAsync(s, table);
            return;
        }

        // Apply the codes to the points held on a layer. The layers are listed first.
        IReadOnlyList<PointGroupInfo> layers = PointGroups.All(doc);
        // With no point layers there is nothing to apply, so the command stops after listing none.
        if (!PointGroups.Any(doc))
        {
            s.WriteLine(Strings.cVH());
            return;
        }

        s.WriteLine($"{Strings.cVh()}" +
            $"{string.Join(Strings.GetString208(), layers.Select(PointGroups.Label))}{Strings.GetString165()}");

        PromptResult layer = await s.GetStringAsync(Strings.cVI(), allowSpaces: true);
        if (layer.IsCancel)
        {
            return;
        }

        // Blank input selects the Strings.Yo() name, and that name bypasses the lookup below; any
        // other name must match an existing point layer.
        string name = string.IsNullOrWhiteSpace(layer.Text) ? Strings.Yo() : layer.Text.Trim();
        if (name != Strings.Yo() && PointGroups.Find(doc, name) is null)
        {
            s.WriteLine($"{Strings.cVi()}{name}{Strings.GetString199()}");
            return;
        }

        using Transaction tx = s.StartTransaction(Strings.cVJ());
        var result = table.Apply(s, tx, name);
        tx.Commit();

        // A zero point count prints one short message instead of the summary, so the per-code and
        // surface lines appear only when points were processed and their lists are non-empty.
        if (result.Points == 0)
        {
            s.WriteLine(Strings.cVj());
            return;
        }

        s.WriteLine($"{Strings.cVK()}{result.Points}{Strings.cVk()}{result.Changed}{Strings.cVL()}{result.WithoutRule}{Strings.cVl()}");
        if (result.ByCode.Count > 0)
        {
            s.WriteLine($"{Strings.bMO()}{string.Join(Strings.GetString205(), result.ByCode.Select(kv => $"{kv.Key}{Strings.GetString170()}{kv.Value}"))}");
        }
        if (result.Surfaces.Count > 0)
        {
            s.WriteLine($"{Strings.cVM()}{string.Join(Strings.GetString205(), result.Surfaces)}{Strings.cVm()}");
        }
    }

    /// <summary>
    /// Asks for a code, upper-cases it, and starts from the matching rule or from a new rule whose
    /// layer is Strings.cVn() followed by the code. The fields are then edited through a form when
    /// TerrainForms.Available allows it, or otherwise through a chain of prompts. Cancelling at any
    /// step returns without touching the table.
    /// </summary>
    private static async Task EditRuleAsync(EditorSession s, PointCodeTable table)
    {
        PromptResult asked = await s.GetStringAsync(Strings.cVN());
        // A cancelled prompt and an empty or whitespace-only code both end the edit before any
        // rule is looked up.
        if (!asked.IsOk || asked.Text.Trim().Length == 0)
        {
            return;
        }
        string code = asked.Text.Trim().ToUpperInvariant();
        // Entering "tr" yields code "TR"; if no rule has that code, the new rule gets Layer
        // Strings.cVn() + "TR" and default values for the other fields.
        PointCodeRule existing = table.Rules.FirstOrDefault(r => r.Code == code)
            ?? new PointCodeRule { Code = code, Layer = Strings.cVn() + code };

        PointCodeRule result;
        if (TerrainForms.Available(s))
        {
            FormValues? form = await s.Ui.ShowFormAsync(new FormRequest
            {
                Name = Strings.cVO(),
                Title = Strings.cVo() + code,
                HelpCommand = Strings.Byx(),
                Fields =
                [
                    new() { Key = Strings.lT(), Label = Strings.cVP(), Value = existing.Label, Tip = Strings.cVp() },
                    new() { Key = Strings.du(), Label = Strings.GetString239(), Value = existing.Layer, Tip = Strings.cVQ() },
                    new()
                    {
                        Key = Strings.Byp(), Label = Strings.cVq(), Kind = FormFieldKind.Choice, Value = existing.Symbol,
                        Options = [.. PointCodeTable.Symbols.Select(x => new FormOption(x.Item1, x.Item2))],
                    },
                    new()
                    {
                        Key = Strings.adF(), Label = Strings.cVR(), Kind = FormFieldKind.Check,
                        Value = FormField.Bool(existing.Surface), Tip = Strings.cVr(),
                    },
                ],
            });
            if (form is null)
            {
                return;
            }
            // Unlike the prompt path, an empty form field is stored as an empty string, not kept
            // from the existing rule.
            result = existing with
            {
                Label = form.Text(Strings.lT()).Trim(),
                Layer = form.Text(Strings.du()).Trim(),
            };
            // SymbolKey maps the chosen option text back to a symbol key; a null result keeps the
            // existing symbol.
            result.Symbol = PointCodeTable.SymbolKey(form.Text(Strings.Byp())) ?? existing.Symbol;
            result.Surface = form.Check(Strings.adF());
        }
        else
        {
            PromptResult label = await s.GetStringAsync(Strings.cVS() + existing.Label + Strings.cVs(), allowSpaces: true);
            if (label.IsCancel)
            {
                return;
            }
            PromptResult layer = await s.GetStringAsync(Strings.cVT() + existing.Layer + Strings.cVs(), allowSpaces: true);
            if (layer.IsCancel)
            {
                return;
            }
            // The default keyword mirrors the current symbol; a symbol matching none of the six
            // known values defaults to Strings.cVx().
            PromptResult symbol = await s.GetKeywordAsync(new KeywordPrompt
            {
                Message = Strings.cVt(),
                Keywords = KeywordList.Parse(Strings.cVU(), Strings.cVu()),
                Default = existing.Symbol == Strings.BYt() ? Strings.cVV()
                    : existing.Symbol == Strings.BYS() ? Strings.GetString923()
                    : existing.Symbol == Strings.Bye() ? Strings.cVv()
                    : existing.Symbol == Strings.BYV() ? Strings.cVW()
                    : existing.Symbol == Strings.oq() ? Strings.cVw()
                    : existing.Symbol == Strings.ByA() ? Strings.cVX() : Strings.cVx(),
            });
            if (symbol.IsCancel)
            {
                return;
            }
            PromptResult surface = await s.GetKeywordAsync(new KeywordPrompt
            {
                Message = Strings.cVY(),
                Keywords = KeywordList.Parse(Strings.BIX(), Strings.BIx()),
                Default = existing.Surface ? Strings.csr() : Strings.csS(),
            });
            if (surface.IsCancel)
            {
                return;
            }

            // Blank label or layer answers keep the existing values. The symbol keyword is mapped
            // back through the same six pairs as the default above, and any other answer gives
            // Strings.amI(). Surface is false only when the Strings.csS() keyword is chosen.
            result = existing with
            {
                Label = string.IsNullOrWhiteSpace(label.Text) ? existing.Label : label.Text.Trim(),
                Layer = string.IsNullOrWhiteSpace(layer.Text) ? existing.Layer : layer.Text.Trim(),
                Symbol = symbol.IsKeyword(Strings.cVV()) ? Strings.BYt() : symbol.IsKeyword(Strings.GetString923()) ? Strings.BYS()
                    : symbol.IsKeyword(Strings.cVv()) ? Strings.Bye() : symbol.IsKeyword(Strings.cVW()) ? Strings.BYV()
                    : symbol.IsKeyword(Strings.cVw()) ? Strings.oq() : symbol.IsKeyword(Strings.cVX()) ? Strings.ByA() : Strings.amI(),
                Surface = !surface.IsKeyword(Strings.csS()),
            };
        }

        // With returns a table that holds the edited rule, built from the snapshot taken in
        // RunAsync, and that table replaces Current.
        PointCodeTable.Current = table.With(result);
        s.WriteLine($"{Strings.cVy()}{PointCodeTable.Describe(result)}{Strings.cVZ()}");
    }
}
