/*
 * Picks a ReURB lot and edits its data either through a form, when ReurbForms.Available allows it,
 * or through command-line keyword prompts. Both paths change the local data object and possibly
 * the quadra, number and label kind. After that, a rename is checked for a clash before any
 * transaction starts. In the final transaction the lot is renamed with LotNomenclature.Set when
 * its key or label kind changed and an outline can be built; the data is then written with
 * ReurbStore.Write. Front moves requested from the form commit in their own transaction before the
 * data edit.
 */
using System;
using System.Threading.Tasks;
using Localization;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Editor;
using JalteTia.Editor.Commands;
using JalteTia.Editor.Input;
using JalteTia.Editor.Lots;

namespace JalteTia.Assistant.Engineering.Reurb;

/// <summary>ReURB: edit a lot's structured land-registration data.</summary>
public sealed class ReurbLotDataCommand : EditorCommand
{
    public override string Name => StringTable.GetString711();

    public override string LocalName => StringTable.GetString10215();

    public override string Description => StringTable.GetString10216();

    public override async Task RunAsync(EditorSession s)
    {
        // A null pick ends the command without editing anything.
        ReurbLot? lot = await ReurbCommands.PickLotAsync(s, StringTable.GetString16658());

        if (lot != null)
            await EditAsync(s, lot);
    }

    /// <summary>Edits one lot's data.</summary>
    private static async Task EditAsync(EditorSession session, ReurbLot lot)
    {
        var doc = session.Document;
        ReurbLotData data = lot.Data.Clone();
        // These start as the stored values, so later comparisons against lot.Key and
        // lot.Data.LabelKind detect a rename. The keyword path never changes them, so there only
        // data differs.
        string quadra = lot.Quadra, numero = lot.Number, labelKind = lot.Data.LabelKind;       // committed (rename detection)

        if (ReurbForms.Available(session))
        {
            // The form is shown again after each front move. The loop is left only by cancelling,
            // by a failed outline, or by applying values.
            while (true)
            {
                var ctx = ReurbContext.Of(doc);
                // prefer the polyline's current controlling lot
                var current = ReurbStore.LotOf(lot.Polyline) ?? lot;
                lot = current;
                data = lot.Data.Clone();
                // The last argument is true only when a nucleus exists and its modality equals the
                // given table string. A null nucleus makes the comparison false.
                var values = await session.Ui.ShowFormAsync(ReurbForms.Lot(ctx, lot, ReurbStore.Nucleus(doc)?.Item2.Modality == StringTable.GetString11192()));
                if (values == null) return;                                 // apply only by confirmation

                if (values.Action == StringTable.GetString3159())           // move the front of this lot
                {
                    var outl = Editor.Lots.LotOutline.FromPolyline(lot.Polyline, 0.01);

                    // Unlike the front command, a failed outline here ends the whole edit, and no
                    // data is written.
                    if (outl == null) { session.Ui.WriteLine(StringTable.GetString3179()); return; }

                    Vector3d seed = outl.Centroid;

                    var picked = await ReurbFrontPick.PickAsync(session, outl, seed);

                    // Cancelling the front pick goes back to the form rather than leaving it.
                    if (picked == null) continue;

                    using (Transaction t = session.StartTransaction(StringTable.GetString16648()))
                    {
                        ReurbOps.SetFront(doc, t, session.TextMeasurer, lot, picked.Value.Item1);
                        t.Commit();
                    }

                    continue;
                }

                (string nq, string nn, string labKind) = ReurbForms.Apply(data, ctx.Sides(lot), values);
                // ReurbForms.Apply writes the form values into data, using this lot's sides, and
                // returns the new quadra, number and label kind that decide renaming below.
                quadra = nq; numero = nn; labelKind = labKind;
                break;
            }
        }
        else
        {
            // Without forms, one run edits a single group of fields chosen by keyword.
            KeywordPrompt mainPrompt = new KeywordPrompt
            {
                Message = lot.Title + StringTable.GetString16649() + LotDataKeywords.Display + StringTable.GetString16650(),
                Keywords = LotDataKeywords
            };

            PromptResult mainResult = await session.GetKeywordAsync(mainPrompt);

            // A cancel or any non-Ok status leaves without writing.
            if (mainResult.IsCancel || mainResult.Status != PromptStatus.Ok) return;

            string keyword = mainResult.Keyword;

            if (keyword == StringTable.GetString16629())
            {
                KeywordPrompt usePrompt = new KeywordPrompt
                {
                    Message = StringTable.GetString16632() + UseKeywords.Display + StringTable.GetString16650(),
                    Keywords = UseKeywords
                };

                PromptResult useResult = await session.GetKeywordAsync(usePrompt);

                if (useResult.Status != PromptStatus.Ok) return;

                string use = useResult.Keyword;

                // Each use keyword maps to a stored use value. Any keyword not matched falls
                // through to the last value.
                data.Use = use == StringTable.GetString16633() ? StringTable.GetString11205()
                    : use == StringTable.GetString16602() ? StringTable.GetString11207()
                    : use == StringTable.GetString16634() ? StringTable.GetString3925()
                    : use == StringTable.GetString16635() ? StringTable.GetString10116()
                    : StringTable.GetString11203();
            }
            else if (keyword == StringTable.GetString16651())
            {
                KeywordPrompt modalityPrompt = new KeywordPrompt
                {
                    Message = StringTable.GetString16600() + ModalityKeywords.Display + StringTable.GetString16650(),
                    Keywords = ModalityKeywords
                };

                PromptResult modalityResult = await session.GetKeywordAsync(modalityPrompt);

                if (modalityResult.Status != PromptStatus.Ok) return;

                // Only two modality values can result. Anything other than the checked keyword
                // gets the second one.
                data.Modality = modalityResult.IsKeyword(StringTable.GetString8598()) ? StringTable.GetString8598() : StringTable.GetString2636();
            }
            else if (keyword == StringTable.GetString16652())
            {
                PromptResult street = await session.GetStringAsync(StringTable.GetString16654() + data.Street + StringTable.GetString15741(), true);

                // When the street prompt is cancelled, the house prompt is skipped and reuses the
                // street result, so the single check below covers both.
                PromptResult house = street.IsCancel
                    ? street
                    : await session.GetStringAsync(StringTable.GetString16655() + data.HouseNumber + StringTable.GetString15741(), false);

                if (street.IsCancel || house.IsCancel) return;

                // A blank answer keeps the previous street or house number. A blank registration,
                // by contrast, clears that field.
                data.Street = street.Text.Trim().Length > 0 ? street.Text.Trim() : data.Street;
                data.HouseNumber = house.Text.Trim().Length > 0 ? house.Text.Trim() : data.HouseNumber;
            }
            else if (keyword == StringTable.GetString16653())
            {
                PromptResult registration = await session.GetStringAsync(StringTable.GetString16656() + data.Registration + StringTable.GetString15741(), false);

                if (registration.IsCancel) return;

                data.Registration = registration.Text.Trim();
            }
        }

        // The clash lookup passes this lot's polyline handle. If another lot already holds the new
        // quadra and number, the conflict is printed and the old pair is restored; the other data
        // edits still go on to be written.
        if (ReurbStore.LotKey(quadra, numero) != lot.Key)                 // renamed: clash?
        {
            ReurbLot? taken = ReurbOps.Clash(doc, quadra, numero, lot.Polyline.Handle);

            if (taken != null)
            {
                session.Ui.WriteLine(StringTable.GetString3209() + taken.Title + StringTable.GetString16657());
                (quadra, numero) = (lot.Quadra, lot.Number);
            }
        }

        using (Transaction t = session.StartTransaction(StringTable.GetString10215()))
        {
            // The label kind is compared with the lot's stored data, not with the clone, so form
            // changes are detected.
            bool kindChanged = labelKind != lot.Data.LabelKind;

            bool movedAcross = ReurbStore.LotKey(quadra, numero) != lot.Key || kindChanged;

            // Renaming needs a buildable outline. Otherwise only the data is written.
            if (movedAcross && LotOutline.FromPolyline(lot.Polyline, 0.01) != null)
            {
                // A label style is looked up from the lot settings only when the label kind
                // changed. Otherwise null is passed to LotNomenclature.Set.
                LotLabelStyle? style = kindChanged
                    ? ReurbOps.LotSettings(doc, session.AnnotationHeights, labelKind).Options.Style
                    : null;

                string? renamed = LotNomenclature.Set(doc, t, session.TextMeasurer, lot.Polyline, quadra, numero, labelStyle: style);

                // A non-null result from Set is printed, and the method returns before Commit, so
                // neither the rename nor the data is committed.
                if (renamed != null) { session.Ui.WriteLine(renamed); return; }

                // The data is written after the rename, inside the same transaction.
                ReurbStore.Write(t, lot.Polyline, data);
            }
            else
            {
                ReurbStore.Write(t, lot.Polyline, data);
            }

            t.Commit();
            session.Ui.WriteLine(ReurbStore.LotTitle(quadra, numero) + StringTable.GetString3213());
        }
    }

    /// <summary>
    /// The keyword lists are parsed once, when the class is first initialized, and are shared by
    /// all runs.
    /// </summary>
    private static readonly KeywordList LotDataKeywords = KeywordList.Parse(StringTable.GetString10217(), StringTable.GetString10218());

    private static readonly KeywordList UseKeywords = KeywordList.Parse(StringTable.GetString10213(), StringTable.GetString10214());

    /// <summary>
    /// Both arguments come from the same table string.
    /// </summary>
    private static readonly KeywordList ModalityKeywords = KeywordList.Parse(StringTable.GetString10219(), StringTable.GetString10219());
}
