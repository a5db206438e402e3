/*
 * Collects the area kind and name once, then loops on a point prompt whose answer either picks a
 * lot, selects a region polyline, draws an outline, builds a strip from an axis, edits the data,
 * or hands off to ReurbGenerateStreetsCommand. Each accepted selection pairs a LotOutline with an
 * optional source polyline and goes to ReurbOps.MarkArea inside its own transaction. After
 * marking, the area is reported in square meters. For the aee kind, the operator may then organize
 * the streets the new polyline crosses. PromptAreaDataAsync fills the same ReurbAreaData instance
 * on every pass, either through a form or through prompts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AreaTracing;
using Localization;
using ReurbAreaPick = JalteTia.Editor.ObjectSelector;
using ReurbSegments = JalteTia.Assistant.Engineering.Reurb.ReurbLists;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Editor;
using JalteTia.Editor.Commands;
using JalteTia.Editor.Input;
using JalteTia.Editor.Lots;

namespace JalteTia.Assistant.Engineering.Reurb;

/// <summary>Cria, nomeia e classifica uma área do REURB sobre o contorno selecionado.</summary>
public sealed class ReurbAreaCommand : EditorCommand {

  private static readonly KeywordList MainKeywords = KeywordList.Parse(StringTable.bUT(), StringTable.bUt());
  private static readonly KeywordList StreetKeywords = KeywordList.Parse(StringTable.bUU(), StringTable.bUu());
  private static readonly KeywordList KindKeywords = KeywordList.Parse(StringTable.bUV(), StringTable.bUv());
  private static readonly KeywordList OrganizeKeywords = KeywordList.Parse(StringTable.BIX(), StringTable.BIx());
  /// <summary>
  /// Accepts a Line, or a polyline with at least two vertices that LotOutline.FromPolyline at
  /// tolerance 0.01 does not turn into an outline.
  /// </summary>
  private static readonly PickFilter AxisFilter = PickFilters.Lines(
    StringTable.bUW(),
    entity => entity is Line || entity is Polyline polyline && LotOutline.FromPolyline(polyline, 0.01) == null && polyline.Vertices.Count >= 2,
    entity => StringTable.DEs() + entity.Layer.Name);

  public override string Name => StringTable.GetString714();
  public override string LocalName => StringTable.bUS();
  public override string Description => StringTable.bUs();

  /// <summary>Laços <b>Área</b> / <b>Opções</b>: o operador pode selecionar contorno, traçar axial de via, alterar os dados antes de marcar ou sair para Organizar.
  /// O fluxo coleta a entrada primeiro e só cria entidades no documento quando a opção final é efetivamente executada.</summary>
  public override async Task RunAsync(EditorSession s) {

    var document = s.Document;
    if (!await DrawingUnitsCheck.EnsureMetersAsync(s)) {
      return;
    }

    var data = new ReurbAreaData();
    // Cancelling here returns before any transaction is started, so the document is untouched.
    if (!await PromptAreaDataAsync(s, data)) {
      return;
    }

    for (;;) {
      // StreetKeywords is offered only when the kind equals aee and ReurbStore already holds at
      // least one lot.
      var keywords = data.Kind == StringTable.aee() && HasLots(s) ? StreetKeywords : MainKeywords;
      var point = await s.GetPointAsync(new PointPrompt {
        Message = ReurbSegments.Label(ReurbSegments.AreaKinds, data.Kind) + StringTable.nH() + data.Name + StringTable.DEw() + keywords.Display + StringTable.Dds(),
        Keywords = keywords,
        AllowNone = true,
        Pick = ReurbCommands.CreateLotPickFilter(s, false)
      });
      // AllowNone lets an empty Enter come back as PromptStatus.None, which ends the loop just
      // like a cancel.
      if (point.IsCancel || point.Status == PromptStatus.None) {
        break;
      }

      if (point.IsKeyword(StringTable.DEX())) {
        await new ReurbGenerateStreetsCommand().RunAsync(s);
        break;
      }

      (LotOutline, Polyline?)? selection = null;
      if (point.IsKeyword(StringTable.DEx())) {
        // Cancelling the data edit ends the whole command, while success reprompts with the new
        // label and name.
        if (!await PromptAreaDataAsync(s, data)) {
          break;
        }
        continue;
      } else if (point.IsKeyword(StringTable.Cjz())) {
        var picked = await ReurbAreaPick.PickOneAsync(s, ReurbCommands.RegionFilter, StringTable.DEY(), false);
        var polyline = picked?.Item1 as Polyline;
        // The picked polyline is kept as the source only when it converts to an outline at
        // tolerance 0.01.
        if (polyline != null && LotOutline.FromPolyline(polyline, 0.01) is { } outline) {
          selection = (outline, polyline);
        }
      } else if (point.IsKeyword(StringTable.DEL())) {
        var outline = await ReurbCommands.PromptOutlineAsync(s, StringTable.DEy());
        if (outline != null) {
          selection = (outline, null);
        }
      } else if (point.IsKeyword(StringTable.DEZ())) {
        // The axis option only works for the aee kind; any other kind prints a message and
        // reprompts.
        if (data.Kind != StringTable.aee()) {
          s.Ui.WriteLine(StringTable.DEz());
          continue;
        }

        var picked = await ReurbAreaPick.PickOneAsync(s, AxisFilter, StringTable.DeA(), false);
        var entity = picked?.Item1;
        // A Line yields its two end points. A polyline is used only if every bulge is below 1e-09,
        // meaning every segment is straight; otherwise axis is null.
        List<Vector3d>? axis = entity is Line line
          ? new List<Vector3d>(2) { line.Start, line.End }
          : entity is Polyline polyline && polyline.Vertices.All(vertex => Math.Abs(vertex.Bulge) < 1e-09)
            ? polyline.Vertices.Select(vertex => vertex.Location).ToList()
            : null;
        if (axis == null) {
          // The message appears only when something was picked but rejected; a plain cancel
          // returns silently.
          if (picked.HasValue) {
            s.Ui.WriteLine(StringTable.Dea());
          }
          continue;
        }

        var metersPerUnit = PaperUnits.MetersPerUnit(document);
        var width = await s.GetDistanceAsync(new DistancePrompt {
          Message = StringTable.DeB(),
          Default = data.Width is double current && current > 0d ? current : 12d
        });
        if (!width.IsOk || width.Value <= 0d) {
          continue;
        }

        // The width is stored before FromAxis runs, so it becomes the next default even if no
        // outline results.
        data.Width = width.Value;
        // The width is divided by metersPerUnit to get drawing units; with metersPerUnit 0.5, a
        // width of 12 becomes 24.
        var streetOutline = ReurbStreetOrganizer.FromAxis(axis, width.Value / metersPerUnit);
        if (streetOutline != null) {
          selection = (streetOutline, null);
        } else {
          s.Ui.WriteLine(StringTable.aFB());
        }
      } else {
        var boundary = ReurbCommands.PickLotAt(s, point.Point, false);
        if (boundary != null) {
          var source = boundary.Source;
          // The source polyline is passed on only when it has no LotRecord and no CFK app data;
          // otherwise MarkArea gets the outline alone.
          selection = (boundary.Outline, source != null && LotRecord.Of(source) == null && source.GetAppData(StringTable.CFK()) == null ? source : null);
        }
      }

      if (selection is not { } chosen) {
        continue;
      }

      Polyline marked;
      using (var transaction = s.StartTransaction(StringTable.bUS())) {
        try {
          marked = ReurbOps.MarkArea(document, transaction, s.TextMeasurer, chosen.Item1, chosen.Item2, data.Clone());
        } catch (InvalidOperationException ex) {
          s.Ui.WriteLine(ex.Message);
          continue;
        }
        transaction.Commit();
      }

      var scale = PaperUnits.MetersPerUnit(document);
      // Area is in square drawing units, so it is multiplied by scale twice; 5000 units² with
      // scale 0.01 gives 0.5 m². An empty name falls back to the kind's label.
      s.Ui.WriteLine((data.Name.Length > 0 ? data.Name : ReurbSegments.Label(ReurbSegments.AreaKinds, data.Kind)) + StringTable.GetString167() + LotGeometry.SquareMeters(chosen.Item1.Area * scale * scale) + StringTable.GetString165());
      if (data.Kind == StringTable.aee() && ReurbStreetOrganizer.Crossed(document, marked) is { Count: > 0 } list) {
        // One street is shown alone. For three streets A, B, C the result is A and B joined by
        // GetString205, then GetString323, then C.
        var streets = list.Count == 1
          ? ReurbStreetKinds.WithArticle(list[0])
          : string.Join(StringTable.GetString205(), list.Take(list.Count - 1).Select(ReurbStreetKinds.WithArticle)) + StringTable.GetString323() + ReurbStreetKinds.WithArticle(list[^1]);
        var answer = await s.GetKeywordAsync(new KeywordPrompt {
          Message = StringTable.Deb() + streets + StringTable.DeC() + OrganizeKeywords.Display + StringTable.csR(),
          Keywords = OrganizeKeywords,
          Default = StringTable.csr()
        });
        if (answer.IsCancel) {
          break;
        }

        // Any answer other than csS, including the csr default, runs Organize in a separate
        // transaction and reports its result.
        if (answer.Keyword != StringTable.csS()) {
          using (var transaction = s.StartTransaction(StringTable.Cja())) {
            var result = ReurbStreetOrganizer.Organize(document, transaction, s.TextMeasurer, null);
            transaction.Commit();
            ReurbCommandSupport.ReportOrganizeResult(s, result);
          }
        }
      }
    }
  }

  private static bool HasLots(EditorSession session) {
    return ReurbStore.Lots(session.Document).Count > 0;
  }

  /// <summary>Entrada antes de gravar: tipo e nome da área, pelo formulário ou por prompts.</summary>
  private static async Task<bool> PromptAreaDataAsync(EditorSession session, ReurbAreaData data) {

    // Without a form, the kind comes from a keyword prompt and the name from a string prompt; a
    // cancel at either step returns false.
    if (!ReurbForms.Available(session)) {
      var kind = await session.GetKeywordAsync(new KeywordPrompt {
        Message = StringTable.DET() + KindKeywords.Display + StringTable.DEt(),
        Keywords = KindKeywords,
        Default = StringTable.DEG()
      });
      if (kind.IsCancel) {
        return false;
      }

      // Each recognized keyword maps to a stored kind value, and any keyword not matched falls
      // through to aee.
      data.Kind = kind.Keyword == StringTable.DEU() ? StringTable.alN() : kind.Keyword == StringTable.DdX() ? StringTable.alm()
        : kind.Keyword == StringTable.DEu() ? StringTable.GetString11215() : kind.Keyword == StringTable.DEV() ? StringTable.aQB()
        : kind.Keyword == StringTable.DEv() ? StringTable.aMF() : StringTable.aee();
      var name = await session.GetStringAsync(StringTable.DEW(), true);
      if (name.IsCancel) {
        return false;
      }

      // The name is trimmed, so an all-blank entry becomes empty and the report later uses the
      // kind label instead.
      data.Name = name.Text.Trim();
      return true;
    }

    var form = ReurbForms.Area(data, HasLots(session));
    var values = await session.Ui.ShowFormAsync(form);
    // A null result means the form was dismissed, which the caller treats as a cancel.
    if (values == null) {
      return false;
    }

    if (values.Action == StringTable.aEx()) {
      // The aEx action runs the street generator and returns false, so RunAsync stops instead of
      // marking an area.
      await new ReurbGenerateStreetsCommand().RunAsync(session);
      return false;
    }

    // ReurbForms.Apply copies the form values into the shared data only after the other outcomes
    // have been ruled out.
    ReurbForms.Apply(data, values);
    return true;
  }
}
