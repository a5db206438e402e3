/*
 * Pushes a SigefSnapshot into the panel. FillFields writes each field editor's value, visibility
 * and issue marks from the snapshot's property, perimeter and report, then calls BuildGlebaTable
 * to rebuild the perimeter picker and a grid with one row per gleba. Edits in that grid go through
 * CommitGleba, which makes the gleba's polyline active before calling CommitField. RunEdit sends
 * each change through the Edit delegate, stores the returned errors and calls Reload. Both commit
 * paths return false while filling is set, so a commit raised during a fill applies nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using JalteTia.Assistant.Engineering;
using JalteTia.Core.Entities;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Editor;
using JalteTia.Geo.Sigef;

namespace JalteTia.App.Dialogs;

public sealed partial class SigefTablePanel : DockPanel
{
  /// <summary>
  /// Runs once for each entry in fieldEditors. A few keys read the snapshot, perimeter or property
  /// directly; every other key goes through SigefSheet.Field(key)?.Get, which gives an empty string
  /// when the key has no field.
  /// </summary>
  private void FillFields(SigefSnapshot j)
  {
    SigefProperty k = j.Property;
    SigefPerimeter? l = j.Perimeter;
    foreach (var (key, p) in fieldEditors)
    {
      string q;
      string r = key;
      if (r == cpk.iqh.ZN())
      {q = j.Detentor;}
      else if (r == cpk.iqh.zb())
      {q = k.TipoPessoaEfetivo;}
      else if (r == cpk.iqh.zC())
      {q = l?.Meridiano.Trim() ?? k.Meridiano.Trim();}
      else if (r == cpk.iqh.zc())
      {q = l?.Hemisferio ?? k.Hemisferio;}
      else if (r == cpk.iqh.Zw())
      {q = k.Gleba.Length > 0 ? k.Gleba : k.Denominacao;}
      else {q = SigefSheet.Field(key)?.Get(k) ?? string.Empty;}
      string value = q;
      // Conditional-field visibility.
      bool u = SigefSheet.Applicable(key, k);
      // A label registered for the key follows the editor's visibility.
      p.IsVisible = u;
      if (fieldLabels.TryGetValue(key, out Control? v))
      {
        v.IsVisible = u;
      }

      // Filled fields carry their issues on the input's border; empty ones on the badge,
      // which shows when the field is required or flagged.
      bool y = string.IsNullOrWhiteSpace(value);
      if (p is ComboBox w)
      {
        if (key == cpk.iqh.FO())
        {
          IReadOnlyList<string>? z = SigefSheet.Field(key) is { } field
            ? SigefSheet.OptionsFor(field, SigefModel.Default, k) : null;
          if (z != null)
          {
            // Empty options get a visible placeholder. fieldOptions keeps these strings,
            // ItemsSource gets their Normalise output, and the list is replaced only when the
            // sequence changed.
            List<string> aa = z.Select(i => i.Length > 0 ? i : "— limpar —").ToList();
            if (!aa.SequenceEqual(fieldOptions[key]))
            {
              fieldOptions[key] = aa;
              w.ItemsSource = aa.Select(Normalise).ToList();
            }
          }
        }

        IReadOnlyList<string> ab = fieldOptions[key];
        // The value is matched against the stored fieldOptions, not the displayed items; a value
        // missing from the list gives -1, which selects nothing.
        w.SelectedIndex = ab.ToList().FindIndex(s => s == value);
      }
      else if (p is TextBox ae)
      {
        ae.Text = value;
        // Tag keeps the value as loaded, the same convention GlebaEditBox uses to tell an edit
        // from the loaded text.
        ae.Tag = value;
      }
      else if (key == cpk.iqh.VR()) {RenderTags(value);}

      // A filled field shows its issues on its border. An empty one passes an empty list, which
      // resets the border, and its issues go to the badge tooltip instead.
      List<SigefIssue> ac = j.Report.Issues.Where(i => SigefSheet.FieldKeyOf(i) == key).ToList();
      MarkIssues(p, y ? [] : ac);
      if (requiredMarks.TryGetValue(key, out Control? ad))
      {
        // The badge shows for required fields and for empty fields that have issues.
        ad.IsVisible = SigefSheet.IsRequired(key, k) || (y && ac.Count > 0);
        SetIssueTooltip(ad, y ? ac : []);
      }
    }

    perimeterLine.Text = j.State is { } m
      ? $"{cpk.iqh.zd()}{m.Vertices.Count}{cpk.iqh.zE()}{GeoPerimeter.FormatArea(m.Area)}{cpk.iqh.ze()}" + cpk.iqh.zF()
      : cpk.iqh.zD();
    this.BuildGlebaTable(j);
  }

  /// <summary>The perimeter picker + per-perimeter table below the attributes.</summary>
  private void BuildGlebaTable(SigefSnapshot j)
  {
    // Snapshot glebas come first. Without them, all glebas in the document are listed when a
    // document and an active state exist, else none. The grid below uses only j.Glebas.
    IReadOnlyList<GeoGleba> glebas = j.Glebas.Count > 0
      ? j.Glebas
      : documentProvider() is { } l && j.State is not null ? GeoGlebas.All(l) : new List<GeoGleba>();
    glebas = glebas;
    int count = glebas.Count;
    glebaPicker.ItemsSource = glebas.Select(g => g.Name).ToList();
    // The picked entry is the gleba whose polyline is the same object as the active state's; with
    // no state or no match the index is -1.
    glebaPicker.SelectedIndex = j.State is null
      ? -1
      : glebas.ToList().FindIndex(g => ReferenceEquals(g.Polyline, j.State.Polyline));
    glebaLabel.IsVisible = (glebaPicker.IsVisible = count > 0);
    glebaTable.Children.Clear();
    glebaTable.RowDefinitions.Clear();
    // With no snapshot glebas the grid stays hidden and empty even if the picker has entries.
    glebaTable.IsVisible = j.Glebas.Count > 0;
    if (j.Glebas.Count == 0)
    {
      return;
    }

    // Nine header captions, one per column. Columns 5 to 7 hold numbers and are right-aligned.
    string[] m = [cpk.iqh.zf(), cpk.iqh.FG(), cpk.iqh.zG(), cpk.iqh.Rd(), cpk.iqh.zg(), cpk.iqh.zH(), cpk.iqh.zh(), cpk.iqh.Fp(), cpk.iqh.FL()];
    glebaTable.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
    for (int n = 0; n < m.Length; n++)
    {
      TextBlock p;
      (p = new(){Text=m[n],FontWeight=FontWeight.SemiBold,Margin=new(4,0,4,4)}).TextAlignment=n is 5 or 6 or 7?TextAlignment.Right:TextAlignment.Left;AddGlebaCell(p,0,n);
    }

    foreach (GeoGleba t in j.Glebas)
    {
      GeoGleba gleba = t;
      // The row index is read before the row is added, so the header is row 0 and the first gleba
      // is row 1.
      int v = glebaTable.RowDefinitions.Count;
      glebaTable.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
      // The active row is found by reference equality with the state's polyline; it gets its own
      // name and a themed background.
      bool w = ((object)t.Polyline==j.State?.Polyline);
      Border bd = new(){Name=w?cpk.iqh.zi():$"{cpk.iqh.zI()}{t.Number}",Background=Brushes.Transparent,Cursor=new(StandardCursorType.Hand)};
      Border x = bd;
      if (w)
      {
        x.Bind(Border.BackgroundProperty, x.GetResourceObservable(cpk.iqh.rT()));
      }
      ToolTip.SetTip(x, cpk.iqh.zJ());
      bd.PointerPressed+=(_, _) => ClickGleba(gleba.Number);
      // The clickable border spans all columns of the row and is added before the row's cells.
      Grid.SetColumnSpan(x,m.Length);
      AddGlebaCell(x,v,0);
      CheckBox included = new()
      {
        Name = $"{cpk.iqh.zj()}{t.Number}",
        IsChecked = t.Included,
        Margin = new(8, 0, 0, 0)
      };
      ToolTip.SetTip(included, cpk.iqh.zK());
      // The flag is committed as "sim" or "nao" through CommitGleba, which first activates this
      // gleba.
      included.IsCheckedChanged+=(_, _) => CommitGleba(gleba, SigefSheet.IncludedKey, included.IsChecked == true ? "sim" : "nao");AddGlebaCell(included,v,0);
      AddGlebaCell(this.GlebaEditBox($"{cpk.iqh.zk()}{t.Number}",t.Name,text => CommitGleba(gleba, "gleba", text)),v,1);
      Polyline? container=t.Container;
      // The container column names the snapshot gleba whose polyline is this one's container;
      // without one, a fixed text is shown.
      GeoGleba? y=container is null ? null : j.Glebas.FirstOrDefault(g => ReferenceEquals(g.Polyline, container));
      TextBlock z=TextCell(y?.Name ?? cpk.iqh.Gk(),false);
      z.Name=$"{cpk.iqh.zL()}{t.Number}";
      AddGlebaCell(z,v,2);
      // Internal glebas show the parcel as read-only text; others get an edit box that commits
      // under the key "par".
      if(t.Internal) {AddGlebaCell(TextCell(t.Parcela,false),v,3);}
      else {AddGlebaCell(this.GlebaEditBox($"{cpk.iqh.zl()}{t.Number}",t.Parcela,text => CommitGleba(gleba, "par", text)),v,3);}
      AddGlebaCell(TextCell(t.Lado,false),v,4);
      // Area is divided by 10 000 and rounded to four places, so 123456.7 gives 12.3457. The
      // tooltip shows the plane area divided the same way, without rounding first.
      double ak=Math.Round(t.Area/10000d,4);
      TextBlock aa=TextCell(ak.ToString(cpk.iqh.bH(),SheetCulture),true);
      ak=t.State.PlaneArea/10000d;
      ToolTip.SetTip(aa,$"{cpk.iqh.Ut()}{cpk.iqh.aG()}{ak.ToString(cpk.iqh.bH(),SheetCulture)}{cpk.iqh.zM()}{(t.Holes.Count > 0? cpk.iqh.zm() : string.Empty)}");
      AddGlebaCell(aa,v,5);
      AddGlebaCell(TextCell(t.State.Length.ToString(cpk.iqh.Re(),SheetCulture),true),v,6);
      AddGlebaCell(TextCell(t.State.Vertices.Count.ToString(SheetCulture),true),v,7);
      // Issues come from the sheet mapped to this gleba; an empty sheet name means none. The
      // button text checks inclusion first, then the error count, then the issue count.
      string ab=j.SheetOf(t);
      List<SigefIssue> ac=ab.Length == 0? [] : [..j.IssuesOfSheet(ab)];
      int ad=ac.Count(i => i.Severity == SigefSeverity.Error);
      Button bw = new()
      {
        Name=$"{cpk.iqh.zN()}{t.Number}",
        Content=t.Included?ad>0?$"{cpk.iqh.zo()}{ad}{cpk.iqh.zP()}":ac.Count>0?$"{cpk.iqh.zO()}{ac.Count}{cpk.iqh.Zq()}":cpk.iqh.zn():cpk.iqh.zp(),
        HorizontalAlignment=HorizontalAlignment.Left
      };
      bw.Classes.Add(cpk.iqh.rb());
      Button ae = bw;
      ToolTip.SetTip(ae,w?cpk.iqh.zq():cpk.iqh.zQ());
      // Activates the gleba, then switches to the polygons tab.
      ae.Click+=(_, _) => { SelectGleba(gleba.Number); SelectTab(SigefSheet.Polygons); };
      AddGlebaCell(ae,v,8);
    }
  }

  /// <summary>
  /// Null text counts as empty both when comparing against Tag and when passing the text to l.
  /// </summary>
  private TextBox GlebaEditBox(string j, string k, Action<string> l)
  {
    TextBox box = new TextBox{Name=j,Text=k,Tag=k,Margin=new(2),VerticalAlignment=VerticalAlignment.Center};
    // The text commits on Enter or on leaving the box, and only when it differs from the value loaded.
    void Commit() { if ((box.Text ?? string.Empty) != (box.Tag as string ?? string.Empty)) l(box.Text ?? string.Empty); }
    // Enter is marked handled after committing, so the key goes no further.
    box.KeyDown+=(_, e) => { if (e.Key == Key.Enter) { Commit(); e.Handled = true; } };
    box.LostFocus+=(_, _) => Commit();
    return box;
  }

  /// <summary>Makes a gleba the active area; the table re-reads.</summary>
  public void SelectGleba(int number)
  {
    Document? k = documentProvider();
    // Looks the number up in the glebas field; without a document or a match nothing happens.
    if (k is not null && glebas.FirstOrDefault(g => g.Number == number) is { } l)
    {
      GeoGlebas.SetActive(k,l.Polyline);
      Reload();
    }
  }

  /// <summary>Selects the gleba in the drawing and makes it the active area.</summary>
  public void ClickGleba(int number)
  {
    if (glebas.FirstOrDefault(g => g.Number == number) is { } k)
    {
      // The drawing selection is raised before activation and reload.
      this.SelectInDrawing?.Invoke(k.Polyline);SelectGleba(number);
    }
  }

  /// <summary>Commits a field for one gleba, making it the active area first.</summary>
  public bool CommitGleba(GeoGleba g, string key, string value)
  {
    // Both commit paths return false while filling is set.
    if (filling || documentProvider() is not {} j){return false;}
    // Activation happens before the field commit and is kept even when the commit applies no
    // change.
    GeoGlebas.SetActive(j,g.Polyline);
    return CommitField(key,value);
  }

  // Issue-coloured borders: blocking issues and warnings use different brushes; none resets it.
  private static void MarkIssues(Control j, IReadOnlyList<SigefIssue> k)
  {
    // With no issues the tooltip is cleared. A Border gets its brush bound back to a theme
    // resource; any other control loses its local brush.
    if (k.Count == 0)
    {
      ToolTip.SetTip(j, null);
      if (j is Border l)
      {
        l.Bind(Border.BorderBrushProperty, l.GetResourceObservable(cpk.iqh.rD()));
        return;
      }
      j.ClearValue(TemplatedControl.BorderBrushProperty);
      return;
    }
    // The tooltip lists all issues; any Error picks one brush resource, otherwise the other one is
    // used.
    ToolTip.SetTip(j,string.Join(cpk.iqh.Cg(),k.Select<SigefIssue, string>(IssueText)));j.Bind(TemplatedControl.BorderBrushProperty,j.GetResourceObservable(k.Any(i => i.Severity == SigefSeverity.Error)? cpk.iqh.rf() : cpk.iqh.RG()));
  }

  private static void SetIssueTooltip(Control j, IReadOnlyList<SigefIssue> k)
  {
    // With no issues the badge gets a fixed tooltip; otherwise a prefix followed by the joined
    // issue texts.
    ToolTip.SetTip(j, k.Count == 0 ? cpk.iqh.ZW() : cpk.iqh.zR()+ string.Join(cpk.iqh.Cg(),k.Select<SigefIssue, string>(IssueText)));
  }

  /// <summary>True while the field's editor carries an issue border and tooltip.</summary>
  public bool HasProblemBorder(string key)
  {
    // Needs both a set border brush and a tooltip. MarkIssues sets both for a non-empty list and
    // clears both on a non-Border control.
    return FieldEditor(key) is { } j && j.IsSet(TemplatedControl.BorderBrushProperty)
      && ToolTip.GetTip(j) is not null;
  }

  /// <summary>
  /// Each issue reads as a severity marker, the message and the fix, with the same separator
  /// between them.
  /// </summary>
  private static string IssueText(SigefIssue j) => $"{(j.Severity == SigefSeverity.Error? cpk.iqh.zS() : cpk.iqh.zr())}{cpk.iqh.BM()}{j.Message}{cpk.iqh.BM()}{j.Fix}";

  /// <summary>Commits one Document field (a hand-entered SIGEF key).
  /// True when at least one change was applied.</summary>
  public bool CommitField(string key, string value)
  {
    if (filling == true){return false;}
    // The pair goes in as a one-element list; a positive applied count means true.
    return RunEdit((session, tr) => SigefSheet.SetFields(session, tr, [(key, value)])).Item1 > 0;
  }

  private (int Count, List<string> Errors) RunEdit(Func<EditorSession, Transaction, (int, List<string>)> body)
  {
    // Without an Edit delegate nothing runs, LastErrors keeps its value and no reload happens.
    if (Edit is null){return (0, []);}
    (int item1, List<string> list) = Edit(body);
    LastErrors=list;
    // Reload runs after every edit, even one with no changes. The status bar is written only when
    // errors exist, so an older message stays after a clean edit.
    Reload();
    if (list.Count > 0){statusBar.Text=string.Join(cpk.iqh.BM(),list);}
    return (item1,list);
  }
}
