/*
 * Registers REURB lots from polylines already on the drawing, leaving each boundary as drawn and
 * numbering it within its quadra. RunAsync checks the drawing units and seeds a LotDraft from the
 * stored lots and the nucleus. It then either loops over the guided form or, with no dialog host,
 * asks for a quadra by prompt; both paths end in PickLoopAsync. Clicks, selections and Ctrl+click
 * all funnel into RegisterLotAsync, which settles number clashes, writes the lot in one
 * transaction and advances the draft. The draft's Quadra, Next, Use, Modality and Last are the
 * state these steps share.
 */
using System.Globalization;
using JalteTia.Assistant.Engineering;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Editor;
using JalteTia.Editor.Commands;
using JalteTia.Editor.Input;
using JalteTia.Editor.Lots;

namespace JalteTia.Assistant.Engineering.Reurb;

/// <summary>
/// <c>REURB LOTE</c> — the data-first way to register a lot. Instead of choosing a fixed rectangle
/// size, the user picks an EXISTING polyline (a drawn lot, or a guide rectangle of any size). It becomes
/// the lot's boundary UNCHANGED, and its label is generated from the per-quadra numbering, not measured
/// from geometry.
/// </summary>
public sealed class ReurbLotCommand : EditorCommand
{
    /// <summary>The command name.</summary>
    public override string Name => ReurbForms.Cmd('L');

    /// <summary>The name shown in the suggestion popup and the keyboard-hint panel.</summary>
    public override string LocalName => ReurbForms.Title('L');

    /// <summary>The popup help.</summary>
    public override string Description => ReurbForms.Help('L');

    /// <summary>
    /// The keyword names are matched as literal strings in PickKeywordAsync, so a change here must
    /// be mirrored there.
    /// </summary>
    private static readonly KeywordList PickKeywords = KeywordList.Parse("Selecionar/Quadra/Lote/Uso lote",
        "Selecionar/Quadra/Lote/Uso");

    /// <summary>
    /// ChooseClashAsync tests only Renumber and Keep by name; NExt and any other answer map to
    /// NextFree.
    /// </summary>
    private static readonly KeywordList ClashKeywords = KeywordList.Parse("Renumber/NExt/Keep",
        "Renumber/NExt/Keep");

    /// <summary>
    /// PickKeywordAsync maps each of these names to a use constant; a name it does not recognise
    /// falls back to the first entry of ReurbLists.Uses.
    /// </summary>
    private static readonly KeywordList UseKeywords = KeywordList.Parse("Residential/Commercial/Institutional/MIXED",
        "Residential/Commercial/Institutional/MIXED");

    /// <summary>
    /// Lot numbers are formatted and parsed with the invariant culture, so keys and parsed numbers
    /// do not vary with the user's locale.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>The dialog's state, kept across selections while the command runs, so the next one starts from it.</summary>
    private sealed class LotDraft
    {
        /// <summary>The quadra (data-first; there is no "use the block name" default).</summary>
        public string Quadra { get; set; } = string.Empty;

        /// <summary>The lot number.</summary>
        public int Next { get; set; } = 1;

        /// <summary>Land use (default RESIDENCIAL).</summary>
        public string Use { get; set; } = ReurbLists.Uses[0].Key;

        /// <summary>Modality (REURB-S).</summary>
        public string Modality { get; set; } = ReurbLists.LotModalities[0].Key;

        /// <summary>The last registered lot's <see cref="Entity.Handle"/>.</summary>
        public ulong? Last { get; set; }
    }

    /// <inheritdoc />
    public override async Task RunAsync(EditorSession s)
    {
        // A false answer from the units check ends the command before anything is read or written.
        var doc = s.Document;
        if (!await DrawingUnitsCheck.EnsureMetersAsync(s))
        {
            return;
        }

        // The same list seeds both the quadra and the preselected use. For example, with three
        // RESIDENCIAL lots and five COMERCIAL lots, COMERCIAL is preselected if it is a known key.
        // If the most frequent value is not in ReurbLists.Uses, the next group is tried, and the
        // default is used only when no group matches.
        var lots = ReurbStore.Lots(doc);
        // The most recently registered lot's quadra — real data, not a guess.
        var draft = new LotDraft { Quadra = lots.LastOrDefault()?.Quadra ?? string.Empty };
        // Item2 of the stored pair is the nucleus data; it is null when no nucleus is registered,
        // and then the checks below take their defaults.
        var nucleus = ReurbStore.Nucleus(doc)?.Item2;

        // A customised nucleus keeps its customised modality for new lots; any other nucleus, or
        // none, starts at the first lot modality.
        draft.Modality = nucleus?.Modality == ReurbBoard.ModeCustomized
            ? ReurbBoard.ModeCustomized : ReurbLists.LotModalities[0].Key;
        // The use the dialog preselects: the most frequent known use among this document's lots, else the default.
        draft.Use = lots
                .GroupBy(l => l.Data.Use)
                .OrderByDescending(g => g.Count())
                .Select(g => g.Key)
                .FirstOrDefault(u => ReurbLists.Uses.Any(x => x.Key == u))
            ?? ReurbLists.Uses[0].Key;

        // Missing nucleus only produces a notice; registration still goes ahead.
        if (nucleus is null)
        {
            s.Ui.WriteLine("REURB LOTE: there is no urban nucleus registered yet (REURB NUCLEO) — you may still set the quadra.");
        }

        // Form when live: ONE guided window (Quadra + Lote + Use + Modality) instead of chained
        // prompts. Headless scripts (no dialog host) keep the typed prompts below.
        if (ReurbForms.Available(s))
        {
            // Each round reopens the form filled from the draft, so the values the user last chose
            // carry over to the next batch.
            while (true)
            {
                // The last argument only chooses the modality field's tip text.
                var form = await s.Ui.ShowFormAsync(ReurbLotCommand.CreateLotForm(doc, draft, nucleus?.Modality == "MISTA"));
                if (form is null)
                {
                    // Cancelling the form ends the command with nothing registered in this round.
                    return;
                }

                draft.Quadra = form.Text(ReurbForms.Quadra);
                // Number returns a floating value with 1 as the default; it is truncated and
                // clamped, so 0 or a blank becomes 1.
                draft.Next = Math.Max(1, (int)form.Number(ReurbForms.LotNumber, 1));
                draft.Use = form.Text(ReurbForms.Use);
                var modality = form.Text(ReurbForms.Modality);
                // An empty modality keeps the previous one instead of clearing it.
                draft.Modality = string.IsNullOrEmpty(modality) ? draft.Modality : modality;
                // Last is cleared so the test below sees only lots registered in this round. It
                // also means Ctrl+click cannot carry a front over from an earlier round.
                draft.Last = null;
                // Back to the form only after a lot was registered; otherwise the command ends.
                if (!await ReurbLotCommand.PickLoopAsync(s, draft) || draft.Last is null)
                {
                    return;
                }
            }
        }

        // Headless path: the quadra is asked for only when no stored lot supplied one.
        if (draft.Quadra.Length == 0)
        {
            var q = await s.GetStringAsync("Quadra (letra) for this lot (A to Z, or AA / BA …): ", false);
            if (q.IsCancel)
            {
                return;
            }

            draft.Quadra = ReurbQuadras.Resolve(doc, q.Text);
        }

        // Here the number always restarts at the quadra's next number taken from the document, not
        // from an earlier draft.
        draft.Next = ReurbOps.NextInQuadra(doc, draft.Quadra);

        // The result is ignored, because the headless path has no form to return to.
        await ReurbLotCommand.PickLoopAsync(s, draft);
    }

    /// <summary>
    /// The guided lot dialog (the ONE form): <c>Quadra</c>, <c>Lote</c> (live hint of the existing
    /// lot of that pair), <c>Uso</c>, <c>Modalidade</c>. It carries no geometry.
    /// </summary>
    internal static FormRequest CreateLotForm(Document doc, string quadra, string use, string modality, bool showModality)
    {
        // The lot number default is computed from quadraField.Current, the same value the quadra
        // field starts with, so the two agree when the form opens.
        var quadraField = new ReurbQuadraChoice(doc, quadra, false);
        return new FormRequest
        {
            Name = ReurbForms.Cmd('L'),
            Title = "New REURB lot",
            HelpCommand = ReurbForms.Title('L'),
            AcceptLabel = "Pick polyline",
            Intro = "Pick an existing polyline — a lot already drawn, or an on/off rectangle of any size " +
                    "(powered-off layers are ignored, so rectangles from old prototypes stay snappable); " +
                    "the doubled rectangle R1/R2/R3 is the fastest. The polyline becomes the lot's " +
                    "boundary UNCHANGED: one shared edge with a neighbour is preserved exactly, and the " +
                    "label comes from the per-quadra numbering — create neighbours in SEQUENCE (1, 2, 3…) " +
                    "and the progression decides each reach to the shared one: same-progression gaps " +
                    "close with NO wall (one concrete neighbor makes the slit — see REURB CERCAR, " +
                    "\"energized\" by default), asymmetric ones keep theirs.",
            Width = 460,
            LabelWidth = 110,
            RowSpacing = 4,
            Fields =
            [
                quadraField.Field(ReurbForms.Quadra, "Quadra", ReurbQuadras.UsedText(quadraField.Info(quadraField.Current)), 220.0),
                new FormField
                {
                    Key = ReurbForms.LotNumber,
                    Label = "Lote",
                    Kind = FormFieldKind.Number,
                    Value = FormField.Num(ReurbOps.NextInQuadra(doc, quadraField.Current)),
                    Minimum = 1,
                    Maximum = 99999,
                    Decimals = 0,
                    Tip = "Lot number within the quadra — the next free one by default.",
                },
                new FormField
                {
                    Key = ReurbForms.Use,
                    Label = "Land use",
                    Kind = FormFieldKind.Choice,
                    Value = use,
                    Options = ReurbForms.Options(ReurbLists.Uses),
                    Tip = "RESIDENTIAL, COMMERCIAL, INSTITUTIONAL or MIXED.",
                },
                new FormField
                {
                    Key = ReurbForms.Modality,
                    Label = "Modality",
                    Kind = FormFieldKind.Choice,
                    Value = modality,
                    Options = ReurbForms.Options(ReurbLists.LotModalities),
                    Tip = showModality ? "REURB-S (social, §3º new rules) or REURB-E." : "The picked polyline brings its own modality.",
                },
            ],
            Refresh = (v, changed) =>
            {
                // Refresh receives the current values and the key of the field that changed, and
                // returns only the fields it wants to update.
                var q = v.Text(ReurbForms.Quadra);
                var updates = new List<FormUpdate>();
                // Clamped in the same way as the value read back in RunAsync.
                var ln = Math.Max(1, (int)v.Number(ReurbForms.LotNumber, 1));
                // A new quadra resets the number to that quadra's next one. The empty note clears
                // a clash warning left over from the previous quadra.
                if (changed == ReurbForms.Quadra)
                {
                    ln = ReurbOps.NextInQuadra(doc, q);
                    updates.Add(new FormUpdate(ReurbForms.Quadra) { Note = ReurbQuadras.UsedText(quadraField.Info(q)) });
                    updates.Add(new FormUpdate(ReurbForms.LotNumber) { Value = FormField.Num(ln), Note = "" });
                }
                else if (changed == ReurbForms.LotNumber)
                {
                    // A null message means the number is free; the note is then emptied and the
                    // warning flag cleared.
                    var clash = ReurbLotCommand.ExistingLotMessage(doc, q, ln);
                    updates.Add(new FormUpdate(ReurbForms.LotNumber) { Note = clash ?? "", Warning = clash is not null });
                }

                // Changes to use or modality give an empty list, so the form stays as it is.
                return updates;
            },
        };
    }

    private static FormRequest CreateLotForm(Document doc, LotDraft draft, bool showModality)
    {
        // Unpacks the draft into the overload that CreateLotForm callers outside this class also
        // use.
        return ReurbLotCommand.CreateLotForm(doc, draft.Quadra, draft.Use, draft.Modality, showModality);
    }

    /// <summary>The live hint of the form's lot field: the lot that already holds this quadra and number, with the next free one.</summary>
    private static string? ExistingLotMessage(Document doc, string quadra, int number)
    {
        // The key joins the quadra with the plain invariant number text; for quadra "A" and number
        // 7 that is LotKey("A", "7"). It is compared against each stored lot's Key.
        var key = ReurbStore.LotKey(quadra, number.ToString(Inv));
        var existing = ReurbStore.Lots(doc).FirstOrDefault(l => l.Key == key);
        if (existing is null)
        {
            return null;
        }

        // The suggested number comes from ReurbOps.NextFree, starting from the typed number, and
        // is formatted with the quadra's numbering text.
        return $"Number already used by {existing.Title} — next free: {ReurbOps.NumberText(doc, quadra, ReurbOps.NextFree(doc, quadra, number, 0UL))}.";
    }

    /// <summary>The lot pick loop: pick polylines until the user ends it.</summary>
    private static async Task<bool> PickLoopAsync(EditorSession s, LotDraft draft)
    {
        // The hint shows the draft values the next registration will use.
        s.Ui.WriteLine(ReurbLotCommand.Hint(draft));
        while (true)
        {
            // AllowNone lets an empty answer end the loop; the pick filter restricts what the
            // canvas click can choose.
            var r = await s.GetPointAsync(new PointPrompt
            {
                Message = draft.Last is null
                    ? $"Pick the lot’s boundary polyline on canvas, or [{ReurbLotCommand.PickKeywords.Display}]: "
                    : $"Pick the next lot’s boundary polyline on canvas, or [{ReurbLotCommand.PickKeywords.Display}]: ",
                Keywords = ReurbLotCommand.PickKeywords,
                AllowNone = true,
                Pick = ReurbCommands.CreateLotPickFilter(s, false),
            });
            // An empty answer returns false and cancel returns true. RunAsync's form loop goes
            // back to the form only on true and only if a lot was registered.
            if (r.IsCancel || r.Status == PromptStatus.None)
            {
                return r.IsCancel;
            }

            if (r.Status == PromptStatus.Keyword)
            {
                // A cancelled keyword step ends the loop with true, the same result as cancelling
                // the pick itself.
                if (!await ReurbLotCommand.PickKeywordAsync(s, draft, r.Keyword))
                {
                    return true;
                }

                // The hint is printed again because the keyword may have changed the quadra,
                // number or use.
                s.Ui.WriteLine(ReurbLotCommand.Hint(draft));

                continue;
            }

            // Ctrl+click is handled before the normal pick, so it never registers the clicked
            // boundary by the ordinary path.
            if (r.Ctrl)
            {
                // Ctrl+click carries the last lot's front on to the lots up to the click.
                if (!await ReurbLotCommand.SetFrontsAsync(s, draft, r.Point))
                {
                    return true;
                }

                continue;
            }

            // A click that finds no lot boundary is ignored, and the prompt repeats.
            var picked = ReurbCommands.PickLotAt(s, r.Point, false);
            if (picked is null)
            {
                continue;
            }

            // Holds the handle of the lot already registered on the picked polyline, or null for a
            // fresh boundary.
            var existing = picked.Source is null ? null : ReurbStore.LotOf(picked.Source)?.Polyline.Handle;
            var front = ReurbFrontAuto.Classify(s.Document, picked.Outline, existing);
            Vector3d? hint = front.Hint;
            var origin = front.Origin;
            // The automatic front is accepted silently only for new lots; picking a lot that is
            // already registered always asks for its front.
            if (front.Decision == ReurbFrontDecision.Automatic && existing is null)
            {
                s.Ui.WriteLine(front.Message + " — front found automatically.");
            }
            else
            {
                var chosen = await ReurbLotCommand.PickFrontAsync(s, picked.Outline, r.Point);
                if (chosen is null)
                {
                    return true;
                }

                // Item1 of the answer is the chosen direction; when it is null, the classifier's
                // hint is kept. The origin is marked as a front chosen on canvas.
                hint = chosen.Value.Item1 ?? front.Hint;
                origin = "Fachada REURB";
            }

            // A failed registration, such as a declined clash, ends the loop with true.
            if (!await ReurbLotCommand.RegisterLotAsync(s, draft, picked.Outline, picked.Source, hint, origin))
            {
                return true;
            }
        }
    }

    /// <summary>
    /// Ctrl+click: the front of the last registered lot is carried on to every lot between it and the
    /// clicked one — lots already registered get their front re-set, new boundaries are registered with it.
    /// </summary>
    private static async Task<bool> SetFrontsAsync(EditorSession s, LotDraft draft, Vector3d point)
    {
        var doc = s.Document;
        // Last can point to a lot that no longer exists, so the lookup may return null.
        var last = draft.Last is { } handle
            ? ReurbStore.Lots(doc).FirstOrDefault(l => l.Polyline.Handle == handle)
            : null;
        var lastOutline = last is null ? null : LotOutline.FromPolyline(last.Polyline, 0.01);
        // All three are needed: the stored lot, an outline built from its polyline, and a front
        // direction recorded for it.
        if (last is null || lastOutline is null || ReurbLotSeries.FrontDirection(last) is not { } front)
        {
            s.Ui.WriteLine("Ctrl+click carries the front of the last registered lot — register a lot with its front first.");
            // Returns true so the pick loop continues after the notice.
            return true;
        }

        var target = ReurbCommands.PickLotAt(s, point, false);
        if (target is null)
        {
            return true;
        }

        // The boundary scene ignores the layers in ReurbStore.BoundaryIgnoredLayers, matching the
        // filter the picks use.
        var scene = LotBoundary.Prepare(doc, ReurbStore.BoundaryIgnoredLayers);
        // The search must start inside the last lot. A concave lot's centroid can fall outside,
        // and then the Pole of the densified outline is used, with precision √area/200 and at
        // least 0.001. For 400 m² that precision is 20/200 = 0.1.
        var start = lastOutline.Contains(lastOutline.Centroid)
            ? lastOutline.Centroid
            : LotGeometry.Pole(lastOutline.Densify(0.01), Math.Max(0.001, Math.Sqrt(lastOutline.Area) / 200.0)).Item1;
        // Matching tolerance is one twentieth of the side of the smaller lot taken as a square.
        // For areas of 400 and 225 it is √225/20 = 0.75, floored at 1e-6.
        var tolerance = Math.Max(Math.Sqrt(Math.Min(lastOutline.Area, target.Outline.Area)) / 20.0, 1e-6);
        // Boundaries between regions and the nucleus outline are excluded, so only lot-sized
        // boundaries are collected.
        var between = ReurbLotSeries.Between(scene, start, point, tolerance,
            b => !b.IsBetweenRegions && !ReurbCommands.IsNucleusOutline(doc, b));
        // The source lot is dropped so its front is not re-set. The clicked lot is added when the
        // search missed it, so it is always processed.
        between.RemoveAll(b => ReurbLotSeries.Same(b.Outline, lastOutline));
        if (!between.Exists(b => ReurbLotSeries.Same(b.Outline, target.Outline)))
        {
            between.Add(target);
        }

        var registered = 0;
        var refronted = 0;
        foreach (var boundary in between)
        {
            // The edge index from SideFacing is taken against the clockwise outline, so both must
            // refer to the same oriented polygon. The midpoint of the edge facing the front
            // becomes the front point.
            var clockwise = boundary.Outline.Clockwise();
            var mid = clockwise.Edges()[ReurbLotSeries.SideFacing(clockwise, front)].Mid;
            var existing = boundary.Source is null ? null : ReurbStore.LotOf(boundary.Source);
            if (existing is not null)
            {
                // Each re-fronted lot is committed in its own transaction, so lots re-fronted
                // before a later failure keep their new front.
                using (var tx = s.StartTransaction(ReurbForms.Title('L')))
                {
                    ReurbOps.SetFront(doc, tx, s.TextMeasurer, existing, mid, null, null, null, null);
                    tx.Commit();
                }

                // Last follows each processed lot, so the next Ctrl+click starts from the lot
                // handled most recently.
                draft.Last = existing.Polyline.Handle;
                refronted++;
                continue;
            }

            // New boundaries are registered with the carried front; a declined clash stops the
            // rest of the series.
            if (!await ReurbLotCommand.RegisterLotAsync(s, draft, boundary.Outline, boundary.Source, mid, "Fachada REURB"))
            {
                return false;
            }

            registered++;
        }

        // The summary counts both kinds of change; the re-fronted part is printed only when at
        // least one lot was re-fronted.
        s.Ui.WriteLine($"Front of {last.Title}: {ReurbText.Done(registered, "lot registered", "lots registered")}" +
            (refronted > 0 ? ", " + ReurbText.Done(refronted, "lot re-fronted", "lots re-fronted") : string.Empty) + ".");
        return true;
    }

    /// <summary>One keyword of the pick loop — select / quadra / lot number / use.</summary>
    private static async Task<bool> PickKeywordAsync(EditorSession s, LotDraft draft, string kw)
    {
        var doc = s.Document;
        if (kw == "Selecionar")
        {
            // A selection registers every polyline in it, in reading order.
            var selected = await ObjectSelector.SelectAsync(s);
            // A cancelled selection returns false, which makes the pick loop return true.
            if (selected is null)
            {
                return false;
            }

            var polylines = ReurbCommands.PolylinesOf(selected);
            // Polylines are registered in reading order, so consecutive draft numbers follow that
            // order. The outline is rebuilt inside the loop at the same 0.01 tolerance.
            foreach (var polyline in LotLabeling.ReadingOrder(polylines, p => LotOutline.FromPolyline(p, 0.01)))
            {
                var outline = LotOutline.FromPolyline(polyline, 0.01);
                // Unlike the click path, the polyline's own handle is always passed here, and an
                // automatic decision is accepted without asking, whether or not the polyline is
                // already a lot.
                var front = ReurbFrontAuto.Classify(doc, outline, polyline.Handle);
                Vector3d? hint = front.Hint;
                var origin = front.Origin;
                if (front.Decision == ReurbFrontDecision.Automatic)
                {
                    s.Ui.WriteLine(front.Message);
                }
                else
                {
                    // With no click point available, the outline's centroid is used as the
                    // reference for the front prompt.
                    var chosen = await ReurbLotCommand.PickFrontAsync(s, outline, outline.Centroid);
                    if (chosen is null)
                    {
                        return false;
                    }

                    hint = chosen.Value.Item1 ?? front.Hint;
                    origin = "Fachada REURB";
                }

                // The first failed registration stops the remaining polylines; those already
                // registered stay.
                if (!await ReurbLotCommand.RegisterLotAsync(s, draft, outline, polyline, hint, origin))
                {
                    return false;
                }
            }

            return true;
        }

        if (kw == "Quadra")
        {
            var q = await s.GetStringAsync($"Quadra for subsequent lots [{draft.Quadra}]: ", false);
            if (q.IsCancel)
            {
                return false;
            }

            // A blank answer keeps both the quadra and the number. A new quadra restarts at its
            // next number from the document.
            if (q.Text.Trim().Length > 0)
            {
                draft.Quadra = ReurbQuadras.Resolve(doc, q.Text);
                draft.Next = ReurbOps.NextInQuadra(doc, draft.Quadra);
            }

            return true;
        }

        if (kw == "Lote")
        {
            // The range 1 to 99999 matches the form's lot field.
            var n = await s.GetIntegerAsync(new IntegerPrompt { Message = $"Next lot number (1+) [{draft.Next}]: ", Default = draft.Next, Min = 1, Max = 99999 });
            if (n.IsCancel)
            {
                return false;
            }

            draft.Next = (int)n.Value;
            return true;
        }

        if (kw == "Uso")
        {
            var use = await s.GetKeywordAsync(new KeywordPrompt
            {
                Message = $"Uso [{ReurbLotCommand.UseKeywords.Display}] [{ReurbLists.Label(ReurbLists.Uses, draft.Use)}]: ",
                Keywords = ReurbLotCommand.UseKeywords,
            });
            if (use.IsCancel)
            {
                return false;
            }

            // A non-keyword answer such as Enter leaves the use unchanged. A keyword outside the
            // four names falls back to the first use.
            if (use.Status == PromptStatus.Keyword)
            {
                if (use.Keyword == "Residential")
                {
                    draft.Use = ReurbForms.Residencial;
                }
                else if (use.Keyword == "Commercial")
                {
                    draft.Use = ReurbForms.Comercial;
                }
                else if (use.Keyword == "Institutional")
                {
                    draft.Use = ReurbForms.Institucional;
                }
                else if (use.Keyword == "MIXED")
                {
                    draft.Use = ReurbForms.Misto;
                }
                else
                {
                    draft.Use = ReurbLists.Uses[0].Key;
                }
            }
        }

        // Unrecognised keywords fall through here and leave the draft unchanged.
        return true;
    }

    /// <summary>Asks for the lot's front on the canvas; <c>null</c> when cancelled.</summary>
    private static Task<(Vector3d?, bool)?> PickFrontAsync(EditorSession s, LotOutline outline, Vector3d point)
    {
        // The returned pair's first item is the chosen direction; the whole result is null on
        // cancel.
        return ReurbFrontPick.PickAsync(s, outline, point);
    }

    /// <summary>
    /// Registers <paramref name="outline"/> as a lot with the draft's quadra, number, use and modality.
    /// A clashing number is offered back first; a declined clash blocks the registration.
    /// </summary>
    private static async Task<bool> RegisterLotAsync(EditorSession s, LotDraft draft, LotOutline outline, Polyline? source,
        Vector3d? frontHint, string frontOrigin)
    {
        var doc = s.Document;
        // For a polyline that is already a lot, its stored number and quadra are kept and the
        // draft's number and quadra are not used.
        var same = source is null ? null : ReurbStore.LotOf(source);
        var number = same?.Number ?? ReurbOps.NumberText(doc, draft.Quadra, draft.Next);
        var quadra = same is null ? draft.Quadra : same.Quadra;
        var renumber = false;

        // A number already in use is offered back with the clash named.
        if (same is null && ReurbOps.Clash(doc, quadra, number, source?.Handle ?? 0UL) is { } clash)
        {
            var choice = await ReurbLotCommand.ChooseClashAsync(s, clash);
            if (choice is null)
            {
                return false;
            }

            // Keep leaves the clashing number as it is and registers the lot with it.
            switch (choice.Value)
            {
                case ReurbNumberClash.Renumber: renumber = true; break;
                case ReurbNumberClash.NextFree:
                    // Next free updates the draft too, so later lots continue after the free
                    // number.
                    draft.Next = ReurbOps.NextFree(doc, quadra, draft.Next, 0UL);
                    number = ReurbOps.NumberText(doc, quadra, draft.Next);
                    break;
            }
        }

        // The shift, the registration and the front refresh share one transaction and are
        // committed together.
        using var tx = s.StartTransaction(ReurbForms.Title('L'));
        // The shift runs only when the number parses as plain digits; NumberStyles.None rejects
        // signs and spaces. For example, "12" shifts from 12 upward.
        if (renumber && int.TryParse(number, NumberStyles.None, Inv, out var shifted))
        {
            var moved = ReurbOps.ShiftQuadra(doc, tx, s.TextMeasurer, quadra, shifted, source?.Handle ?? 0UL);
            s.Ui.WriteLine($"Quadra {quadra}: {ReurbText.Done(moved, "other lot shifted", "other lots shifted")} up to make room.");
        }

        // The data is cloned so that changes here do not touch a registered lot's stored data
        // before the transaction writes it.
        var data = (same?.Data ?? new ReurbLotData()).Clone();
        // Use and modality come from the draft only for new lots; a lot that is already registered
        // keeps its own.
        if (same is null)
        {
            data.Use = draft.Use;
            data.Modality = draft.Modality;
        }

        // An empty origin falls back to the on-canvas front label.
        data.FrontOrigin = frontOrigin.Length > 0 ? frontOrigin : "Fachada REURB";

        var result = ReurbOps.RegisterLot(doc, tx, s.TextMeasurer,
            ReurbOps.LotSettings(doc, s.AnnotationHeights, null), outline, source, quadra, number, frontHint, null, data, null);
        if (same is null)
        {
            // The draft advances past the number just used: "7" gives a Next of 8. A number that
            // does not parse advances the old Next by one.
            draft.Next = (int.TryParse(number, NumberStyles.None, Inv, out var n) ? n : draft.Next) + 1;
        }

        // Front refresh messages are collected inside the transaction but printed only after the
        // commit.
        var sidelines = ReurbFrontAuto.Refresh(doc, tx, s.TextMeasurer, null).Item2;
        tx.Commit();
        foreach (var sideline in sidelines)
        {
            s.Ui.WriteLine(sideline);
        }

        // The context and the lot are read after the commit, so the area and sides reflect the
        // registered state.
        var side = ReurbContext.Of(doc);
        var lot = ReurbStore.LotOf(result.Lot);
        // Last is set to the polyline the registered lot points to, which Ctrl+click later looks
        // up.
        draft.Last = lot.Polyline.Handle;

        var sides = side.Sides(lot);
        // The neighbour is named only when the first side has one.
        s.Ui.WriteLine($"{lot.Title}: {JalteTia.Editor.Lots.LotGeometry.SquareMeters(side.LotArea(lot))}, {sides.Count} side(s)" +
            (sides.Count > 0 && sides[0].Neighbor.Length > 0 ? $", first to {sides[0].Neighbor}." : "."));

        return true;
    }

    /// <summary>
    /// The answer for a clashing number: renumber the others, take the next free number, or keep it.
    /// <c>null</c> means the question was cancelled.
    /// </summary>
    private static async Task<ReurbNumberClash?> ChooseClashAsync(EditorSession s, ReurbLot other)
    {
        // With a dialog host, the choice is made in a small form; otherwise it is asked as a
        // keyword prompt.
        if (ReurbForms.Available(s))
        {
            var form = await s.Ui.ShowFormAsync(new FormRequest
            {
                Name = "ReurbLotClash",
                Title = "Lot number in use",
                HelpCommand = ReurbForms.Title('L'),
                Width = 460,
                LabelWidth = 110,
                RowSpacing = 4,
                Fields =
                [
                    new FormField
                    {
                        // An info row that only shows which lot already holds the number.
                        Key = "info",
                        Label = "",
                        Kind = FormFieldKind.Info,
                        Value = "Number already used by " + other.Title + ".",
                    },
                    new FormField
                    {
                        Key = "choice",
                        Label = "Action",
                        Kind = FormFieldKind.Choice,
                        Value = "NextFree",
                        Options =
                        [
                            new FormOption("Renumber", "Renumber the following lots"),
                            new FormOption("NextFree", "Next free lot number"),
                            new FormOption("Keep", "Keep this number"),
                        ],
                    },
                ],
            });
            if (form is null)
            {
                return null;
            }

            // Any value other than Renumber or Keep becomes NextFree, which is also the
            // preselected option.
            return form.Text("choice") switch
            {
                "Renumber" => ReurbNumberClash.Renumber,
                "Keep" => ReurbNumberClash.Keep,
                _ => ReurbNumberClash.NextFree,
            };
        }

        // NExt is the default, so pressing Enter takes the next free number.
        var r = await s.GetKeywordAsync(new KeywordPrompt
        {
            Message = $"Number already used by {other.Title}. [{ReurbLotCommand.ClashKeywords.Display}] <NExt>: ",
            Keywords = ReurbLotCommand.ClashKeywords,
            Default = "NExt",
        });
        if (r.IsCancel)
        {
            return null;
        }

        // Everything that is not Renumber or Keep, the default included, becomes NextFree.
        return r.IsKeyword("Renumber") ? ReurbNumberClash.Renumber
            : r.IsKeyword("Keep") ? ReurbNumberClash.Keep
            : ReurbNumberClash.NextFree;
    }

    private static string Hint(LotDraft draft)
    {
        // "?" stands in for an empty quadra; the use label is lowercased and the modality label is
        // shown as listed.
        return
            $"Lot REURB (the polyline stays); quadra {(draft.Quadra.Length > 0 ? draft.Quadra : "?")}, next {draft.Next}, " +
            $"{ReurbLists.Label(ReurbLists.Uses, draft.Use).ToLowerInvariant()}, {ReurbLists.Label(ReurbLists.LotModalities, draft.Modality)}.";
    }
}
