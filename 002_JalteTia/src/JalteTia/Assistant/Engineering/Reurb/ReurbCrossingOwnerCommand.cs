/*
 * Lets the user pick a street polyline, finds that street's crossing in a street map rebuilt from
 * the current document, and asks who should own it. The choice comes from a form when forms are
 * available, otherwise from a keyword prompt. The choice is then applied or cleared inside a
 * transaction, and the resulting crossing or a summary is reported.
 */
using AreaTracing;
using Localization;
using JalteTia.Core.Entities;
using JalteTia.Editor;
using JalteTia.Editor.Commands;
using JalteTia.Editor.Input;
using JalteTia.Editor.Lots;

namespace JalteTia.Assistant.Engineering.Reurb;

/// <summary>Decides who owns a street at one of its crossings. Interactive, and wrapped in one undo step.</summary>
public sealed class ReurbCrossingOwnerCommand : EditorCommand {
    public override string Name => StringTable.GetString717();
    public override string LocalName => StringTable.ResolveText10887();
    public override string Description => StringTable.CommandReurbCrossingOwnerDescription();

    /// <summary>
    /// Parsed once when the type is first used and shared by every run of the command.
    /// </summary>
    private static readonly KeywordList OwnerKeywords = KeywordList.Parse(StringTable.CommandReurbCrossingOwnerKeywords(), StringTable.CommandReurbCrossingOwnerDefaultKeyword());

    public override async Task RunAsync(EditorSession s) {
        var document = s.Document;
        var picked = await ReurbCommandSupport.PickPolylineAsync(s, StringTable.ReurbCrossingStreetPrompt());
        if (picked is null) {
            return;
        }
        // Matches on the picked polyline's handle. A missing crossing, or one with either side
        // name empty, ends the command with a message before anything is changed.
        var decision = ReurbStreets.Map(ReurbContext.Of(document)).Crossings.FirstOrDefault(d => d.Polyline.Handle == picked.Handle);
        if (decision is null || decision.NameA.Length == 0 || decision.NameB.Length == 0) {
            s.Ui.WriteLine(StringTable.ReurbCrossingNone());
            return;
        }
        string? owner;
        // On both paths a cancel returns before the transaction starts, so nothing is written.
        if (ReurbForms.Available(s)) {
            var form = await s.Ui.ShowFormAsync(ReurbForms.Crossing(decision));
            if (form is null) {
                return;
            }
            owner = form.Text(StringTable.ResolveText10892());
        } else {
            owner = await AskByPromptAsync(s, decision);
            if (owner is null) {
                return;
            }
        }

        var transaction = s.StartTransaction(StringTable.ResolveText10887());
        try {
            // Only a value equal to side A or side B sets the owner. Any other value, such as the
            // prompt's third keyword text, clears the owner instead.
            var result = owner == decision.Data.A || owner == decision.Data.B
                ? ReurbStreetOrganizer.SetOwner(document, transaction, s.TextMeasurer, picked, owner)
                : ReurbStreetOrganizer.ClearOwner(document, transaction, s.TextMeasurer, picked);
            transaction.Commit();

            // Falls back to position when the handle no longer matches, using Manhattan distance.
            // For example, offsets of 4e-7 in X and 5e-7 in Y sum to 9e-7, which is below 1e-06
            // and so matches.
            var moved = result.Crossings.FirstOrDefault(d => d.Handle == picked.Handle)
                        ?? result.Crossings.FirstOrDefault(d => Math.Abs(d.At.X - decision.At.X) + Math.Abs(d.At.Y - decision.At.Y) < 1e-06);
            // The other street's text is capitalised by upper-casing only its first character and
            // appending the rest unchanged.
            s.Ui.WriteLine(moved is null
                ? result.Summary()
                : $"{moved.Title}{StringTable.ReurbCrossingMovedAfterTitle()}{ReurbStreetKinds.WithArticle(moved.Owner)}{StringTable.GetString1043()}{moved.Reason}{StringTable.GetString899()}{ReurbStreetKinds.WithArticle(moved.Other).Substring(0, 1).ToUpperInvariant()}{ReurbStreetKinds.WithArticle(moved.Other).Substring(1)}{StringTable.ReurbCrossingMovedBeforeArea()}{LotGeometry.SquareMeters(result.After)}{StringTable.GetString165()}");
        } finally {
            // Runs even when SetOwner or ClearOwner throws, so the transaction is disposed without
            // Commit having been reached.
            transaction.Dispose();
        }
    }

    /// <summary>The keyboard path: the same choice, by keyword.</summary>
    private static async Task<string?> AskByPromptAsync(EditorSession s, ReurbCrossing decision) {
        s.Ui.WriteLine($"{decision.Title}{StringTable.ReurbCrossingHeaderAfterTitle()}{ReurbStreetKinds.WithArticle(decision.OwnerName)}{StringTable.ReurbCrossingHeaderAfterOwner()}{decision.NameA}{StringTable.ReurbCrossingHeaderAfterNameA()}{decision.NameB}{StringTable.GetString165()}");
        var result = await s.GetKeywordAsync(new KeywordPrompt {
            Message = string.Concat(StringTable.ReurbCrossingOwnerPrompt(), OwnerKeywords.Display, StringTable.ReurbCrossingOwnerSuffix()),
            Keywords = OwnerKeywords,
            Default = StringTable.ReurbCrossingOwnerDefault(),
        });
        if (result.IsCancel) {
            return null;
        }
        // The first keyword maps to side A and the second to side B. Every other keyword yields a
        // fixed table text, which RunAsync treats as clearing the owner.
        var owner = result.Keyword == StringTable.CommandReurbCrossingOwnerFirstKeyword() ? decision.Data.A
            : result.Keyword == StringTable.CommandReurbCrossingOwnerSecondKeyword() ? decision.Data.B
            : StringTable.ResolveText10836();
        return owner;
    }
}
