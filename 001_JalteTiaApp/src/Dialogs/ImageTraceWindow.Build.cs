/*
 * Lays out the trace window over one ImageTraceSession. The TracePreview fills the left, a
 * 300-wide settings column sits on the right, and the Confirm and Cancel buttons run along the
 * bottom. The constructor first fills every control from session.Options, session.Name and
 * session.Hatch, and only then attaches each change handler, so the starting values trigger
 * nothing. It ends by calling Demander, so a trace is requested even if the window is never shown.
 */
namespace JalteTia.App.Dialogs;

using System;
using System.Linq;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;

using JalteTia.App.Controls;
using JalteTia.Assistant.Engineering.Imagery;

using static JalteTia.App.Dialogs.ImageTraceStrings;

public sealed partial class ImageTraceWindow
{
    private readonly CheckBox IM_Auto = new() { Name = nameof(IM_Auto), Content = Automatique };
    private readonly ToggleButton IM_Add = new() { Name = nameof(IM_Add), Content = Ajouter };
    private readonly ToggleButton IM_Subtract = new() { Name = nameof(IM_Subtract), Content = Retirer };
    private readonly CheckBox IM_SmoothFine = new() { Name = nameof(IM_SmoothFine), Content = Adoucir };
    private readonly CheckBox IM_StayHatch = new() { Name = nameof(IM_StayHatch), Content = Hachurer };
    /// <summary>
    /// Starts disabled. IsDefault lets Enter press it whenever it is enabled.
    /// </summary>
    private readonly Button Accepter = new() { Name = nameof(Accepter), Content = Confirmer, IsDefault = true, IsEnabled = false, Classes = { ClassNames.Primary } };

    /// <summary>The window over one trace session: the image with the trace on the left, the
    /// kind, name, threshold, sample picks and clean-up settings on the right.</summary>
    internal ImageTraceWindow(ImageTraceSession session)
    {
        Session = session;
        Name = nameof(ImageTraceWindow);
        Title = Titre;
        Width = 820;
        Height = 560;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;

        // Created before any handler is attached. Its Picked event sends clicks on the image to
        // OnDrawingPick.
        Prévisualiser = new TracePreview(session);
        Prévisualiser.Picked += OnDrawingPick;
        // The items are Lister mapped through ImageAreas.DefaultName in the same order, so a
        // selected index is also an index into Lister. A session kind that is absent from Lister
        // gives IndexOf -1, which leaves the box with no selection.
        Liste = new ComboBox { Name = nameof(Liste), ItemsSource = Lister.Select(ImageAreas.DefaultName).ToList(), HorizontalAlignment = HorizontalAlignment.Stretch };
        Nom = new TextBox { Name = nameof(Nom), Text = session.Name };
        // The threshold ranges from 0 to 1, with small steps of 0.01 and large steps of 0.1.
        Seuil = new Slider { Name = nameof(Seuil), Minimum = 0, Maximum = 1, SmallChange = 0.01, LargeChange = 0.1 };
        Trou = new NumberField(nameof(Trou), 0, 1_000_000, 10, 0, "m²", 150) { Value = session.Options.MinPatchM2 };
        Surface = new NumberField(nameof(Surface), 0, 1_000_000, 10, 0, "m²", 150) { Value = session.Options.MaxHoleM2 };
        // Math.Max turns a negative SimplifyM into 0, the lower bound of the field's 0 to 100 m
        // range.
        Lissage = new NumberField(nameof(Lissage), 0, 100, 0.1, 1, "m", 150) { Value = Math.Max(0, session.Options.SimplifyM) };
        Réssumé = new TextBlock { Name = nameof(Réssumé), TextWrapping = Avalonia.Media.TextWrapping.Wrap };

        // The fields are written before the handlers are attached, so filling them starts no trace.
        Liste.SelectedIndex = Array.IndexOf(Lister, session.Options.Kind);
        // A null Threshold means automatic: the box is checked, and the slider is disabled and
        // parked at 0.5 only so that it has a value to show.
        IM_Auto.IsChecked = session.Options.Threshold is null;
        Seuil.IsEnabled = session.Options.Threshold is not null;
        Seuil.Value = session.Options.Threshold ?? 0.5;
        IM_SmoothFine.IsChecked = session.Options.Smooth;
        IM_StayHatch.IsChecked = session.Hatch;

        Liste.SelectionChanged += OnListeSelectionChanged;
        Nom.TextChanged += OnNomTextChanged;
        Seuil.ValueChanged += OnSeuilValueChanged;
        IM_Auto.IsCheckedChanged += OnAutoChanged;
        IM_Add.IsCheckedChanged += OnDrawingPickChecked;
        IM_Subtract.IsCheckedChanged += OnErasePickChecked;
        Trou.ValueChanged += OnCleanupChanged;
        Surface.ValueChanged += OnRidingChanged;
        Lissage.ValueChanged += OnFinishingChanged;
        IM_SmoothFine.IsCheckedChanged += OnRepasserChanged;
        IM_StayHatch.IsCheckedChanged += OnHatchChecked;
        Accepter.Click += OnConfirmClick;
        var recapture = new Button { Name = "IM_Recapture", Content = Recommencer };
        recapture.Click += OnRecaptureClick;
        var annuler = new Button { Name = "IM_Cancel", Content = Annuler, IsCancel = true };
        annuler.Click += OnCancelClick;
        Closing += OnClosing;

        var réglages = new StackPanel
        {
            Spacing = 6,
            Width = 300,
            Margin = new Thickness(10, 0, 0, 0),
            Children =
            {
                PageSetupWindow.Row(Genre, Liste),
                PageSetupWindow.Row(NomLabel, Nom),
                PageSetupWindow.Row(SeuilLabel, Seuil),
                IM_Auto,
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Children = { IM_Add, IM_Subtract, recapture } },
                PageSetupWindow.Row(TrouLabel, Trou),
                PageSetupWindow.Row(SurfaceLabel, Surface),
                PageSetupWindow.Row(LissageLabel, Lissage),
                IM_SmoothFine,
                IM_StayHatch,
                Réssumé,
            },
        };
        var boutons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 10, 0, 0), Children = { Accepter, annuler } };
        var corps = new DockPanel { Margin = new Thickness(12) };
        // A DockPanel gives the remaining space to its last child, so the order of adding matters.
        // The buttons take the full bottom strip first, the settings take the right side of what
        // is left, and the preview, added last, fills the rest.
        DockPanel.SetDock(boutons, Dock.Bottom);
        DockPanel.SetDock(réglages, Dock.Right);
        corps.Children.Add(boutons);
        corps.Children.Add(réglages);
        corps.Children.Add(Prévisualiser);
        Content = corps;

        // The first trace starts at once, so a window driven without being shown (a test hook)
        // traces too.
        Demander();
    }
}
