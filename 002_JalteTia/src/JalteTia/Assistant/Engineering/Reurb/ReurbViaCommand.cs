/*
 * An editor command for editing the shared data of a street ("via") area. The user picks an area,
 * then edits it through a form or, when forms are unavailable, a text prompt that sets only the
 * name. The result is written in a transaction, and any action chosen in the form then runs. These
 * actions are organizing or regenerating, marking a crossing, splitting or joining. After an
 * action the loop reopens the editor on the same area, found again by its polyline handle, and it
 * ends on cancel, an empty name or a form with no action.
 */
using JalteTia.Editor;
using JalteTia.Editor.Commands;
using JalteTia.Core.Entities;
using JalteTia.Core.Model;
using JalteTia.Editor.Input;
using JalteTia.Editor.Lots;
using JalteTia.Core.Model.Editing;
using Localization;
using AreaTracing;

namespace JalteTia.Assistant.Engineering.Reurb;

public sealed class ReurbViaCommand : EditorCommand
{
  public override string Name => StringTable.GetString718();
  public override string LocalName => StringTable.ResolveText10852();
  public override string Description => StringTable.CjD();
  public override async Task RunAsync(EditorSession s)
  {
    Document document = s.Document;
    ReurbArea? area = await ReurbCommandSupport.PickAreaAsync(s, StringTable.DIE());
    if (area == null) return;
    // The handle is what carries the area between passes, because each pass rebuilds the context
    // and earlier area objects may be out of date after a transaction.
    ulong handle = area.Polyline.Handle;

    while (true)
    {
      ReurbContext context = ReurbContext.Of(document);
      string streetKey = ReurbStreets.Key(area);
      // If the handle is gone, for example after a split or join replaced the polyline, the first
      // non-crossing street with the street key taken before the rebuild is used instead.
      area = context.Areas.FirstOrDefault(candidate => candidate.Polyline.Handle == handle)
        ?? context.Areas.FirstOrDefault(candidate => candidate.IsStreet && !candidate.IsCrossing && ReurbStreets.Key(candidate) == streetKey);
      if (area == null) return;
      handle = area.Polyline.Handle;
      ReurbVia? via = ReurbStreets.Map(context).ViaOf(area);
      // The clone keeps edits off the stored data until WriteVia runs; the via only fills fields
      // that are still null.
      ReurbAreaData data = area.Data.Clone();
      if (via != null)
      {
        data.StreetKind ??= via.Segments.Select(segment => segment.Data.StreetKind)
          .FirstOrDefault(kind => !string.IsNullOrEmpty(kind));
        // A via width is taken over only when it was not measured.
        data.Width ??= !via.WidthMeasured ? via.Width : null;
        data.Code ??= via.Code.Length > 0 ? via.Code : null;
        // The first segment with a positive roadway value wins; null or zero values are skipped.
        data.Roadway ??= via.Segments.Select(segment => segment.Data.Roadway)
          .FirstOrDefault(roadway => roadway is > 0);
        data.District ??= via.Segments.Select(segment => segment.Data.District)
          .FirstOrDefault(district => !string.IsNullOrEmpty(district));
      }
      string? action = null;
      FormValues? values = null;
      // Only the form path can return an action or crossing choices. The prompt path keeps the
      // existing name when the input is blank.
      if (ReurbForms.Available(s))
      {
        values = await s.Ui.ShowFormAsync(ReurbForms.Via(context, area, via, data));
        if (values == null) return;
        ReurbForms.ApplyVia(data, values);
        action = values.Action;
      }
      else
      {
        PromptResult input = await s.GetStringAsync(
          StringTable.DIe() + area.StreetName + StringTable.cVs(), true);
        if (input.IsCancel) return;
        if (input.Text.Trim().Length > 0) data.Name = input.Text.Trim();
      }
      // A blank name stops the command before any transaction is started.
      if (data.Name.Trim().Length == 0)
      {
        s.Ui.WriteLine(StringTable.DIF());
        return;
      }
      int written;
      using (Transaction transaction = s.StartTransaction(StringTable.ResolveText10852()))
      {
        // The returned count picks the message below: exactly 1 gives the single-area text,
        // anything else gives the numbered text.
        written = ReurbStreetOps.WriteVia(document, transaction, s.TextMeasurer, area, data);
        if (values != null)
          ReurbStreetOps.ApplyCrossings(document, transaction, s.TextMeasurer,
            ReurbForms.CrossingChoices(values));
        transaction.Commit();
      }
      // The unprocessed store is read again by handle, and the extra line is printed only when
      // that area is not marked Generated.
      if (data.Drawing == StringTable.aAz())
      {
        ReurbArea? raw = ReurbStore.RawAreas(document).FirstOrDefault(candidate =>
          candidate.Polyline.Handle == handle);
        if (raw?.Data is { Generated: false })
          s.Ui.WriteLine(data.Name.Trim() + StringTable.DIf());
      }
      // With no action the command reports and ends instead of looping.
      if (action == null)
      {
        s.Ui.WriteLine(written == 1 ? data.Name.Trim() + StringTable.DIH()
          : data.Name.Trim() + StringTable.DIG() + ReurbText.Number(written) + StringTable.DIg());
        if (ReurbStreetOrganizer.HasOverlap(document))
          s.Ui.WriteLine(StringTable.DIh());
        return;
      }
      // The area is refreshed after the write so the action sees current data; the old object is
      // kept if the handle is not found.
      area = ReurbStore.Areas(document).FirstOrDefault(candidate => candidate.Polyline.Handle == handle) ?? area;
      if (action == StringTable.ResolveText10853())
      {
        using (Transaction transaction = s.StartTransaction(StringTable.Cja()))
        {
          // Generate runs only when generated content and a snapshot both exist. If its Organized
          // result is null, a plain Organize runs inside the same transaction.
          ReurbOrganizeResult organized = ReurbStreetGenerator.HasGenerated(document)
            && ReurbStreetGenerator.Snapshot(document, out _) != null
              ? ReurbStreetGenerator.Generate(document, transaction, s.TextMeasurer).Organized
                ?? ReurbStreetOrganizer.Organize(document, transaction, s.TextMeasurer)
              : ReurbStreetOrganizer.Organize(document, transaction, s.TextMeasurer);
          transaction.Commit();
          ReurbCommandSupport.ReportOrganizeResult(s, organized);
        }
      }
      else if (action == StringTable.ResolveText10826())
      {
        await MarkCrossingAsync(s, area);
      }
      else if (action == StringTable.ResolveText10830())
      {
        await SplitAsync(s, area);
      }
      else if (action == StringTable.GetString1055())
      {
        using (Transaction transaction = s.StartTransaction(StringTable.DII()))
        {
          int joined = ReurbStreetOps.Join(document, transaction, s.TextMeasurer, area, out string? message);
          // With zero joined, the transaction is disposed uncommitted and the returned message is
          // shown.
          if (joined > 0) transaction.Commit();
          s.Ui.WriteLine(joined > 0
            ? area.StreetName + StringTable.GetString167()
              + ReurbText.Count(joined, StringTable.DIi(), StringTable.DIJ(), false) + StringTable.GetString165()
            : message);
        }
      }
    }
  }
  /// <summary>
  /// Refuses generated areas. Otherwise it marks the lot outline under a picked point with a copy
  /// of the area's data, with SegmentName cleared.
  /// </summary>
  private static async Task MarkCrossingAsync(EditorSession session, ReurbArea area)
  {
    Document document = session.Document;
    if (area.Data.Generated)
    {
      session.Ui.WriteLine(StringTable.DIC());
      return;
    }
    PromptResult result = await session.GetPointAsync(new PointPrompt
    {
      Message = StringTable.DIc() + ReurbStreetKinds.WithArticle(area.StreetName) + StringTable.DID(),
      AllowNone = true,
      Pick = ReurbCommands.CreateLotPickFilter(session, false)
    });
    if (!result.IsOk) return;
    LotBoundaryResult? lot = ReurbCommands.PickLotAt(session, result.Point, false);
    if (lot == null) return;
    Polyline? source = lot.Source;
    // The source polyline is passed on only when it has no lot record and no application data
    // under that key.
    Polyline? plainSource = source != null && LotRecord.Of(source) == null
      && source.GetAppData(StringTable.CFK()) == null ? source : null;
    ReurbAreaData data = area.Data.Clone();
    data.SegmentName = null;
    using Transaction transaction = session.StartTransaction(StringTable.bUS());
    try
    {
      ReurbOps.MarkArea(document, transaction, session.TextMeasurer, lot.Outline, plainSource, data);
    }
    catch (InvalidOperationException ex)
    {
      session.Ui.WriteLine(ex.Message);
      // Returning here skips Commit, so the using declaration disposes the transaction without
      // saving.
      return;
    }
    transaction.Commit();
    session.Ui.WriteLine(area.StreetName + StringTable.DId()
      + LotGeometry.SquareMeters(lot.Outline.Area
        * Math.Pow(PaperUnits.MetersPerUnit(document), 2))
      + StringTable.GetString165());
  }
  /// <summary>
  /// Splits the area at a picked point and commits only when Split reports success; on failure its
  /// message is printed.
  /// </summary>
  private static async Task SplitAsync(EditorSession session, ReurbArea area)
  {
    Document document = session.Document;
    PromptResult result = await session.GetPointAsync(new PointPrompt
    {
      Message = StringTable.DIj() + ReurbStreetKinds.WithArticle(area.StreetName) + StringTable.DID(),
      AllowNone = true
    });
    if (!result.IsOk) return;
    using Transaction transaction = session.StartTransaction(StringTable.DIK());
    if (ReurbStreetOps.Split(document, transaction, session.TextMeasurer, area, result.Point, out string? message))
    {
      transaction.Commit();
      session.Ui.WriteLine(area.StreetName + StringTable.DIk());
      return;
    }
    session.Ui.WriteLine(message);
  }
}
