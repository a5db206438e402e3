/*
 * Shows a ClosePlan for confirmation before a project is closed, then replaces that listing with
 * the CloseResult once the owner-supplied Run delegate succeeds. The constructor builds the
 * buttons and a docked layout, renders the plan into a scrolling stack panel, and sends Close
 * clicks to RunAsync. RunAsync disables both buttons while Run is awaited. A caught IO, access or
 * invalid-operation error shows a message and re-enables the buttons, and a non-null result
 * switches to the finished view. Run, GoTo and OpenFolder are hooks set by the owner, and
 * OpenFolder falls back to launching the folder through the shell.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Media;
using JalteTia.App.Controls;
using JalteTia.Assistant.Engineering;

namespace JalteTia.App.Dialogs
{
    /// <summary>
    /// Project Close Plan confirmation (CLOSEDRAWING00002).
    /// Shows what will move/stay/conflict and gates copy-verify-delete.
    /// </summary>
    public sealed class CloseProjectWindow : UmbrellaWindow
    {
        /// <summary>
        /// Shared content area: RenderPlan and ShowFinished clear and refill it, and RunAsync
        /// prepends error messages to it.
        /// </summary>
        private readonly StackPanel _body;
        private readonly ClosePlan _plan;

        public CloseProjectWindow(ClosePlan plan)
        {
            _plan = plan;
            Name = "CloseProjectWindow";
            Title = "Close Project";
            Width = 620;
            MaxHeight = 760;
            SizeToContent = SizeToContent.Height;
            ShowInTaskbar = false;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            _body = new StackPanel { Name = "CloseProjectBody", Spacing = 8 };
            // Starts disabled when the plan cannot close; RunAsync repeats the CanClose check, so
            // a direct call is also refused.
            CloseButton = new Button
            {
                Name = "CloseConfirmButton",
                Content = "Close Project",
                Classes = { "accent" },
                MinWidth = 120,
                IsDefault = true,
                IsEnabled = plan.CanClose
            };
            CancelButton = new Button
            {
                Name = "CloseCancelButton",
                Content = "Cancel",
                MinWidth = 90,
                IsCancel = true,
                Margin = new Thickness(8, 0, 0, 0)
            };
            OpenFolderButton = new Button
            {
                Name = "OpenFolderButton",
                Content = "Open target folder",
                MinWidth = 110,
                IsVisible = false
            };

            // The Close button starts the run, while Cancel just closes the window without calling
            // Run.
            CloseButton.Click += async (_, _) => await RunAsync();
            CancelButton.Click += (_, _) => Close();
            // Uses the owner's OpenFolder hook if set, otherwise the shell launcher. The target is
            // the result root after a finished run and the plan root before that.
            OpenFolderButton.Click += (_, _) =>
                (OpenFolder ?? OpenFolderInExplorer)(Result?.Root ?? plan.Root);

            // Fills _body before it is placed into the ScrollViewer below.
            RenderPlan();

            var layout = new DockPanel { Margin = new Thickness(16) };
            // The button row is added first and docked to the bottom, so the ScrollViewer, added
            // last, fills the remaining height of the DockPanel.
            layout.Children.Add(Dock(new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 12, 0, 0),
                Children = { OpenFolderButton, Space(CloseButton), CancelButton }
            }, Avalonia.Controls.Dock.Bottom));
            // Horizontal scrolling is disabled so wrapping text blocks wrap at the window width
            // instead of growing sideways.
            layout.Children.Add(new ScrollViewer
            {
                Content = _body,
                HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled
            });
            Content = layout;
        }

        public ClosePlan Plan => _plan;

        /// <summary>The run action.</summary>
        public Func<Task<CloseResult>>? Run { get; set; }

        /// <summary>Jumps to a warning source.</summary>
        public Action<DocWarning>? GoTo { get; set; }

        /// <summary>Opens the folder.</summary>
        public Action<string>? OpenFolder { get; set; }

        public Button CloseButton { get; }
        public Button CancelButton { get; }
        public Button OpenFolderButton { get; }
        public CloseResult? Result { get; private set; }

        /// <summary>
        /// Runs the close through the Run hook and updates the dialog with the outcome; returns
        /// without doing anything when the plan cannot close or no hook is set.
        /// </summary>
        public async Task RunAsync()
        {
            if (!Plan.CanClose || Run == null)
                return;
            // Both buttons stay disabled while Run is pending, so neither a second run nor Cancel
            // can act mid-operation.
            CloseButton.IsEnabled = false;
            CancelButton.IsEnabled = false;
            try
            {
                Result = await Run();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
            {
                // The error is inserted at the top, above the plan. Each failed attempt adds
                // another message, and the plan stays below so the user can retry.
                _body.Children.Insert(0, MakeText("ContentDialogTitle", "Cannot close this project: " + ex.Message, true));
                CloseButton.IsEnabled = true;
                CancelButton.IsEnabled = true;
                return;
            }
            // A null result counts as not finished: the plan view stays and the buttons are usable
            // again.
            if (Result != null)
                ShowFinished(Result);
            else
            {
                CloseButton.IsEnabled = true;
                CancelButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Rebuilds the plan view: target root, problems, pieces to move grouped by folder, notes,
        /// and one button per document-check warning.
        /// </summary>
        private void RenderPlan()
        {
            _body.Children.Clear();
            _body.Children.Add(MakeHeading("ProjectTitle", "Close project"));
            _body.Children.Add(new TextBlock
            {
                Name = "Root",
                Text = "Target: " + Plan.Root,
                TextWrapping = TextWrapping.Wrap
            });

            foreach (var problem in Plan.Problems)
                _body.Children.Add(MakeText("Problem", problem, warning: true));

            _body.Children.Add(MakeSection("Will move:"));
            // Groups keep the order in which each folder first appears. For example, pieces in
            // folders A, B, A give an A header with two files, then a B header with one.
            foreach (var group in Plan.Pieces.GroupBy(p => p.Folder))
            {
                _body.Children.Add(new TextBlock { Text = group.Key + ":", FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 4, 0, 0) });
                foreach (var piece in group)
                    _body.Children.Add(new TextBlock { Text = "    " + piece.File, TextWrapping = TextWrapping.Wrap, Classes = { "SecondaryText" } });
            }

            foreach (var note in Plan.Notes)
                _body.Children.Add(MakeText("Note", note, warning: false));

            _body.Children.Add(MakeSection(Plan.Warnings.Count == 0
                ? "Document check: no problems"
                : $"{Plan.Warnings.Count} problem(s) found by the document check"));
            var index = 0;
            foreach (var warning in Plan.Warnings)
            {
                // The click handler below captures this warning so GoTo receives the one that was
                // clicked.
                var target = warning;
                // Buttons are named WarningGoTo0, WarningGoTo1 and so on in warning order. A
                // warning whose Target has no characters gets a disabled button.
                var warningButton = new Button
                {
                    Name = "WarningGoTo" + index++,
                    Content = new TextBlock { Text = "⚠ " + warning.Text, TextWrapping = TextWrapping.Wrap },
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    HorizontalContentAlignment = HorizontalAlignment.Left,
                    IsEnabled = warning.Target.Length > 0,
                    Classes = { "link" },
                };
                warningButton.Bind(TemplatedControl.ForegroundProperty, warningButton.GetResourceObservable("SecondaryTextBrush"));
                warningButton.Click += (_, _) =>
                {
                    // The dialog closes first, then GoTo navigates to the warning's source.
                    Close();
                    GoTo?.Invoke(target);
                };
                _body.Children.Add(warningButton);
            }
        }

        /// <summary>
        /// Replaces the plan view with the summary, written files and notes, and turns the button
        /// row into Open folder plus OK.
        /// </summary>
        private void ShowFinished(CloseResult result)
        {
            _body.Children.Clear();
            _body.Children.Add(MakeHeading("ProjectFinished", "Project closed"));
            _body.Children.Add(new TextBlock
            {
                Name = "Summary",
                Text = ProjectClose.Summary(result),
                TextWrapping = TextWrapping.Wrap
            });
            // Written files are grouped by the name of their immediate parent folder; for example
            // ".../Drawings/a.pdf" goes under "Drawings". A path with no parent name falls under
            // an empty key.
            foreach (var group in result.Written.GroupBy(file => Path.GetFileName(Path.GetDirectoryName(file)) ?? string.Empty))
            {
                _body.Children.Add(new TextBlock { Text = group.Key + ":", FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 4, 0, 0) });
                foreach (var file in group)
                    _body.Children.Add(new TextBlock { Text = "    " + Path.GetFileName(file), TextWrapping = TextWrapping.Wrap, Classes = { "SecondaryText" } });
            }
            foreach (var note in result.Notes)
                _body.Children.Add(MakeText("Note", note, warning: false));
            // Close is hidden so the run cannot start again. Cancel, relabelled OK, only closes
            // the window.
            OpenFolderButton.IsVisible = true;
            CloseButton.IsVisible = false;
            CancelButton.Content = "OK";
            CancelButton.IsEnabled = true;
        }

        private static void OpenFolderInExplorer(string path)
        {
            // A folder that does not exist is ignored silently.
            if (!Directory.Exists(path))
                return;
            // Shell execution lets the operating system open the directory in its default file
            // browser. The returned process handle is disposed straight away.
            var startInfo = new ProcessStartInfo(path) { UseShellExecute = true };
            Process.Start(startInfo)?.Dispose();
        }

        private static TextBlock MakeHeading(string name, string text)
        {
            var heading = new TextBlock { Name = name, Text = text, FontWeight = FontWeight.SemiBold };
            // The font size comes from the CardTitleSize resource rather than a fixed value.
            heading.Bind(TextBlock.FontSizeProperty, heading.GetResourceObservable("CardTitleSize"));
            return heading;
        }

        private static TextBlock MakeSection(string text)
        {
            var section = new TextBlock { Text = text, FontWeight = FontWeight.SemiBold };
            section.Margin = new Thickness(0, 8, 0, 0);
            section.TextWrapping = TextWrapping.Wrap;
            return section;
        }

        private static TextBlock MakeText(string name, string text, bool warning)
        {
            var block = new TextBlock { Name = name, Text = text, TextWrapping = TextWrapping.Wrap };
            // Warnings use the DangerBrush resource and other text uses SecondaryTextBrush.
            block.Bind(TemplatedControl.ForegroundProperty,
                       block.GetResourceObservable(warning ? "DangerBrush" : "SecondaryTextBrush"));
            return block;
        }

        /// <summary>
        /// Adds an 8-pixel left margin and returns the same control, so it can be used inline in a
        /// children list.
        /// </summary>
        private static Control Space(Control control)
        {
            control.Margin = new Thickness(8, 0, 0, 0);
            return control;
        }

        /// <summary>
        /// Sets the DockPanel attached dock property and returns the control for inline use.
        /// </summary>
        private static Control Dock(Control control, Avalonia.Controls.Dock dock)
        {
            DockPanel.SetDock(control, dock);
            return control;
        }
    }
}
