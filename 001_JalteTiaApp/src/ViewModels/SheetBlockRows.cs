/*
 * Builds the editable property rows shown for an entity placed on a sheet page: the page stamp, a
 * gleba information block, or a north, legend or situation block. Each editable row holds a
 * callback that gets the typed text and returns null when the value was applied or left unchanged,
 * or else a string shown inline, either a hint listing accepted values or an exception message.
 * The parsing helpers turn text into colors, numbers and on/off flags. Every change goes through
 * TryChange and is recorded under UndoName through GeoSheet or GeoSheetBlocks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using JalteTia.Assistant.Engineering;
using JalteTia.Core.Entities;
using JalteTia.Core.Model;
using JalteTia.Editor;

namespace JalteTia.App.ViewModels;

/// <summary>Rows for a selected sheet block: its options, editable in place.
/// A stamp carries the stamp model and the chosen page's size and scale;
/// the situation / north / legend block carries its own presentation.</summary>
public static class SheetBlockRows
{
    /// <summary>Name of the single undo action opened per committed field.</summary>
    public const string UndoName = "PROPRIEDADES";

    /// <summary>
    /// Used only to display the situation zoom with a comma decimal separator; Number swaps the
    /// comma for a dot, so a displayed "1,5" can be typed back unchanged.
    /// </summary>
    private static readonly CultureInfo Fx = CultureInfo.GetCultureInfo("pt-BR");

    /// <summary>The rows for <paramref name="e"/> when it belongs to a sheet
    /// (stamp, gleba information block or one of the situation / north /
    /// legend blocks); an empty list otherwise.</summary>
    public static IReadOnlyList<PropertyRow> For(Entity e, EditorSession s)
    {
        var doc = s.Document;
        var options = GeoSheet.Current(doc);
        // The entity must belong to the layout block of one of the pages, and there must be
        // current sheet options; otherwise no rows are shown.
        if (options is null ||
            !GeoSheet.Pages(doc).Any(p => p.Layout.Block.Entities.Contains(e)))
        {
            return Array.Empty<PropertyRow>();
        }

        // The stamp test comes first, so a stamp never reaches the information-block or page-block
        // readers below.
        if (GeoStamp.IsStamp(e))
        {
            return SheetRows(s);
        }

        // An information block of a gleba: its designation is read-only.
        var info = GeoPropertyInfo.Read(e);
        if (info is not null)
        {
            return GebaRows(s, options, info.Gleba);
        }

        // An entity that is neither an information block nor a placed block yields an empty, newly
        // built list.
        var placed = GeoSheetBlocks.Read(e);
        return placed is not null
            ? BlockRows(s, placed.Kind)
            : new List<PropertyRow>();
    }

    /// <summary>The stamp's model, plus the sheet size and scale of the
    /// chosen page when there is one.</summary>
    private static List<PropertyRow> SheetRows(EditorSession s)
    {
        var doc = s.Document;
        var perimeter = GeoPerimeter.Read(doc);
        // The stamp model from the perimeter settings is null when there is no perimeter;
        // StampModelChanged uses it to match names and to list the choices.
        var current = perimeter?.Settings.StampModel;
        var chosenModel = GeoSheet.StampModelOf(doc);
        var rows = new List<PropertyRow>
        {
            PropertyRow.Header(Dictionary.SheetModel),
            new(Dictionary.Model, chosenModel?.Name ?? string.Empty, false,
                v => StampModelChanged(v, s, current, chosenModel?.Id))
        };
        var chosen = GeoSheet.Chosen(doc);
        // Size and scale rows are added only when both a chosen page and its sheet resolve; they
        // have no change callback.
        if (chosen is not null && GeoSheet.ChosenSheet(doc) is { } chosenSheet)
        {
            rows.Add(new(Dictionary.Dimensions, chosenSheet.Format.Describe(chosenSheet.Landscape), false, null));
            rows.Add(new(Dictionary.Denominator, Dictionary.Scale + ProjectScale.Format(chosen.Value.Scale), false, null));
        }

        return rows;
    }

    private static List<PropertyRow> GebaRows(EditorSession s, GeoSheetOptions options, string gleba)
    {
        // The information color row shows Dictionary.OnOff when no color is set, and its callback
        // applies every entry, even an unchanged one, by prefixing Dictionary.GebaModel to the
        // trimmed text.
        var rows = new List<PropertyRow>
        {
            PropertyRow.Header(Dictionary.FeatureFields),
            new(Dictionary.FeatureLabel, gleba, false, null),
            new(Dictionary.Information, options.Info
                ? Dictionary.On
                : Dictionary.Off, false, v =>
            {
                // Text that is not a known on/off word returns the on/off hint instead of changing
                // anything.
                var flag = BoolOf(v);
                if (flag is null)
                {
                    return Dictionary.OnOffValues;
                }

                // Re-entering the current state applies nothing, so no undo action is opened.
                if (flag != options.Info)
                {
                    return TryChange(() => GeoSheet.ChangeOptions(s, o => o with { Info = flag.Value }, UndoName));
                }

                return null;
            }),
            new(Dictionary.InformationColor, options.InfoColor.Length > 0 ? options.InfoColor : Dictionary.OnOff, false,
                v => TryChange(() => GeoSheet.ChangeOptions(
                    s, o => GeoPropertyInfo.Apply(o, Dictionary.GebaModel + v.Trim()), UndoName)))
        };
        return rows;
    }

    private static List<PropertyRow> BlockRows(EditorSession s, GeoBlockKind kind)
    {
        var options = GeoSheetBlocks.Options(s.Document);
        // Only the models of this block kind are used, both to show the current name and to build
        // the list of available names.
        var models = GeoSheetBlocks.Models.Where(m => m.Kind == kind).ToList();
        // Any kind other than Norte or Convencoes reads and writes the situation model.
        var current = kind switch
        {
            GeoBlockKind.Norte => options.NorthModel,
            GeoBlockKind.Convencoes => options.LegendModel,
            _ => options.SituationModel
        };
        var rows = new List<PropertyRow>
        {
            PropertyRow.Header(GeoSheetBlocks.Label(kind))
        };
        // The value shows the raw id when no model has it. Input matches a model by id or name,
        // ignoring case, and no match returns the models hint.
        rows.Add(new PropertyRow(Dictionary.Model, models.FirstOrDefault(m => m.Id == current)?.Name ?? current, false,
            BlockChanged(s, options, v =>
            {
                var model = models.FirstOrDefault(m => string.Equals(m.Id, v, StringComparison.OrdinalIgnoreCase) ||
                                                       string.Equals(m.Name, v, StringComparison.OrdinalIgnoreCase));
                return model is null
                    ? null
                    : kind switch
                    {
                        GeoBlockKind.Norte => options with { NorthModel = model.Id },
                        GeoBlockKind.Convencoes => options with { LegendModel = model.Id },
                        _ => options with { SituationModel = model.Id }
                    };
            }, Dictionary.Models + string.Join(Dictionary.AvailableSeparator, models.Select(m => m.Name)) + Dictionary.AvailableValues)));

        if (kind == GeoBlockKind.Norte)
        {
            // An empty vertex displays the prompt text. Typing the prompt or its alternative back
            // stores an empty string, so the placeholder is never saved. This change never yields
            // null, so the empty hint is never returned.
            rows.Add(new PropertyRow(Dictionary.ReferenceVertex, options.ReferenceVertex.Length > 0 ? options.ReferenceVertex : Dictionary.VertexPrompt,
                false, BlockChanged(s, options, v => options with
                    {
                        ReferenceVertex = v.Equals(Dictionary.VertexPrompt, StringComparison.OrdinalIgnoreCase) ||
                                          v.Equals(Dictionary.VertexPromptAlternative, StringComparison.OrdinalIgnoreCase)
                                              ? string.Empty
                                              : v
                    }, string.Empty)));
        }
        else if (kind == GeoBlockKind.Situacao)
        {
            // Zoom must be between 0.1 and 20. For example, "2,5" becomes 2.5 and is applied,
            // while "25" fails the range and returns the zoom hint.
            rows.Add(new PropertyRow(Dictionary.Zoom, options.SituationZoom.ToString(Dictionary.Format, Fx), false, BlockChanged(s, options, v =>
            {
                var z = Number(v, 0.1, 20.0);
                return z is null ? null : options with { SituationZoom = z.Value };
            }, Dictionary.ZoomValues)));
            // Accepts 1–255 or the named colors handled by ColorIndex.
            rows.Add(new PropertyRow(Dictionary.MapColor, options.SituationColor.ToString(CultureInfo.InvariantCulture), false, BlockChanged(s, options, v =>
            {
                var c = ColorIndex(v);
                return c is null ? null : options with { SituationColor = c.Value };
            }, Dictionary.ColorValues)));
            rows.Add(new PropertyRow(Dictionary.FillLot, options.SituationFill ? Dictionary.On : Dictionary.Off,
                false, BlockChanged(s, options, v =>
                {
                    var f = BoolOf(v);
                    return f is null ? null : options with { SituationFill = f.Value };
                }, Dictionary.OnOffValues)));
        }

        // A background of 0 displays as Layer0. Any "off" word (including "0" or "n") or the
        // layer-0 color name sets it to 0; otherwise the text must be a valid color index, so "7"
        // stores 7.
        rows.Add(new PropertyRow(Dictionary.Background, options.BackgroundColor > 0 ? options.BackgroundColor.ToString(CultureInfo.InvariantCulture)
                                                     : Dictionary.Layer0, false, BlockChanged(s, options, v =>
                                                     {
                                                         if (BoolOf(v) == false || v.Equals(Dictionary.ColorLayer0, StringComparison.OrdinalIgnoreCase))
                                                         {
                                                             return options with { BackgroundColor = 0 };
                                                         }

                                                         var c = ColorIndex(v);
                                                         return c is null ? null : options with { BackgroundColor = c.Value };
                                                     }, Dictionary.BackgroundValues)));
        // A trailing percent sign is stripped, so "40%" stores 40, while "95" fails the 0–90 range
        // and returns the transparency hint.
        rows.Add(new PropertyRow(Dictionary.Transparency, options.BackgroundTransparency.ToString(CultureInfo.InvariantCulture), false,
            BlockChanged(s, options, v => int.TryParse(v.TrimEnd('%'), NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out var t) &&
                t is >= 0 and <= 90
                    ? options with { BackgroundTransparency = t }
                    : null, Dictionary.TransparencyValues)));
        return rows;
    }

    /// <summary>Runs a change, converting an <see cref="InvalidOperationException"/>
    /// or <see cref="ArgumentException"/> into an inline reason.</summary>
    private static string? TryChange(Action change)
    {
        try
        {
            // EnsureReactor runs before every change. Only the two caught exception types become
            // inline messages; any other exception propagates to the caller.
            GeoPerimeter.EnsureReactor();
            change();
            return null;
        }
        catch (Exception x) when (x is InvalidOperationException or ArgumentException)
        {
            return x.Message;
        }
    }

    /// <summary>The change of one block-of-page attribute; returns the hint
    /// when the value does not parse.</summary>
    private static Func<string, string?> BlockChanged(EditorSession s, GeoBlockOptions options,
        Func<string, GeoBlockOptions?> change, string defaultEditHint)
    {
        // The closure compares against the options captured when the rows were built and receives
        // the trimmed text. A null from the change returns the hint, and a result equal to the
        // snapshot counts as no change.
        return v =>
        {
            var next = change(v.Trim());
            if (next is null)
            {
                return defaultEditHint;
            }

            return next == options
                ? null
                : TryChange(() => GeoSheetBlocks.Apply(s, next, UndoName, null, 0, null));
        };
    }

    /// <summary>The stamp model's change (an unknown name lists the choices;
    /// the current one is a harmless no-op).</summary>
    private static string? StampModelChanged(string value, EditorSession s, GeoStampModel? current, string? chosenId)
    {
        var text = value.Trim();
        // An unmatched name returns the list of models available for the current stamp model.
        var wanted = GeoStampModels.Match(text, current);
        if (wanted is null)
        {
            return Dictionary.Models + string.Join(Dictionary.AvailableSeparator, GeoStampModels.Available(current).Select(m => m.Name)) + Dictionary.AvailableValues;
        }

        // Picking the model already chosen returns null without calling ChangeStamp.
        return wanted.Id == chosenId
            ? null
            : TryChange(() => GeoSheet.ChangeStamp(s, wanted.Id, false));
    }

    /// <summary>1-255 accepted, plus the two named colors; null otherwise.</summary>
    private static int? ColorIndex(string value)
    {
        // Input is trimmed and lowercased. The first named color maps to 9, the other name and its
        // alternative map to 8, and otherwise an integer from 1 to 255 is required; for example,
        // "300" or "0" give null.
        var v = value.Trim().ToLowerInvariant();
        if (Equals(v, Dictionary.ColorColor9))
        {
            return 9;
        }
        if (v == Dictionary.ColorColor0 || v == Dictionary.ColorColor0Alternative)
        {
            return 8;
        }
        return int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) && n is >= 1 and <= 255
            ? n
            : null;
    }

    /// <summary>A number within [min, max], accepting a comma as decimal
    /// separator; null otherwise.</summary>
    private static double? Number(string value, double min, double max)
    {
        // Commas become dots before an invariant parse, so "1,5" gives 1.5, but "1.000,5" becomes
        // "1.000.5" and fails, giving null.
        return double.TryParse(value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var n) &&
               n >= min && n <= max
            ? n
            : null;
    }

    /// <summary>The true/false vocabulary; null when unknown.</summary>
    private static bool? BoolOf(string value)
    {
        // The true words are checked before the false words. Text matching neither set, including
        // an empty string, gives null, which callers turn into the on/off hint.
        var v = value.Trim().ToLowerInvariant();
        switch (v)
        {
            // Besides the dictionary words, the single characters "1" and "s" count as true, and
            // "0" and "n" count as false.
            case "1":
            case "s":
            case var _ when v == Dictionary.Yes || v == Dictionary.True || v == Dictionary.OnFullAlternative:
                return true;
        }
        switch (v)
        {
            case "0":
            case "n":
            case var _ when v == Dictionary.Not || v == Dictionary.NotAccented || v == Dictionary.False ||
                            v == Dictionary.OffFullAlternative:
                return false;
        }

        return null;
    }
}
