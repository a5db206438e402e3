using System;
using JalteTia.Assistant.Engineering;
using JalteTia.App.Dialogs;

namespace JalteTia.App;

public partial class MainWindow
{
    // Collects the error of file commands run on the assistant's behalf instead of
    // showing it; disposing restores the scope that was current before.
    internal sealed class QuietScope : IDisposable
    {
        private MainWindow window;
        private QuietScope outer;

        public QuietScope(MainWindow window, QuietScope outer)
        {
            this.window = window;
            this.outer = outer;
        }

        public string Error { get; set; }

        public void Dispose()
        {
            // Only the current scope unwinds; if a nested scope was begun after this one and is
            // still open, disposing this one leaves it in place.
            if (window._quietScope == this)
            {
                window._quietScope = outer;
            }
        }
    }

    private sealed class ReturnView
    {
        /// <summary>
        /// Null means there is no view to return to; the tuple holds the world point and zoom ratio
        /// to restore.
        /// </summary>
        public (double WorldX, double WorldY, double ZoomRatio)? View { get; set; }
    }

    public sealed record BusyRecord(string Title, TimeSpan Elapsed, bool Shown);

    // Forwards work progress to a busy window.
    private sealed class InlineProgress : IProgress<WorkProgress>
    {
        private BusyWindow busyWindow;

        public InlineProgress(BusyWindow busyWindow)
        {
            this.busyWindow = busyWindow;
        }

        /// <summary>
        /// Each report is passed straight to the busy window on the calling thread, with no
        /// marshalling or buffering.
        /// </summary>
        public void Report(WorkProgress value)
        {
            busyWindow.Report(value);
        }
    }

    private sealed partial record Tool(string Icon, string Command, string Tip);
}
