/*
 * Builds a fixed-width, non-resizable crash window from a CrashReport. The heading's wording
 * depends on whether the window is shown after a restart. The body is assembled from the report's
 * summary, its recovery files and a fatal or non-fatal note, and a row of three buttons sits below
 * it. Copying puts the report's Details on the clipboard and records that in Copied. Opening the
 * log folder goes through the static, replaceable OpenLogsFolder delegate, which creates the
 * folder before asking the shell to open it and logs a warning when that fails.
 */
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using JalteTia.App.Controls;
using JalteTia.App.Services;

namespace JalteTia.App.Dialogs
{
    /// <summary>
    /// Shown after an unhandled exception (or on the next start after a crash). Lets the user see
    /// what happened, copy the details for a bug report, open the log folder, or close.
    /// </summary>
    public sealed class CrashDialog : UmbrellaWindow
    {
        /// <summary>
        /// Kept so the copy handler and the Report property read the same report the body text was
        /// built from.
        /// </summary>
        private readonly CrashReport _report;
        private bool _copied;

        public CrashDialog(CrashReport report, bool afterRestart = false)
        {
            _report = report;
            Title = "JalteTia 問題報告";
            Width = 560;
            // Only the height follows the content; the width stays at 560, so the wrapped body
            // text reflows to that width.
            SizeToContent = SizeToContent.Height;
            CanResize = false;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            var heading = new TextBlock
            {
                Name = "heading",
                Text = afterRestart ? "前回のセッションでアプリが終了しました" : "予期せぬエラーが発生しました",
                FontSize = 15,
                FontWeight = FontWeight.SemiBold,
                TextWrapping = TextWrapping.Wrap,
            };

            // Three parts are joined in order: the summary and a blank line, then a recovery line,
            // then a closing sentence. The recovery line lists each recovery file's Drawing joined
            // by commas, or gives a fixed note when the list is empty. For example, two files with
            // drawings a and b give "a, b". After a restart the closing sentence is empty;
            // otherwise Fatal chooses between advice to restart and advice to continue.
            var body = new TextBlock
            {
                Name = "body",
                TextWrapping = TextWrapping.Wrap,
                Text = report.Summary
                     + "\n\n"
                     + (report.RecoveryFiles.Count > 0
                        ? "未保存の図面は次の場所に退避しました: " + string.Join(", ", report.RecoveryFiles.Select(d => d.Drawing)) + "\n"
                        : "未保存の図面は OneDrive 配下に自動退避しています。\n")
                     + (afterRestart ? string.Empty :
                        report.Fatal
                            ? "図面の復元はアプリを再起動してから行ってください（編集パイプラインは壊れています）。"
                            : "「続行」で作業に戻れます。保存を試みましたが、結果が気になる場合は Excel/PDF のエクスポートで確認してください。"),
            };

            var reopen = new Button { Name = "reopen", Content = "最後の図面を開く", MinWidth = 120 };
            reopen.Click += (_, _) => OpenLogsFolder();

            var copy = new Button { Name = "copy", Content = "詳細をコピー", MinWidth = 120 };
            copy.Click += async (_, _) =>
            {
                // Clipboard can be null; then nothing is copied and Copied stays false.
                var cb = Clipboard;
                if (cb != null) { await cb.SetTextAsync(_report.Details); _copied = true; }
            };

            // Being both the default and the cancel button, it closes the dialog on Enter as well
            // as Escape.
            var close = new Button { Name = "close", Content = Strings.OK, MinWidth = 80, IsDefault = true, IsCancel = true };
            close.Classes.Add("primary");
            close.Click += (_, _) => Close();

            Content = new StackPanel
            {
                Margin = new Thickness(16),
                Spacing = 12,
                Children =
                {
                    heading,
                    body,
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        HorizontalAlignment = HorizontalAlignment.Right,
                        Spacing = 8,
                        Children = { copy, reopen, close }
                    }
                }
            };
        }

        public CrashReport Report => _report;
        public bool Copied { get => _copied; private set => _copied = value; }

        /// <summary>Injectable for tests — opens the log folder in the OS file manager.</summary>
        public static Action OpenLogsFolder { get; set; } = () =>
        {
            try
            {
                // Creating the folder first means the shell is not asked to open a path that does
                // not exist yet; CreateDirectory leaves an existing folder as it is.
                Directory.CreateDirectory(AppLog.Directory);
                // UseShellExecute lets the OS open a directory path in its file manager; the
                // returned Process, if any, is disposed at once because nothing here tracks it.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = AppLog.Directory,
                    UseShellExecute = true,
                })?.Dispose();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or Win32Exception or InvalidOperationException)
            {
                // Only the four filtered exception kinds reach this point, so a failure to open
                // the folder is logged and the dialog stays usable; any other exception
                // propagates.
                AppLog.Warn("ログフォルダを開けませんでした — " + ex.Message);
            }
        };
    }
}
