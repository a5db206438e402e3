/*
 * Registers or edits the REURB nucleus of the drawing: it works out an outline, collects the
 * nucleus data, then stores both in one transaction. RunAsync takes an outline from the stored
 * nucleus, a picked polyline or a typed outline (through PickLotOutline). The nucleus data comes
 * from a form when ReurbForms.Available allows one, otherwise from PromptForNucleusAsync. After
 * commit it reports the area and may chain into another REURB command chosen in the form.
 */
using System.Threading.Tasks;
using JalteTia.Core.Entities;
using JalteTia.Editor;
using JalteTia.Editor.Commands;
using JalteTia.Editor.Input;
using JalteTia.Editor.Lots;

namespace JalteTia.Assistant.Engineering.Reurb;

/// <summary>In-drawing ReurbNucleus registration. Select or enter the nucleus outline, then
/// fill in the nucleus data.</summary>
public sealed class ReurbNucleusCommand : EditorCommand
{
    private static readonly KeywordList OutlineChoices = KeywordList.Parse(Localization.StringTable.btx(), Localization.StringTable.btY());

    private static readonly KeywordList ModalityChoices = KeywordList.Parse(Localization.StringTable.bty(), Localization.StringTable.btZ());

    public override string Name => Localization.StringTable.gp();

    public override string LocalName => Localization.StringTable.btw();

    public override string Description => Localization.StringTable.btX();

    public override async Task RunAsync(EditorSession s)
    {
        EngineeringSeal.Require(Localization.StringTable.DdI());
        var document = s.Document;
        if (!await DrawingUnitsCheck.EnsureMetersAsync(s)) return;
        var existing = ReurbStore.Nucleus(document);
        // Clone keeps the stored nucleus untouched until SetNucleus, so the label-style comparison
        // before the save sees the old values against the edited ones.
        var current = existing?.Item2.Clone() ?? ReurbForms.Defaults(document);
        var existingPolyline = existing?.Item1;
        (LotOutline Outline, Polyline Boundary)? source = null;
        // With no stored outline an outline is required, and cancelling the pick ends the command
        // before anything is written.
        if (existingPolyline == null)
        {
            source = await PickLotOutline(s);
            if (source == null) return;
        }
        else if (!ReurbForms.Available(s))
        {
            var choice = await s.GetKeywordAsync(new KeywordPrompt
            {
                Message = Localization.StringTable.aGz() + current.Name + Localization.StringTable.Ddi() + OutlineChoices.Display + Localization.StringTable.DdJ(),
                Keywords = OutlineChoices,
                Default = Localization.StringTable.atS()
            });
            if (choice.IsCancel) return;
            // Only this keyword replaces the stored outline; any other answer keeps it.
            if (choice.IsKeyword(Localization.StringTable.cYH()))
            {
                source = await PickLotOutline(s);
                if (source == null) return;
            }
        }
        var password = string.Empty;
        var after = string.Empty;
        var meters = PaperUnits.MetersPerUnit(document);
        if (ReurbForms.Available(s))
        {
            // The form repeats only when its action asks for a new outline. Apply runs first, so
            // edits made before that re-pick stay on current when the form reopens.
            while (true)
            {
                // A picked source wins over the stored polyline, which is converted with a 0.01
                // tolerance.
                var outline = source?.Outline ?? (existingPolyline == null ? null : LotOutline.FromPolyline(existingPolyline, 0.01));
                var values = await s.Ui.ShowFormAsync(ReurbForms.Nucleus(current, outline, meters, true));
                if (values == null) { s.Ui.WriteLine(Localization.StringTable.Ddj()); return; }
                // The returned string is the password entered in the form; an empty one skips
                // SetPassword later.
                password = ReurbForms.Apply(current, values);
                if (values.Action == Localization.StringTable.GetString39())
                {
                    var resolved = await PickLotOutline(s);
                    // A cancelled re-pick keeps the previous source, not null.
                    if (resolved != null) source = resolved;
                    continue;
                }
                // Each action maps to a marker that selects the follow-up command run after
                // commit.
                if (values.Action == Localization.StringTable.afZ()) after = Localization.StringTable.ResolveText10898();
                else if (values.Action == Localization.StringTable.aGY()) after = Localization.StringTable.bXE();
                else if (values.Action == Localization.StringTable.ResolveText10685()) after = Localization.StringTable.GetString11077();
                break;
            }
        }
        else if (existing == null && !await PromptForNucleusAsync(s, current)) return;
        using (var t = s.StartTransaction(Localization.StringTable.btw()))
        {
            // source is null only when existingPolyline was set, because every path that starts
            // without a stored outline either picks one or returns. A new source becomes a
            // polyline on a layer ensured with the value 6.
            var polyline = source == null ? existingPolyline! : ReurbOps.PolylineFor(t, source.Value.Outline, source.Value.Boundary, ReurbStore.EnsureLayer(document, t, Localization.StringTable.CFk(), 6));
            if (password.Length > 0)
                try
                {
                    ReurbCrypto.SetPassword(current, password);
                }
                catch (ReurbLockedException ex)
                {
                    s.Ui.WriteLine(ex.Message);
                }
            // Label styles are compared by their JSON text, and only for an existing nucleus, so a
            // new one never triggers a restyle.
            var styleChanged = existing != null && ReurbJson.Write(ReurbLabelStyle.Of(existing.Value.Item2)) != ReurbJson.Write(ReurbLabelStyle.Of(current));
            ReurbOps.SetNucleus(document, t, polyline, current);
            if (styleChanged) ReurbOps.ApplyLabelStyle(document, t, s.TextMeasurer, s.AnnotationHeights);
            t.Commit();
            // Area is in squared drawing units, so it is scaled by meters twice: an area of 400
            // with 0.5 meters per unit gives 100 m².
            var computed = LotOutline.FromPolyline(polyline, 0.01);
            var squareMeters = computed == null ? Localization.StringTable.GetString310() : LotGeometry.SquareMeters(computed.Area * meters * meters);
            s.Ui.WriteLine(Localization.StringTable.aGz() + (current.Name.Length > 0 ? current.Name : Localization.StringTable.bWP()) + Localization.StringTable.YW() + ReurbLists.Label(ReurbLists.Modalities, current.Modality) + Localization.StringTable.DdK() + squareMeters + Localization.StringTable.GetString165());
            // Follow-up commands start after Commit, so they see the saved nucleus.
            if (after == Localization.StringTable.ResolveText10898()) await new ReurbRegistrationCommand().RunAsync(s);
            else if (after == Localization.StringTable.bXE()) await new ReurbEquipmentCommand().RunAsync(s);
            else if (after == Localization.StringTable.GetString11077()) await new ReurbLabelStyleCommand().RunAsync(s);
        }
    }

    /// <summary>
    /// Returns false on any cancel, leaving earlier answers already written to nucleus. Blank
    /// municipality or state keeps the current value, and state is upper-cased.
    /// </summary>
    private static async Task<bool> PromptForNucleusAsync(EditorSession s, ReurbNucleus nucleus)
    {
        var line = await s.GetStringAsync(Localization.StringTable.Dde(), true);
        if (line.IsCancel) return false;
        nucleus.Name = line.Text.Trim();
        line = await s.GetStringAsync(Localization.StringTable.DdF() + nucleus.Municipality + Localization.StringTable.cVs(), true);
        if (line.IsCancel) return false;
        nucleus.Municipality = line.Text.Trim().Length > 0 ? line.Text.Trim() : nucleus.Municipality;
        line = await s.GetStringAsync(Localization.StringTable.Ddf() + nucleus.State + Localization.StringTable.cVs(), false);
        if (line.IsCancel) return false;
        nucleus.State = line.Text.Trim().Length > 0 ? line.Text.Trim().ToUpperInvariant() : nucleus.State;
        line = await s.GetKeywordAsync(new KeywordPrompt
        {
            Message = Localization.StringTable.DdG() + ModalityChoices.Display + Localization.StringTable.Ddg(),
            Keywords = ModalityChoices,
            Default = Localization.StringTable.ZS()
        });
        if (line.IsCancel) return false;
        // One keyword stores a different string than the one it matched, and any unmatched answer
        // falls back to the default modality.
        nucleus.Modality = line.IsKeyword(Localization.StringTable.beJ()) ? Localization.StringTable.beJ() : line.IsKeyword(Localization.StringTable.DdH()) ? Localization.StringTable.GetString11192() : Localization.StringTable.ZS();
        return true;
    }

    /// <summary>
    /// A picked polyline is used when it converts to an outline. Otherwise the user types an
    /// outline and Boundary is null.
    /// </summary>
    internal static async Task<(LotOutline Outline, Polyline Boundary)?> PickLotOutline(EditorSession s)
    {
        var picked = await ObjectSelector.PickOrEnterAsync(s, ReurbCommands.RegionFilter, Localization.StringTable.Ddh());
        if (picked == null) return null;
        if (picked.Value.Item1 is Polyline polyline)
        {
            var outline = LotOutline.FromPolyline(polyline, 0.01);
            if (outline != null) return (outline, polyline);
        }
        var entered = await ReurbCommands.PromptOutlineAsync(s, Localization.StringTable.aMv());
        if (entered == null) return null;
        return (entered, null);
    }
}
