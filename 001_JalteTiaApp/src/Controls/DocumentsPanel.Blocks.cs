/*
 * Builds the options panel of the documents view, turns document blocks, paragraphs and their
 * sources into display text, and edits the block structure of the current document. Each
 * structural edit follows one path: it reads the state with DocState.Read and StateRecord, asks
 * DocStructure for a new state, hands that to MutateState, and then moves the selection. All
 * display text comes from cpk.iqh accessors, so the wording lives outside these methods. The
 * methods share the panel's fields, the _doc accessor and Current.
 */
#pragma warning disable

namespace JalteTia.App.Controls;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using JalteTia.Assistant.Engineering;
using JalteTia.Core.Model;

public sealed partial class DocumentsPanel : DockPanel
{
    /// <summary>
    /// Subscribes the handlers on the existing fields, creates three buttons, and stacks everything
    /// in a 340-wide column. The check boxes and editors are fields, so the same instances can be
    /// read elsewhere in the class.
    /// </summary>
    private Control BuildOptionsPanel()
    {
        // All five check boxes report changes to the one OnOptionClick handler.
        foreach (var checkBox in new CheckBox[] { this._drawingsSif, this._drawingsMarkers, this._drawingsHyd, this._drawingsPrintVisible, this._drawingsPrintAssistant })
        {
            checkBox.IsCheckedChanged += this.OnOptionClick;
        }
        this._fImgW.ValueChanged += this.OnReservoirLevelChanged;
        // This field is handled when it loses focus, not on each keystroke.
        this._fMulti.LostFocus += this.OnDateCommitted;
        // CreateButton takes its arguments in the order name, content, tooltip.
        var numberedChapterButton = CreateButton(cpk.iqh.aIJ(), cpk.iqh.aIj(), cpk.iqh.aIK());
        numberedChapterButton.Click += (_, _) => OnEditCompanyAndRefresh();
        var objectButton = CreateButton(cpk.iqh.aIk(), cpk.iqh.aIL(), cpk.iqh.aIl());
        objectButton.Click += this.OnRestoreCompanyClick;
        var bottomButton = CreateButton(cpk.iqh.aIM(), cpk.iqh.aIm(), cpk.iqh.aIN());
        bottomButton.Click += (_, _) => OnEditModelsAndRefresh();
        var panel = new StackPanel
        {
            Name = cpk.iqh.aIn(),
            Spacing = 6d,
            Width = 340d,
            Children =
            {
                this._drawingsSif,
                this._drawingsMarkers,
                this._drawingsHyd,
                this._drawingsPrintVisible,
                this._drawingsPrintAssistant,
                LabeledRow(cpk.iqh.aIO(), this._fImgW),
                LabeledRow(cpk.iqh.aIo(), this._fMulti),
                new Separator(),
                new TextBlock
                {
                    Text = cpk.iqh.aIP(),
                    FontWeight = FontWeight.SemiBold
                },
                this._fieldEditor,
                new Separator(),
                new TextBlock
                {
                    Text = cpk.iqh.aIp(),
                    FontWeight = FontWeight.SemiBold
                },
                this._fMultiLbl,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 4d,
                    Children = { numberedChapterButton, objectButton }
                },
                new Separator(),
                new TextBlock
                {
                    Text = cpk.iqh.aIQ(),
                    FontWeight = FontWeight.SemiBold
                },
                this._fKind,
                bottomButton
            }
        };
        // OnOptionsAttached runs once the panel enters the visual tree, not when it is built here.
        panel.AttachedToVisualTree += this.OnOptionsAttached;
        return panel;
    }

    /// <summary>
    /// None, Chapter and Section share one label, and any value not listed falls to the default
    /// label.
    /// </summary>
    private static string BlockLabel(DocBlock block)
    {
        switch (block)
        {
            case DocBlock.LatexChapter:
                return cpk.iqh.aIq();
            case DocBlock.CurriculumPosition:
                return cpk.iqh.aIR();
            case DocBlock.NumberedObject:
                return cpk.iqh.aIr();
            case DocBlock.None:
            case DocBlock.Chapter:
            case DocBlock.Section:
                return cpk.iqh.aIS();
            default:
                return cpk.iqh.aIs();
        }
    }

    /// <summary>
    /// Builds a list of status pills and joins them with one separator. The cases are exclusive: an
    /// inserted paragraph, an editable one (untouched or edited), or neither. A source pill is
    /// added after the status pill when Source is not empty.
    /// </summary>
    private string DescribeParagraph(DocParagraph paragraph)
    {
        var pills = new List<string>();
        if (paragraph.Inserted)
        {
            pills.Add((paragraph.Edited ? cpk.iqh.aIt() : cpk.iqh.aIT()) + cpk.iqh.aIU());
        }
        else if (paragraph.Editable)
        {
            if (!paragraph.Edited)
            {
                var layer = string.Empty;
                // The template layer is shown only when the paragraph has a template key and a
                // document is loaded; otherwise layer stays empty.
                if (paragraph.TemplateKey is { } templateKey && this._doc() is { } document)
                {
                    layer = cpk.iqh.fe() + DocTemplates.LayerOf(templateKey, DocState.Read(document, this.StateRecord).Templates) + cpk.iqh.lH();
                }
                pills.Add(cpk.iqh.aIu() + layer + cpk.iqh.aIV());
            }
            else
            {
                var origin = paragraph.Origin == DocOrigin.Ai ? cpk.iqh.aIW() : cpk.iqh.aIv();
                // EditedAt is optional; when it is present it is formatted with the format string
                // from Mr().
                var editedAt = paragraph.EditedAt is DateTime at
                    ? cpk.iqh.Mv() + at.ToString(cpk.iqh.Mr())
                    : string.Empty;
                pills.Add(origin + editedAt + cpk.iqh.aIw());
            }
        }
        else
        {
            pills.Add(cpk.iqh.aIX());
        }
        if (paragraph.Source.Length > 0)
        {
            pills.Add(cpk.iqh.aIx() + DescribeSource(paragraph.Source));
        }
        return string.Join(cpk.iqh.BM(), pills);
    }

    /// <summary>
    /// Splits on ':' and matches on the head together with the part count; any source that matches
    /// no rule is returned unchanged. Split always yields at least one part, so parts[0] exists
    /// even for an empty string.
    /// </summary>
    private static string DescribeSource(string source)
    {
        var parts = source.Split(':');
        var head = parts[0];
        if (head == cpk.iqh.bn())
        {
            return cpk.iqh.jC();
        }
        if (parts.Length == 1 && head == cpk.iqh.VS())
        {
            return cpk.iqh.jv();
        }
        if (head == cpk.iqh.aIY())
        {
            return cpk.iqh.aIZ();
        }
        if (parts.Length == 2 && head == cpk.iqh.bN())
        {
            return cpk.iqh.aIz() + parts[1];
        }
        if (parts.Length == 2 && head == cpk.iqh.Zw())
        {
            return cpk.iqh.aiB() + parts[1];
        }
        if (parts.Length == 3 && head == cpk.iqh.aIy())
        {
            // The third part is a zero-based number shown one-based, so "head:name:0" displays 1.
            // A non-numeric third part makes int.Parse throw FormatException.
            return cpk.iqh.aiA() + (int.Parse(parts[2], CultureInfo.InvariantCulture) + 1) + cpk.iqh.aia() + parts[1];
        }
        return source;
    }

    /// <summary>
    /// Returns a navigation target for a source, or null when none applies. For the three-part
    /// head, the whole source is returned whatever its part count.
    /// </summary>
    private static string? SourceTarget(DocParagraph paragraph)
    {
        var parts = paragraph.Source.Split(':');
        var head = parts[0];
        if (head == cpk.iqh.bn())
        {
            return cpk.iqh.aib();
        }
        if (parts.Length == 2 && head == cpk.iqh.Zw())
        {
            return cpk.iqh.aiC() + parts[1];
        }
        if (head == cpk.iqh.aIy())
        {
            return paragraph.Source;
        }
        return null;
    }

    /// <summary>
    /// The right margin of 4 spaces buttons placed next to each other in a row.
    /// </summary>
    private static Button CreateButton(string name, string content, string tip)
    {
        var button = new Button
        {
            Name = name,
            Content = content,
            Margin = new Thickness(0d, 0d, 4d, 0d)
        };
        ToolTip.SetTip(button, tip);
        return button;
    }

    private static Control Gap()
    {
        return new Border
        {
            Width = 8d
        };
    }

    /// <summary>
    /// Returns the same control after setting its Dock, so it can be used inline inside collection
    /// initializers.
    /// </summary>
    private static Control Docked(Control control, Dock dock)
    {
        DockPanel.SetDock(control, dock);
        return control;
    }

    public Func<DocInsert, Task<DocInsert>>? PickImage
    {
        get
        {
            return this._onInsertFigure;
        }
        set
        {
            this._onInsertFigure = value;
        }
    }

    /// <summary>
    /// Returns the new block id, or null when there is no document or no current item. The id comes
    /// from DocStructure.NextId on the current state.
    /// </summary>
    public string? InsertBlock(DocInsertKind kind, string? at = null, bool before = false, DocInsert? template = null)
    {
        if (this._doc() is not { } document || this.Current is not { } current)
        {
            return null;
        }
        var id = DocStructure.NextId(DocState.Read(document, this.StateRecord));
        // A template is copied with 'with', so its Id, DocumentId, anchor, Kind and Origin are
        // always overridden; only its Text survives, with the kind's default text used when there
        // is none.
        var insert = (template ?? new DocInsert { Id = id, DocumentId = current.Id }) with
        {
            Id = id,
            DocumentId = current.Id,
            After = AnchorFor(current, at, before),
            Kind = kind,
            Text = template?.Text ?? DefaultText(kind),
            Origin = DocOrigin.User
        };
        // One timestamp is taken here and passed into the state update.
        var now = DateTime.Now;
        // The new insert goes in through the structure, in one state update.
        this.MutateState(state => DocStructure.Insert(state, insert, now));
        // For figures the selection targets the id plus a suffix, not the bare id.
        this.Select(kind == DocInsertKind.Figure ? id + cpk.iqh.aij() : id);
        return id;
    }

    private static string DefaultText(DocInsertKind kind)
    {
        switch (kind)
        {
            case DocInsertKind.LatexChapter:
                return cpk.iqh.aiK();
            case DocInsertKind.NumberedChapter:
                return cpk.iqh.aik();
            case DocInsertKind.NumberedObject:
                return cpk.iqh.aiL();
            default:
                return string.Empty;
        }
    }

    /// <summary>
    /// Picks the paragraph id the new block is placed after. An unknown or null 'at' gives the
    /// default anchor. With 'before', the unit of the previous paragraph is used: for paragraphs
    /// [a, b, c] and at = b, index 1 gives UnitOf(a); index 0 falls back to the default anchor.
    /// </summary>
    private static string? AnchorFor(GeoDoc doc, string? at, bool before)
    {
        // The paragraphs are copied to a List so that FindIndex can be used.
        var index = at == null ? -1 : doc.Paragraphs.ToList().FindIndex(paragraph => paragraph.Id == at);
        if (index < 0)
        {
            return DocStructure.DefaultAnchor(doc);
        }
        if (!before)
        {
            var unit = DocStructure.UnitOf(at);
            // When UnitOf(at) starts with the VH() prefix, the whole unit is the anchor; otherwise
            // the paragraph id itself is.
            return !unit.StartsWith(cpk.iqh.VH(), StringComparison.Ordinal) ? at : unit;
        }
        return index != 0 ? DocStructure.UnitOf(doc.Paragraphs[index - 1].Id) : DocStructure.DefaultAnchor(doc);
    }

    /// <summary>
    /// Returns false without touching state when there is no document, the id is not found, or Step
    /// returns null for the move.
    /// </summary>
    public bool MoveBlock(string id, int step)
    {
        if (this._doc() is not { } document || Set.FindParagraph(id) is not { } found)
        {
            return false;
        }
        var now = DateTime.Now;
        var next = DocStructure.Step(DocState.Read(document, this.StateRecord), found.Item1, DocStructure.UnitOf(id), step, DocOrigin.User, now);
        if (next == null)
        {
            return false;
        }
        // The lambda ignores the state it is given and installs the state computed from the
        // earlier read.
        this.MutateState(_ => next);
        return true;
    }

    public bool RemoveUnit(string id)
    {
        if (this._doc() == null)
        {
            return false;
        }
        // Only a required paragraph that was not inserted blocks removal. An id that FindParagraph
        // does not find is still passed to Remove.
        if (Set.FindParagraph(id) is { } found && !found.Item2.Inserted && DocStructure.Required(found.Item2))
        {
            return false;
        }
        var now = DateTime.Now;
        this.MutateState(state => DocStructure.Remove(state, id, DocOrigin.User, now));
        // The selection is cleared because the removed unit can no longer be selected.
        this.Select(null);
        return true;
    }

    /// <summary>
    /// Does nothing when there is no current item or nothing has been removed.
    /// </summary>
    public void RestoreRemoved()
    {
        var current = this.Current;
        if (current == null || current.Removed.Count == 0)
        {
            return;
        }
        var now = DateTime.Now;
        // Folds over the removed ids so that each Restore receives the previous result, all with
        // the same timestamp.
        this.MutateState(state => current.Removed.Aggregate(state, (s, id) => DocStructure.Restore(s, id, DocOrigin.User, now)));
    }

    /// <summary>
    /// Handles only ids made of the ail() prefix plus the id of a current suggestion, and returns
    /// false for anything else. It shows the profile and version cards, hides the other detail
    /// parts, and fills the version text with the reason, the current value and the proposed value.
    /// </summary>
    private bool ShowSuggestion(string id)
    {
        if (!id.StartsWith(cpk.iqh.ail(), StringComparison.Ordinal)
            || this.GetSuggestions().FirstOrDefault(candidate => cpk.iqh.ail() + candidate.Id == id) is not { } suggestion)
        {
            return false;
        }
        this._profileCard.IsVisible = true;
        this._profileText.Text = cpk.iqh.aiM();
        this._licenseText.Text = cpk.iqh.aim();
        this._fDef.IsVisible = false;
        this._insList.IsVisible = false;
        this._rejectButton.IsVisible = false;
        this._exportCard.IsVisible = false;
        this._exportText.IsVisible = false;
        this._rEditCard.IsVisible = false;
        this._versionCard.IsVisible = true;
        this._versionText.Text = cpk.iqh.aHY() + suggestion.Reason + cpk.iqh.aHy() + suggestion.Current + cpk.iqh.aHZ() + suggestion.Proposed;
        // The view is rebuilt with false after the visibility changes are made.
        this.Rebuild(false);
        return true;
    }
}
