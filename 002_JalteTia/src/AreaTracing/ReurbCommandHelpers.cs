/*
 * Provides shared helpers for the REURB commands. It maps a remark value to a pair of labels and
 * rewrites a prefixed text. It also confirms that a nucleus exists with loaded occupancy data, and
 * it reads sheet files, reporting read errors to the UI. ImportSheetAsync runs an import as four
 * stages: preview, confirmation through a form or a keyword prompt, applying the changes in one
 * transaction, and reporting the result. The export command calls CheckNucleusAsync before any
 * other work.
 */
using System.Globalization;
using Localization;
using JalteTia.Assistant.Engineering.Reurb;
using JalteTia.Editor;
using JalteTia.Editor.Input;

namespace AreaTracing;

/// <summary>Common helpers to the REURB commands.</summary>
internal static class ReurbCommandHelpers
{
    /// <summary>
    /// Holds three header strings, read from the string table once when the type is initialized.
    /// </summary>
    public static readonly string[] HeaderNames = [StringTable.ChQ(), StringTable.Chq(), StringTable.ChR()];

    /// <summary>
    /// Compares rem with ordinal, case-sensitive string equality against groups of table values,
    /// and the first matching group wins. Several groups share the same first label and differ only
    /// in the second.
    /// </summary>
    public static (string, string) LookupLabelPair(string rem)
    {
        if (rem == StringTable.aAZ() || rem == StringTable.bXR() || rem == StringTable.aeK() ||
            rem == StringTable.aek() || rem == StringTable.mp())
        {
            return (StringTable.aAZ(), StringTable.Cho());
        }
        if (rem == StringTable.lT() || rem == StringTable.lJ() || rem == StringTable.aWp() || rem == StringTable.lj())
        {
            return (StringTable.bWK(), StringTable.bHU());
        }
        if (rem == StringTable.aUp() || rem == StringTable.aUq())
        {
            return (StringTable.bWK(), StringTable.bHz());
        }
        if (rem == StringTable.bXS() || rem == StringTable.bXs() || rem == StringTable.aUQ() || rem == StringTable.bXr())
        {
            return (StringTable.bWK(), StringTable.ResolveText10937());
        }
        if (rem == StringTable.bXt() || rem == StringTable.bXT() || rem == StringTable.bhc() || rem == StringTable.asz())
        {
            return (StringTable.asZ(), StringTable.bHU());
        }
        if (rem == StringTable.bXU() || rem == StringTable.bXu())
        {
            return (StringTable.asZ(), StringTable.bHz());
        }
        if (rem == StringTable.bXV() || rem == StringTable.bXv())
        {
            return (StringTable.asZ(), StringTable.bwL());
        }
        if (rem == StringTable.bXW())
        {
            return (StringTable.bYc(), StringTable.ResolveText10932());
        }
        // Any value that matches no group falls through to this pair, including null or an empty
        // string.
        return (StringTable.bYc(), StringTable.ResolveText10930());
    }

    /// <summary>
    /// On a match, the prefix is dropped, not kept: the result is the character after the prefix,
    /// upper-cased with a culture named in the string table, followed by the rest of the text. If
    /// the prefix were "p:", then "p:x1" would become "X1". Text without the prefix is returned
    /// unchanged.
    /// </summary>
    public static string CapitalizeAfterPrefix(string csv)
    {
        var prefix = StringTable.ChP();
        if (!csv.StartsWith(prefix, StringComparison.Ordinal))
        {
            return csv;
        }
        return char.ToUpper(csv[prefix.Length], CultureInfo.GetCultureInfo(StringTable.kc())) + csv[(prefix.Length + 1)..];
    }

    public static async Task<bool> CheckNucleusAsync(EditorSession session)
    {
        // The nucleus comes back as a nullable tuple, and its second item is the nucleus value
        // that the occupancy lookups use.
        var edge = ReurbStore.Nucleus(session.Document);
        if (edge is null)
        {
            session.Ui.WriteLine(StringTable.Def());
            return false;
        }
        var nucleus = edge.Value.Item2;
        // A non-null occupancy result means the nucleus data is already available, so no unlock is
        // needed.
        if (ReurbOccupancy.All(session.Document, nucleus) != null)
        {
            return true;
        }
        // The unlock flow decides the outcome, so false here means the caller must stop.
        return await ReurbOccupantsCommand.UnlockNucleusAsync(session, nucleus);
    }

    /// <summary>
    /// Returns null after printing the message for the listed I/O, permission, XML and data errors.
    /// Any other exception still propagates to the caller.
    /// </summary>
    internal static ReurbTable? ReadSheet(EditorSession session, string path)
    {
        try
        {
            return ReurbSheets.Read(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException
                                     or System.Xml.XmlException or InvalidDataException)
        {
            session.Ui.WriteLine($"{StringTable.Chp()}{ex.Message}");
            return null;
        }
    }

    internal static async Task ImportSheetAsync(EditorSession session, ReurbImport imp, string tx)
    {
        // Materialized once, because the lines are counted and taken from several times below.
        var preview = imp.Lines.ToList();
        session.Ui.WriteLine($"{StringTable.DHr()}{imp.Summary}");
        foreach (var line in preview.Take(60))
        {
            session.Ui.WriteLine($"{StringTable.bMO()}{line}");
        }
        // The console shows at most 60 lines followed by the number left over. With 75 lines, 60
        // are printed and the trailing note reports 15.
        if (preview.Count > 60)
        {
            session.Ui.WriteLine($"{StringTable.bMx()}{preview.Count - 60}{StringTable.GetString165()}");
        }
        // When nothing is applicable, the user gets a message and no confirmation is asked.
        if (!imp.Applicable.Any())
        {
            session.Ui.WriteLine(StringTable.DHS());
            return;
        }
        bool valid;
        if (ReurbForms.Available(session))
        {
            var request = new FormRequest
            {
                Name = StringTable.DHs(), Title = StringTable.DHT(), HelpCommand = StringTable.GetString844(),
                AcceptLabel = StringTable.DHt(),
                Intro = StringTable.DHU(),
                Width = 600, LabelWidth = 110, RowSpacing = 4,
                Fields = new[]
                {
                    new FormField
                    {
                        Key = StringTable.Rc(), Label = StringTable.ResolveText10844(), Kind = FormFieldKind.Info,
                        Value = imp.Summary,
                        Note = StringTable.DHu()
                    },
                    new FormField
                    {
                        Key = StringTable.TZ(), Label = StringTable.DHV(), Kind = FormFieldKind.Info,
                        Value = string.Join(StringTable.GetString194(), preview.Take(24))
                                    + (preview.Count > 24 ? $"{StringTable.DHv()}{preview.Count - 24}{StringTable.DHW()}" : string.Empty)
                    }
                }
            };
            var values = await session.Ui.ShowFormAsync(request);
            // A null form result means the user cancelled.
            valid = values is not null;
        }
        else
        {
            var kw = await session.GetKeywordAsync(new KeywordPrompt
            {
                Message = StringTable.DHw(), Keywords = KeywordList.Parse(StringTable.BIX(), StringTable.BIx()),
                Default = StringTable.csS()
            });
            // Confirmation requires a non-cancelled answer that is exactly the keyword csr.
            valid = !kw.IsCancel && kw.IsKeyword(StringTable.csr());
        }
        if (!valid)
        {
            session.Ui.WriteLine(StringTable.DHX());
            return;
        }
        // Apply runs inside the transaction, and Commit runs only after Apply returns. The using
        // statement disposes the transaction when the method exits.
        using var tr = session.StartTransaction(tx);
        var count = ReurbFieldSheet.Apply(session.Document, tr, imp);
        tr.Commit();
        // The count returned by Apply is formatted with two table strings, passed to
        // ReurbText.Done.
        session.Ui.WriteLine($"{ReurbText.Done(count, StringTable.DHx(), StringTable.DHY())}{StringTable.DHy()}");
    }
}
