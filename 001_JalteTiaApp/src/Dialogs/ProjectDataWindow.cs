/*
 * Shows a dialog for editing the text fields of a ProjectData, laid out as collapsible sections of
 * four-column grids. The constructor walks the static Grupos table and creates one TextBox per tag
 * through MakeInput, which records each box in Inputs. Any editable field not named in Grupos
 * lands in a final catch-all section. Build copies the boxes back onto a clone of the initial
 * data, so fields that have no box keep their incoming values. OK closes the window with Build's
 * result once the check field passes its test, and Cancel closes it with null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Platform.Storage;
using JalteTia.App.Controls;
using JalteTia.Geo.Points;
using JalteTia.Core.Model;

namespace JalteTia.App.Dialogs;

public sealed class ProjectDataWindow : UmbrellaWindow {
    /// <summary>
    /// Pairs each field with its TextBox in creation order. Build copies from this list and the
    /// Opened handler focuses its first entry, so every box must be registered through MakeInput.
    /// </summary>
    private readonly List<(ProjectField Field, TextBox Tb)> Inputs = [];
    /// <summary>
    /// Private clone of the data passed in. Build starts from it, so tags with no input, such as
    /// the company-only ones filtered out below, are returned as they came in.
    /// </summary>
    private readonly ProjectData Initial;

    private const double FieldWidth = 140;
    public ProjectDataWindow() : this(new ProjectData()) { }
    public ProjectDataWindow(ProjectData initial) {
        // Cloned so that later changes the caller makes to its own instance do not alter what
        // Build returns.
        Initial = initial.Clone();
        Name = "ProjectDataWindow";
        Title = Loc.Get("OPT_ProjectData");
        Width = 820; Height = 640; MinWidth = 600; MinHeight = 360;
        CanResize = true; ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var stack = new StackPanel { Spacing = 2 };
        var coveredTags = new HashSet<string>(StringComparer.Ordinal);
        // Only fields outside CompanyOnlyTags get an input, but those tags are still carried
        // through Build by way of Initial.
        var sigef = ProjectData.Fields.Where(f => !ProjectData.CompanyOnlyTags.Contains(f.Tag)).ToList();
        // Each group tuple holds a title, a description, whether the section starts expanded, and
        // its (tag, label, wide) rows.
        foreach ((string titulo, string desc, bool abre, (string tag, string label, bool largo)[] cs) in Grupos) {
            var g = new FieldGrid(columns: 4, pictograms: false, labelMinWidth: FieldWidth) { RowSpacing = 4 };
            foreach ((string tag, string label, bool largo) in cs) {
                var f = sigef.FirstOrDefault(f => f.Tag == tag);
                // A tag listed in Grupos but missing from sigef, for example a company-only tag,
                // is skipped rather than shown.
                if (f is null) continue;
                // The group's own label is the visible caption, f.Label goes along as the fourth
                // argument, and largo marks the row as wide.
                g.Add(label, MakeInput(f, initial), null, f.Label, largo);
                coveredTags.Add(tag);
            }
            stack.Children.Add(new SectionHeader(Name!, titulo, desc, icon: null, body: g, expanded: abre));
        }

        // Fields that no group placed end up in an expanded extra section captioned by their own
        // labels, and image fields there are made wide.
        var resto = sigef.Where(f => !coveredTags.Contains(f.Tag)).ToList();
        if (resto.Count > 0) {
            var g = new FieldGrid(columns: 4, pictograms: false, labelMinWidth: FieldWidth) { RowSpacing = 4 };
            foreach (var f in resto)
                g.Add(f.Label, MakeInput(f, initial), null, null, ProjectData.ImageTags.Contains(f.Tag));
            stack.Children.Add(new SectionHeader(Name!,
                Loc.Get("HDR_OtherFields"), Loc.Get("HDR_OtherFieldsDesc"), icon: null, body: g, expanded: true));
        }

        var note = new TextBlock {
            Text = Loc.Get("INFO_ProjectDataNote"),
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            Classes = { "umb-muted" },
            Margin = new Avalonia.Thickness(10, 8, 10, 6)
        };

        var footer = new DialogFooter(Loc.Get("CMN_Ok"), Loc.Get("CMN_Cancel"), buttonWidth: 88, showCancel: true);
        var ok = footer.Ok; var cancel = footer.Cancel;
        // Sits in the footer's action row and stays hidden until the OK check fails.
        _checkErr = new TextBlock {
            Name = "DgErr",
            IsVisible = false,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The foreground follows the UmbDanger resource through an observable rather than a
        // one-time lookup.
        _checkErr.Bind(TextBlock.ForegroundProperty, _checkErr.GetResourceObservable("UmbDanger"));
        footer.Actions.Children.Add(_checkErr);
        ok.Click += (_, _) => {
            // Build uppercases this field, so the check sees the same value that would be saved,
            // and an empty value is accepted without checking.
            var val = Build()[ProjectData.TagCapturacao];
            // Example: typing "ab12" gives "AB12"; if IsCredential rejects it, the error text
            // shows and the window stays open.
            if (val.Length > 0 && !SigefCatalog.IsCredential(val)) {
                _checkErr.Text = Loc.Get("ERR_CheckNotCredential");
                _checkErr.IsVisible = true;
                return;
            }
            // Build runs again here, so the caller receives a fresh clone separate from the one
            // that was checked.
            Close(Build());
        };
        // A null result tells the caller that the dialog was cancelled.
        cancel.Click += (_, _) => Close(null);

        // The note and the footer are docked first, and the scroll viewer, added last, takes the
        // remaining middle space because a DockPanel fills with its last child by default.
        var root = new DockPanel { Children = { note, footer } };
        DockPanel.SetDock(note, Dock.Top);
        DockPanel.SetDock(footer, Dock.Bottom);
        // Horizontal scrolling is disabled, so the grids are sized to the window width instead of
        // growing sideways.
        var scroll = new ScrollViewer {
            Name = "DgScroll",
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            Content = new Border { Padding = new Avalonia.Thickness(0, 0, 10, 8), Child = stack }
        };
        root.Children.Add(scroll);
        Content = root;

        // With an empty Inputs list, FirstOrDefault returns a default tuple whose Tb is null, and
        // the ?. skips focusing.
        Opened += (_, _) => Inputs.FirstOrDefault().Tb?.Focus();
    }

    /// <summary>
    /// Builds one TextBox prefilled from d and registers it in Inputs. For image tags it wraps the
    /// box with a browse button, and the returned control is what goes into the grid.
    /// </summary>
    private Control MakeInput(ProjectField f, ProjectData d) {
        var tb = new TextBox { Name = $"DgIn_{f.Tag}", Text = d[f.Tag] };
        if (f.Tag == ProjectData.TagCodigoImovel) tb.Watermark = "ex.: BRRS-001234-8";
        else if (f.Tag == ProjectData.TagMatricula) tb.Watermark = "ex.: 12.345";
        else if (f.Tag == ProjectData.TagCapturacao) { tb.Watermark = Loc.Get("WM_CheckVerify"); tb.MaxLength = 4; }

        // Three tags get their own tooltip, and every other field falls back to its label.
        string tip = f.Tag == ProjectData.TagCodigoImovel ? Loc.Get("TIP_PropertyCode")
            : f.Tag == ProjectData.TagMatricula ? Loc.Get("TIP_Matricula")
            : f.Tag == ProjectData.TagCapturacao ? Loc.Get("TIP_CheckVerify")
            : f.Label;
        ToolTip.SetTip(tb, tip);

        // Registered before the image-tag branch, so image fields are read by Build just like
        // plain ones.
        Inputs.Add((f, tb));
        if (!ProjectData.ImageTags.Contains(f.Tag)) return tb;

        // Image fields replace any watermark set above.
        tb.Watermark = Loc.Get("WM_ImageFolder");
        // The attachments-folder tag gets a fixed button name, while other image tags get one
        // built from their tag.
        var browse = new Button { Name = f.Tag == ProjectData.TagAnexosPasta ? "DgBrowseAnexos" : $"DgBrowse_{f.Tag}", Content = Loc.Get("CMN_Browse"), Margin = new Avalonia.Thickness(6, 0, 0, 0) };
        var label = f.Label;
        // The picker window is titled with the field's label.
        browse.Click += async (_, _) => await SelecionarArquivo(tb, label);
        DockPanel.SetDock(browse, Dock.Right);
        // The browse button is added before tb, so it docks right and the TextBox, as the last
        // child, fills the rest of the row.
        var dp = new DockPanel { Name = $"DgRow_{f.Tag}" };
        dp.Children.Add(browse);
        dp.Children.Add(tb);
        return dp;
    }

    /// <summary>
    /// Opens a single-file picker filtered to the image patterns and writes the chosen local path
    /// into tb.
    /// </summary>
    private async System.Threading.Tasks.Task SelecionarArquivo(TextBox tb, string title) {
        var files = await StorageProvider.OpenFilePickerAsync(new Avalonia.Platform.Storage.FilePickerOpenOptions {
            Title = title, AllowMultiple = false,
            FileTypeFilter = [new Avalonia.Platform.Storage.FilePickerFileType(Loc.Get("CMN_FilterImages"))
                { Patterns = [ Loc.Get("CMN_FilterJpg"), Loc.Get("CMN_FilterPng"), Loc.Get("CMN_FilterTif") ] }]
        });
        // A cancelled picker returns no files, and TryGetLocalPath yields null for an item without
        // a local path; in both cases tb keeps its text.
        if (files.Count > 0) {
            var p = files[0].TryGetLocalPath();
            if (p != null) tb.Text = p;
        }
    }

    /// <summary>
    /// Null box text is stored as an empty string, and only the check field is uppercased with the
    /// invariant culture, so "ab1c" comes back as "AB1C".
    /// </summary>
    public ProjectData Build() {
        var d = Initial.Clone();
        foreach ((var f, var tb) in Inputs) d[f.Tag] = f.Tag != ProjectData.TagCapturacao ? (tb.Text ?? "") : (tb.Text ?? "").ToUpperInvariant();
        return d;
    }

    /// <summary>
    /// Fixes the order of the sections and of the rows inside each. A group's third item sets
    /// whether it starts expanded, and a row's third item sets whether the row is wide; only the
    /// Party2 and attachments groups start collapsed.
    /// </summary>
    private static readonly (string, string, bool, (string, string, bool)[])[] Grupos = [
        (Loc.Get("HDR_GrpCadastral"), Loc.Get("HDR_GrpCadastralDesc"), true,
            [ (ProjectData.TagImovel, Loc.Get("FLD_NomeImovel"), true),
              (ProjectData.TagMatricula, Loc.Get("FLD_Matricula"), false),
              (ProjectData.TagCodigoImovel, Loc.Get("FLD_CodigoImovel"), false),
              (ProjectData.TagMunicipio, Loc.Get("FLD_Municipio"), false),
              (ProjectData.TagComarca, Loc.Get("FLD_Comarca"), false),
              (ProjectData.TagCapturacao, Loc.Get("FLD_CapturacaoUdi"), false) ]),
        (Loc.Get("HDR_GrpOwnership"), Loc.Get("HDR_GrpOwnershipDesc"), true,
            [ (ProjectData.TagProprietario, Loc.Get("FLD_Proprietario"), true),
              (ProjectData.TagEndRua, Loc.Get("FLD_Logradouro"), false),
              (ProjectData.TagEndBairro, Loc.Get("FLD_Bairro"), false),
              (ProjectData.TagEndCidade, Loc.Get("FLD_Cidade"), true),
              (ProjectData.TagEndEstado, Loc.Get("FLD_Estado"), false),
              (ProjectData.TagOwnership6, Loc.Get("FLD_Ownership6"), false),
              (ProjectData.TagOwnership7, Loc.Get("FLD_Ownership7"), false) ]),
        (Loc.Get("HDR_GrpCna"), Loc.Get("HDR_GrpCnaDesc"), true,
            [ (ProjectData.TagCredenciado, Loc.Get("FLD_Credenciado"), false),
              (ProjectData.TagCnaResponsavel, Loc.Get("FLD_CnaResponsavel"), false),
              (ProjectData.TagCnaEmpresa, Loc.Get("FLD_CnaEmpresa"), false),
              (ProjectData.TagCnaAutoria, Loc.Get("FLD_CnaAutoria"), false),
              (ProjectData.TagCnaQualificacao, Loc.Get("FLD_CnaQualificacao"), false),
              (ProjectData.TagCnaRnp, Loc.Get("FLD_CnaRnp"), false),
              (ProjectData.TagCnaArt, Loc.Get("FLD_CnaArt"), false),
              (ProjectData.TagCnaConvCei, Loc.Get("FLD_CnaConvCei"), true),
              (ProjectData.TagCna9, Loc.Get("FLD_Cna9"), true),
              (ProjectData.TagCna10, Loc.Get("FLD_Cna10"), true) ]),
        (Loc.Get("HDR_GrpParty1"), Loc.Get("HDR_GrpParty1Desc"), true,
            [ (ProjectData.TagParty1Name, Loc.Get("FLD_PartyName"), true),
              (ProjectData.TagParty1Field2, Loc.Get("FLD_Party1Field2"), true),
              (ProjectData.TagParty1Addr2, Loc.Get("FLD_PartyAddr2"), false),
              (ProjectData.TagParty1Addr3, Loc.Get("FLD_PartyAddr3"), false),
              (ProjectData.TagParty1Addr4, Loc.Get("FLD_PartyAddr4"), false),
              (ProjectData.TagParty1Addr5, Loc.Get("FLD_PartyAddr5"), false),
              (ProjectData.TagParty1Addr6, Loc.Get("FLD_PartyAddr6"), false),
              (ProjectData.TagParty1Field8, Loc.Get("FLD_Party1Field8"), false),
              (ProjectData.TagParty1Field9, Loc.Get("FLD_Party1Field9"), false),
              (ProjectData.TagParty1Field10, Loc.Get("FLD_Party1Field10"), false),
              (ProjectData.TagParty1Field11, Loc.Get("FLD_Party1Field11"), true),
              (ProjectData.TagParty1Field12, Loc.Get("FLD_CnaResponsavel"), false),
              (ProjectData.TagParty1Field13, Loc.Get("FLD_Party1Field13"), false),
              (ProjectData.TagParty1Field14, Loc.Get("FLD_Party1Field14"), false),
              (ProjectData.TagParty1Field15, Loc.Get("FLD_Party1Field15"), false),
              (ProjectData.TagParty1Field16, Loc.Get("FLD_Party1Field16"), false) ]),
        (Loc.Get("HDR_GrpParty2"), Loc.Get("HDR_GrpParty2Desc"), false,
            [ (ProjectData.TagParty2Name, Loc.Get("FLD_PartyName"), true),
              (ProjectData.TagParty2Addr1, Loc.Get("FLD_PartyAddr1"), false),
              (ProjectData.TagParty2Addr2, Loc.Get("FLD_PartyAddr2"), false),
              (ProjectData.TagParty2Addr3, Loc.Get("FLD_PartyAddr3"), false),
              (ProjectData.TagParty2Addr4, Loc.Get("FLD_PartyAddr4"), false),
              (ProjectData.TagParty2Addr5, Loc.Get("FLD_PartyAddr5"), false),
              (ProjectData.TagParty2Addr6, Loc.Get("FLD_PartyAddr6"), false) ]),
        (Loc.Get("HDR_GrpParty3"), Loc.Get("HDR_GrpParty3Desc"), true,
            [ (ProjectData.TagParty3Name, Loc.Get("FLD_PartyName"), true),
              (ProjectData.TagParty3Field2, Loc.Get("FLD_Party3Field2"), false),
              (ProjectData.TagParty3Field3, Loc.Get("FLD_Party3Field3"), false),
              (ProjectData.TagParty3Field4, Loc.Get("FLD_Party3Field4"), false),
              (ProjectData.TagParty3Field5, Loc.Get("FLD_Party3Field5"), false),
              (ProjectData.TagParty3Field6, Loc.Get("FLD_Party3Field6"), false),
              (ProjectData.TagParty3Addr1, Loc.Get("FLD_PartyAddr1"), false),
              (ProjectData.TagParty3Addr2, Loc.Get("FLD_PartyAddr2"), false),
              (ProjectData.TagParty3Addr3, Loc.Get("FLD_PartyAddr3"), false),
              (ProjectData.TagParty3Addr4, Loc.Get("FLD_PartyAddr4"), false),
              (ProjectData.TagParty3Addr5, Loc.Get("FLD_PartyAddr5"), false),
              (ProjectData.TagParty3Addr6, Loc.Get("FLD_PartyAddr6"), false) ]),
        (Loc.Get("HDR_GrpAnexos"), Loc.Get("HDR_GrpAnexosDesc"), false,
            [ (ProjectData.TagAnexos1, Loc.Get("FLD_Anexos1"), false),
              (ProjectData.TagAnexos2, Loc.Get("FLD_Anexos2"), false),
              (ProjectData.TagAnexos3, Loc.Get("FLD_Anexos3"), true),
              (ProjectData.TagAnexosPasta, Loc.Get("FLD_AnexosPasta"), true),
              (ProjectData.TagAnexos5, Loc.Get("FLD_Anexos5"), true),
              (ProjectData.TagAnexos6, Loc.Get("FLD_Anexos6"), true) ])
    ];

    /// <summary>
    /// Assigned once in the constructor and read by the OK handler to show the check error.
    /// </summary>
    private readonly TextBlock _checkErr;

}
