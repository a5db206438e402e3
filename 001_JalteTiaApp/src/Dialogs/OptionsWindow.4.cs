using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using JalteTia.App.Controls;

namespace JalteTia.App.Dialogs;

public sealed partial class OptionsWindow : UmbrellaWindow
{
    /// <summary>
    /// Builds the first settings page: the left column holds language, appearance and layout
    /// sections, the right column option groups, colours and the cursor and marker previews. Layout
    /// only; the handlers are attached elsewhere.
    /// </summary>
    private Control b()
    {
        Button applyLanguage = new Button
        {
            Name = cpk.iqh.CcI(),
            Content = cpk.iqh.Cci()
        };
        applyLanguage.Click += e;
        Gsc.IsCheckedChanged += F;
        ToolTip.SetTip(GSU, cpk.iqh.CcJ());
        ToolTip.SetTip(GSy, cpk.iqh.Ccj());
        ToolTip.SetTip(Gtu, cpk.iqh.CcK());
        ToolTip.SetTip(GSX, cpk.iqh.Cck());
        ToolTip.SetTip(Gsa, cpk.iqh.CcL());
        Button openPage = B(cpk.iqh.Ccl());
        ToolTip.SetTip(openPage, cpk.iqh.CcM());
        GSV.Width = GUa;
        GSv.VerticalAlignment = VerticalAlignment.Center;
        // Minimum widths are cleared before the fixed widths are set, so 122 and 72 are not raised
        // by a larger default minimum.
        GSS.MinWidth = GSs.MinWidth = 0;
        GSS.Width = 122;
        GSs.Width = 72;
        ToolTip.SetTip(GSt, cpk.iqh.Ccm());

        StackPanel languageButtons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 16,
            Margin = new Thickness(50, 4, 0, 0)
        };
        languageButtons.Children.Add(applyLanguage);
        languageButtons.Children.Add(openPage);

        Control[] left = new Control[]
        {
            a(cpk.iqh.CcN(), new Control[]
            {
                A(cpk.iqh.Ccn(), new Control[] { GSP }),
                a(),
                Gsa,
                A(cpk.iqh.CcO(), false),
                A(cpk.iqh.Cco(), true),
                GSy,
                a(A(GSZ, cpk.iqh.CcP(), true)),
                a(A(cpk.iqh.Ccp(), false)),
                a(GSz),
                a(a(A(GsA, cpk.iqh.CcQ(), true))),
                Gtn,
                A(cpk.iqh.Ccq(), true),
                languageButtons
            }),
            a(cpk.iqh.CcR(), new Control[] { Gsb, GsC, Gsc, a(GsD), Gse, GsF }),
            a(cpk.iqh.Ccr(), new Control[]
            {
                A(cpk.iqh.CcS(), new Control[] { GSp }),
                A(cpk.iqh.Ccs(), new Control[] { GSQ }),
                A(cpk.iqh.CcT(), new Control[] { GSq }),
                A(cpk.iqh.Cct(), new Control[] { GSR }),
                A(cpk.iqh.CcU(), new Control[] { GSS, GSs }),
                GST,
                A(cpk.iqh.Ccu(), new Control[] { GSt }),
                GSY,
                GsB,
                GSx,
                Gsf,
                a(GsG)
            })
        };

        StackPanel sliderRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 16
        };
        sliderRow.Children.Add(GSv);
        sliderRow.Children.Add(GSV);
        sliderRow.Children.Add(GSW);

        // The cursor-size preview slider is disabled and fixed at 50 on a 0 to 90 scale, so it
        // only illustrates the setting and the user cannot move it.
        StackPanel cursorSizeRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 16
        };
        cursorSizeRow.Children.Add(b(cpk.iqh.apc()));
        cursorSizeRow.Children.Add(new Slider
        {
            Minimum = 0,
            Maximum = 90,
            Value = 50,
            Width = Gtz,
            IsEnabled = false
        });

        // Same disabled preview as the cursor row, fixed at 70 of 90.
        StackPanel markerSizeRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 16
        };
        markerSizeRow.Children.Add(b(cpk.iqh.CDe()));
        markerSizeRow.Children.Add(new Slider
        {
            Minimum = 0,
            Maximum = 90,
            Value = 70,
            Width = Gtz,
            IsEnabled = false
        });

        Control[] right = new Control[]
        {
            a(cpk.iqh.CcV(), new Control[]
            {
                A(GSU, cpk.iqh.Ccv(), true),
                A(b(cpk.iqh.CcW()), cpk.iqh.Ccw(), false),
                A(b(cpk.iqh.CcX()), cpk.iqh.Ccx(), false),
                A(b(cpk.iqh.Bxa()), cpk.iqh.CcY(), false),
                A(GSu, cpk.iqh.Ccy(), true)
            }),
            a(cpk.iqh.CcZ(), new Control[]
            {
                A(cpk.iqh.Ccz(), false),
                A(cpk.iqh.CDA(), true),
                A(cpk.iqh.CDa(), true),
                A(cpk.iqh.CDB(), false),
                A(cpk.iqh.CDb(), false),
                Gtu
            }),
            a(cpk.iqh.CDC(), new Control[]
            {
                sliderRow,
                A(cpk.iqh.CDc(), new Control[] { GSr }),
                GSw,
                GSX
            }),
            a(cpk.iqh.CDD(), new Control[]
            {
                C(cpk.iqh.CDd()),
                cursorSizeRow,
                C(cpk.iqh.CDE()),
                markerSizeRow
            })
        };

        // A(left, right) lays the two arrays out as the page's two columns.
        return A(left, right);
    }

    /// <summary>
    /// Builds the file and association page; the association controls work only when the host
    /// supplies a FileAssociation delegate.
    /// </summary>
    private Control C()
    {
        Button associate = new Button
        {
            Name = cpk.iqh.CDF(),
            Content = cpk.iqh.CDf()
        };
        Button removeAssociation = new Button
        {
            Name = cpk.iqh.CDG(),
            Content = cpk.iqh.CDg()
        };
        // Both association buttons depend on the same optional delegate, so they are enabled or
        // disabled together and can never be clickable when GSM.FileAssociation is null.
        associate.IsEnabled = removeAssociation.IsEnabled = GSM.FileAssociation != null;
        associate.Click += f;
        removeAssociation.Click += G;
        // With no association delegate the status text is left empty rather than null, so the text
        // box always has a string.
        Gsl.Text = GSM.FileAssociation?.Invoke(cpk.iqh.Fl()) ?? string.Empty;
        ToolTip.SetTip(Gsg, cpk.iqh.CDH());
        Gsg.HorizontalAlignment = HorizontalAlignment.Stretch;

        StackPanel associationButtons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8
        };
        associationButtons.Children.Add(associate);
        associationButtons.Children.Add(removeAssociation);

        Control[] left = new Control[]
        {
            a(cpk.iqh.CDh(), new Control[]
            {
                C(cpk.iqh.CDI()),
                Gsg,
                A(cpk.iqh.CDi(), true),
                A(cpk.iqh.CDJ(), true),
                B(cpk.iqh.CDj()),
                A(b(cpk.iqh.apc()), cpk.iqh.CDK(), false)
            }),
            a(cpk.iqh.CDk(), new Control[]
            {
                GsH,
                a(A(Gsh, cpk.iqh.CDL(), true)),
                GsI,
                A(cpk.iqh.CDl(), false),
                A(cpk.iqh.CDM(), false),
                A(b(cpk.iqh.CDm()), cpk.iqh.CDN(), false),
                B(cpk.iqh.CDn()),
                A(cpk.iqh.CDO(), true),
                GsJ
            }),
            a(cpk.iqh.BQa(), new Control[]
            {
                a(cpk.iqh.CDo()),
                Gsj,
                GsK,
                Gsk,
                GsL,
                associationButtons,
                Gsl
            })
        };

        Control[] right = new Control[]
        {
            a(cpk.iqh.CDP(), new Control[]
            {
                A(b(cpk.iqh.CDp()), cpk.iqh.CDQ(), false),
                A(cpk.iqh.CDq(), false)
            }),
            a(cpk.iqh.CDR(), new Control[]
            {
                A(Gsi, cpk.iqh.CDr(), true)
            }),
            a(cpk.iqh.CDS(), new Control[]
            {
                C(cpk.iqh.CDs()),
                c(cpk.iqh.CDT()),
                A(cpk.iqh.CDt(), true)
            }),
            a(cpk.iqh.CDU(), new Control[]
            {
                C(cpk.iqh.CDu()),
                c(cpk.iqh.CDV()),
                C(cpk.iqh.CDv()),
                c(cpk.iqh.CDW()),
                A(cpk.iqh.CDw(), true)
            })
        };

        return A(left, right);
    }

    /// <summary>
    /// Read-only combo box holding its one text, selected and stretched, so a fixed value is shown
    /// in the same style as the live choices.
    /// </summary>
    private static ComboBox c(string text)
    {
        return new ComboBox
        {
            ItemsSource = new string[] { text },
            SelectedIndex = 0,
            IsEnabled = false,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
    }

    /// <summary>
    /// Builds a page made mostly of fixed, disabled controls; the model list has one item and the
    /// path box cannot be edited.
    /// </summary>
    private Control c()
    {
        ComboBox model = A(cpk.iqh.CDX(), new string[] { cpk.iqh.Cq() });
        // Selecting index 0 makes the single item appear while the box is disabled.
        model.SelectedIndex = 0;
        model.IsEnabled = false;
        model.HorizontalAlignment = HorizontalAlignment.Stretch;

        TextBox path = new TextBox
        {
            Text = cpk.iqh.CDx(),
            Width = 300,
            IsEnabled = false
        };

        StackPanel pathRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8
        };
        pathRow.Children.Add(path);
        pathRow.Children.Add(B(cpk.iqh.anc()));

        StackPanel choiceRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 24
        };
        choiceRow.Children.Add(A(cpk.iqh.Cdc(), false));
        choiceRow.Children.Add(A(cpk.iqh.CdD(), true));

        Control[] left = new Control[]
        {
            a(cpk.iqh.CDY(), new Control[]
            {
                A(cpk.iqh.CDy(), cpk.iqh.CDZ(), true),
                a(model),
                A(cpk.iqh.CDz(), cpk.iqh.CDZ(), false),
                B(cpk.iqh.CdA())
            }),
            a(cpk.iqh.Cda(), new Control[]
            {
                C(cpk.iqh.CdB()),
                pathRow
            }),
            a(cpk.iqh.Cdb(), new Control[]
            {
                C(cpk.iqh.CdC()),
                a(choiceRow)
            }),
            a(cpk.iqh.Cdd(), new Control[]
            {
                A(cpk.iqh.CdE(), true),
                a(A(cpk.iqh.Cde(), cpk.iqh.CdF(), true)),
                a(A(cpk.iqh.Cdf(), cpk.iqh.CdF(), false))
            }),
            a(cpk.iqh.CdG(), new Control[]
            {
                A(cpk.iqh.CdG(), false),
                B(cpk.iqh.Cdg())
            })
        };

        StackPanel optionRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 24
        };
        optionRow.Children.Add(A(cpk.iqh.CdN(), cpk.iqh.Cdn(), true));
        optionRow.Children.Add(A(cpk.iqh.CdO(), cpk.iqh.Cdn(), false));

        Control[] right = new Control[]
        {
            a(cpk.iqh.CdH(), new Control[]
            {
                C(cpk.iqh.Cdh()),
                a(A(cpk.iqh.CdI(), cpk.iqh.Cdi(), true)),
                a(A(cpk.iqh.CdJ(), cpk.iqh.Cdi(), false)),
                C(cpk.iqh.Cdj()),
                c(cpk.iqh.CdK()),
                C(cpk.iqh.Cdk()),
                c(cpk.iqh.CdL()),
                A(cpk.iqh.Cdl(), false),
                A(cpk.iqh.CdM(), false)
            }),
            a(cpk.iqh.Cdm(), new Control[] { optionRow }),
            B(cpk.iqh.Cdo()),
            B(cpk.iqh.CdP()),
            a(cpk.iqh.Cdp(), new Control[] { Gsd, GsE })
        };

        return A(left, right);
    }

    /// <summary>
    /// Builds the diagnostics and maintenance page: graphics details, update checks, interface
    /// layout restore and the login session. Each action depends on an optional host delegate and
    /// stays disabled when that delegate is missing.
    /// </summary>
    private Control D()
    {
        // Page handlers are instance methods on this state object; it keeps a reference back to
        // the window and to the controls the handlers later update.
        eqq state = new eqq();
        state.hfF = this;

        Button diagnostics = new Button
        {
            Name = cpk.iqh.CdQ(),
            Content = cpk.iqh.BMm()
        };
        diagnostics.Click += state.A;
        Gso.Click += state.a;
        // Restore stays disabled when no restore delegate is supplied; the click handler is still
        // attached, so the enabled state is what keeps it from firing.
        GsP.IsEnabled = GSM.RestoreInterfaceLayout != null;
        GsP.Click += state.B;

        // Falls back to a fixed text when no session delegate is set or the delegate returns null.
        TextBlock sessionStatus = new TextBlock
        {
            Name = cpk.iqh.Cdq(),
            Text = GSM.SigefSession?.Invoke() ?? cpk.iqh.OT(),
            TextWrapping = TextWrapping.Wrap
        };
        sessionStatus.Classes.Add(cpk.iqh.pO());
        // Stored so the clear-session handler can rewrite this text after the session is cleared.
        state.hfG = sessionStatus;

        // Enabled only when a clear-session delegate exists, so clicking it never reaches a
        // missing delegate.
        state.hff = new Button
        {
            Name = cpk.iqh.CdR(),
            Content = cpk.iqh.aBK(),
            IsEnabled = GSM.SigefSessionClear != null
        };
        ToolTip.SetTip(state.hff, cpk.iqh.Cdr());
        state.hff.Click += state.b;

        ToolTip.SetTip(Gso, cpk.iqh.CdS());
        ToolTip.SetTip(GsP, cpk.iqh.Cds());
        ToolTip.SetTip(Gsm, cpk.iqh.CdT());
        // The status is read once while the page is built; with no delegate or a null result a
        // fixed text is shown.
        GsO.Text = GSM.UpdateStatus?.Invoke() ?? cpk.iqh.Cdt();

        // Kept on the state object so the update-check handler can reach this button; enabled only
        // when GSM.CheckUpdates exists.
        state.hfg = new Button
        {
            Name = cpk.iqh.CdU(),
            Content = cpk.iqh.Cdu(),
            IsEnabled = GSM.CheckUpdates != null
        };
        ToolTip.SetTip(state.hfg, cpk.iqh.CdV());
        state.hfg.Click += state.C;
        ToolTip.SetTip(GsN, cpk.iqh.Cdv());
        ToolTip.SetTip(Gsn, cpk.iqh.CdW());

        TextBlock graphicsSummary = new TextBlock
        {
            Name = cpk.iqh.CdX(),
            Text = GSM.GraphicsSummary ?? cpk.iqh.Cdx(),
            TextWrapping = TextWrapping.Wrap
        };
        graphicsSummary.Classes.Add(cpk.iqh.pO());

        Control[] left = new Control[]
        {
            a(cpk.iqh.Cdw(), new Control[]
            {
                diagnostics,
                graphicsSummary,
                A(cpk.iqh.CdY(), false)
            }),
            a(cpk.iqh.Cdy(), new Control[]
            {
                c(cpk.iqh.CdZ()),
                C(cpk.iqh.Cdz()),
                a(a(cpk.iqh.CEA(), cpk.iqh.CEa(), false)),
                a(a(cpk.iqh.CEB(), cpk.iqh.CEa(), true))
            }),
            a(cpk.iqh.CEb(), new Control[]
            {
                a(a(cpk.iqh.CEC(), cpk.iqh.CEc(), false)),
                a(a(cpk.iqh.CED(), cpk.iqh.CEc(), false)),
                a(a(cpk.iqh.CEd(), cpk.iqh.CEc(), true)),
                a(cpk.iqh.CEE())
            }),
            a(cpk.iqh.CEe(), new Control[]
            {
                H(),
                Gsq,
                Gsr,
                A(cpk.iqh.CEF(), new Control[] { GsS, Gss }),
                A(cpk.iqh.CEf(), new Control[] { GsT, Gst }),
                GsU
            })
        };

        Control[] right = new Control[]
        {
            a(cpk.iqh.CEG(), new Control[] { GsN, Gsn, GsO, state.hfg }),
            a(cpk.iqh.CEg(), new Control[]
            {
                Gso,
                A(cpk.iqh.CEH(), false),
                A(cpk.iqh.CEh(), false),
                A(cpk.iqh.CEI(), true),
                A(cpk.iqh.CEi(), false)
            }),
            a(cpk.iqh.CEJ(), new Control[] { B(cpk.iqh.CEj()) }),
            a(cpk.iqh.CEK(), new Control[] { B(cpk.iqh.CEk()) }),
            a(cpk.iqh.CEL(), new Control[]
            {
                A(cpk.iqh.CEl(), true),
                A(cpk.iqh.CEM(), false)
            }),
            a(cpk.iqh.CEm(), new Control[] { GsM, Gsm }),
            a(cpk.iqh.CEN(), new Control[] { GsP }),
            a(cpk.iqh.CEn(), new Control[]
            {
                A(cpk.iqh.CEO(), new Control[] { state.hfG, state.hff }),
                a(cpk.iqh.CEo())
            })
        };

        return A(left, right);
    }
}
