/*
 * Three editor commands that work on the urban record the document marks as active. The import
 * command checks drawing units, gets or creates an active record, and has the user pick a drawn
 * lot. It then settles the lot's front, either automatically or with a second pick. Inside one
 * transaction it chooses which record receives the lot, registers it there, and afterwards reports
 * the memorial's area and perimeter. The two listing commands both need an active record with an
 * outline, read its sides from UrbanBook, and hand over to the confrontants dialog when the
 * interface has one. Records are shared only through the document store and are looked up again by
 * Id after they change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Localization;
using JalteTia.Assistant.Engineering.Reurb;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Editor;
using JalteTia.Editor.Commands;
using JalteTia.Editor.Input;
using JalteTia.Editor.Lots;

namespace JalteTia.Assistant.Engineering.Urban;

/// <summary>
/// Urban import: reads a lot already drawn in the document and registers
/// it in the active urban record, with its outline, source polyline and
/// front, then reports the memorial's area and perimeter.
/// </summary>
public sealed class UrbanLotCommand : EditorCommand
{
    public override string Name => StringTable.GetString733();
    public override string LocalName => StringTable.GetString734();
    public override string Description => StringTable.GetString9010();

    public override async Task RunAsync(EditorSession s)
    {
        Document doc = s.Document;

        // A failed unit check ends the command before any prompt or transaction, so nothing is
        // written.
        if (!await DrawingUnitsCheck.EnsureMetersAsync(s))
        {
            return;
        }

        // With no active record, a new one is created and committed in its own transaction before
        // the pick. The import below therefore always has an item and an Id, even if the user
        // later cancels.
        UrbanItem? item = UrbanStore.Active(doc);
        if (item is null)
        {
            Transaction setup = s.StartTransaction(LocalName);
            try
            {
                item = UrbanStore.Create(doc, setup);
                setup.Commit();
                s.Ui.WriteLine(StringTable.GetString15862());
            }
            finally
            {
                setup?.Dispose();
            }
        }

        s.Ui.WriteLine(StringTable.GetString15863());
        var pick = new PointPrompt
        {
            Message = StringTable.GetString15864(),
            Pick    = ReurbCommands.CreateLotPickFilter(s, false),
        };
        PromptResult r = await s.GetPointAsync(pick);
        if (r.IsCancel)
        {
            return;
        }

        // A click that resolves to no lot ends the command quietly, but a record created above
        // stays committed.
        LotBoundaryResult? lot = ReurbCommands.PickLotAt(s, r.Point, false);
        if (lot is null)
        {
            return;
        }

        // The classifier's Hint seeds the uphill direction. In the automatic case it is kept as it
        // is. Otherwise the user picks the front: cancelling aborts the command, and the picked
        // direction replaces the hint only when Item1 holds a Vector3d.
        ReurbFrontClass decision = ReurbFrontAuto.Classify(doc, lot.Outline,
            lot.Source?.Handle);
        Vector3d? uphill = decision.Hint;
        if (decision.Decision == ReurbFrontDecision.Automatic)
        {
            s.Ui.WriteLine(decision.Message);
        }
        else
        {
            s.Ui.WriteLine(decision.Message);
            if (await ReurbFrontPick.PickAsync(s, lot.Outline, r.Point) is not { } picked)
            {
                return;
            }
            if (picked.Item1 is Vector3d hint)
            {
                uphill = hint;
            }
        }

        // An InvalidOperationException thrown while registering prints its message and skips the
        // area report. The inner finally disposes the transaction without Commit.
        try
        {
            Transaction imported = s.StartTransaction(LocalName);
            try
            {
                // The active one, not the lot clicked on.
                UrbanItem current = UrbanStore.ById(doc, item.Data.Id) ?? item;

                // The active overlay follows the picked lot, and looks
                // for a book the drawing already knows before it cuts a
                // duplicate.
                UrbanItem? existing = lot.Source is null ? null
                    : UrbanStore.All(doc)
                        .FirstOrDefault(u => u.Entity.Handle == lot.Source.Handle);
                // There are three cases. A record already tied to the lot's source, other than the
                // current one, becomes active and receives the lot. With no such record and a
                // current one that already has an outline, a new record is created so that outline
                // is not overwritten. Otherwise, such as a record freshly created above with no
                // outline yet, the current one is reused. Example: the first import fills the
                // empty record, and importing a second polyline creates another.
                if (existing is not null
                    && existing.Data.Id != current.Data.Id)
                {
                    UrbanStore.SetActive(doc, imported, existing.Data.Id);
                    current = UrbanStore.ById(doc, existing.Data.Id) ?? existing;
                    s.Ui.WriteLine(StringTable.GetString15865() + current.Data.Title
                        + StringTable.GetString15866());
                }
                else if (existing is null && current.Outline is not null)
                {
                    // The inspector's choices carry to a new lot.
                    UrbanProperty carried = current.Data;
                    // carried still refers to the previous record's data, so the seven fields
                    // below are copied from it into the new record.
                    current = UrbanStore.Create(doc, imported);
                    current.Data.Service = carried.Service;
                    current.Data.Municipality = carried.Municipality;
                    current.Data.State = carried.State;
                    current.Data.Technician = carried.Technician;
                    current.Data.TechnicianTitle = carried.TechnicianTitle;
                    current.Data.Art = carried.Art;
                    current.Data.CoordinateSystem = carried.CoordinateSystem;
                    // The copied fields are written before Register runs in the same transaction.
                    UrbanStore.Write(imported, current.Entity, current.Data);
                    s.Ui.WriteLine(StringTable.GetString15867() + current.Data.Title
                        + StringTable.GetString2540() + UrbanServices.Label(current.Data.Service)
                        + StringTable.GetString15868() + carried.Title
                        + StringTable.GetString15869());
                }

                // item now points at the record that actually received the lot, so the lookup
                // after the commit reports on it and not on the one active at the start.
                item = current;
                UrbanBook.Register(doc, imported, s.TextMeasurer,
                    s.AnnotationHeights, current, lot.Outline, lot.Source, uphill);

                imported.Commit();
            }
            finally
            {
                imported?.Dispose();
            }
        }
        catch (InvalidOperationException bad)
        {
            s.Ui.WriteLine(bad.Message);
            return;
        }

        // The record is looked up again after the commit. If it is gone, or Memorial returns null,
        // the fallback message is printed instead of the figures.
        UrbanItem? now = UrbanStore.ById(doc, item.Data.Id);
        ReurbMemorialData? memorial = now is null
            ? null
            : UrbanBook.Memorial(doc, now);
        s.Ui.WriteLine(memorial is null
            ? StringTable.GetString15871()
            : StringTable.GetString15870() + ReurbMemorial.Meters(memorial.Area)
                + StringTable.GetString4484() + ReurbMemorial.Meters(memorial.Perimeter)
                + StringTable.GetString2175());
    }
}

/// <summary>
/// Prints the confrontation lines of the active lot, one per side, with a
/// count of the sides still missing their neighbour, or opens the
/// confrontants dialog where the interface has one.
/// </summary>
public sealed class UrbanConfrontantsCommand : EditorCommand
{
    public override string Name => StringTable.GetString737();
    public override string LocalName => StringTable.GetString738();
    public override string Description => StringTable.GetString9012();

    public override async Task RunAsync(EditorSession s)
    {
        UrbanItem? item = UrbanStore.Active(s.Document);
        if (item?.Outline is null)
        {
            s.Ui.WriteLine(StringTable.GetString15879());
            return;
        }

        // When the dialog exists it replaces the text listing entirely, and nothing is printed.
        if (s.Ui.HasUrbanConfrontantsDialog)
        {
            await s.Ui.ShowUrbanConfrontantsAsync(item.Data.Id);
            return;
        }

        List<ReurbSide> sides = UrbanBook.Sides(s.Document, item);
        foreach (ReurbSide how in sides)
        {
            // A side with an empty Neighbor string is printed with a placeholder text instead.
            s.Ui.WriteLine(how.Name + StringTable.GetString167()
                + (how.Neighbor.Length > 0 ? how.Neighbor : StringTable.GetString4657()));
        }
        // A count of zero selects the all-complete message. Otherwise the count is printed between
        // two table strings.
        s.Ui.WriteLine(UrbanBook.Missing(sides) != 0
                ? StringTable.GetString4120() + UrbanBook.Missing(sides) + StringTable.GetString165()
            : StringTable.GetString9018());
    }
}

/// <summary>
/// Lists the sides of the active lot still missing a confrontant, then
/// opens the confrontants dialog where the interface has one.
/// </summary>
public sealed class UrbanMissingCommand : EditorCommand
{
    public override string Name => StringTable.GetString739();
    public override string LocalName => StringTable.GetString740();
    public override string Description => StringTable.GetString9013();

    public override async Task RunAsync(EditorSession s)
    {
        UrbanItem? item = UrbanStore.Active(s.Document);
        if (item?.Outline is null)
        {
            s.Ui.WriteLine(StringTable.GetString15879());
            return;
        }
        // Only sides that ReurbMissing.IsMissing accepts are kept. An empty result ends the
        // command without opening the dialog.
        List<ReurbSide> missing = UrbanBook.Sides(s.Document, item)
            .Where(ReurbMissing.IsMissing).ToList();
        if (missing.Count == 0)
        {
            s.Ui.WriteLine(StringTable.GetString15880());
            return;
        }
        foreach (ReurbSide how in missing)
        {
            // Index is zero-based, so the first side prints as 1.
            s.Ui.WriteLine(how.Name + StringTable.GetString15881() + (how.Index + 1)
                + StringTable.GetString15882());
        }
        // Unlike the confrontants command, the listing is printed first and the dialog opens after
        // it.
        if (s.Ui.HasUrbanConfrontantsDialog)
        {
            await s.Ui.ShowUrbanConfrontantsAsync(item.Data.Id);
        }
    }
}
