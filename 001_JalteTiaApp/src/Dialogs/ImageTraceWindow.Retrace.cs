namespace JalteTia.App.Dialogs;

using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;

using JalteTia.Assistant.Engineering.Imagery;

using static JalteTia.App.Dialogs.ImageTraceStrings;

public sealed partial class ImageTraceWindow
{
    /// <summary>Traces once at the current settings; the summary and Accept are only updated
    /// while no newer change has arrived since <paramref name="source"/>.</summary>
    private async Task Retracer(int source)
    {
        // Set before any await, so the worker's wait for Domaine and Attendre both see this trace
        // as in flight.
        Domaine = true;
        CancellationTokenSource sceau = new();
        // The previous source is disposed only after it was cancelled in Demander; this one is
        // cancelled on the next change or on close.
        Interrompre?.Dispose();
        Interrompre = sceau;
        Réssumé.Text = Projection;
        try
        {
            TraceResult résultat = await Session.TraceAsync(sceau.Token);
            // A newer change has bumped Sequence; its own trace will write the summary, so this
            // result is dropped.
            if (source != Sequence) return;

            (double hectares, bool version) = Session.Area;
            Réssumé.Text = string.Format(
                CultureInfo.CurrentCulture, MesuréCaption,
                ImageAreas.FormatHa(hectares),
                version ? Révisé : string.Empty,
                résultat.Parts,
                résultat.Threshold.ToString("0.00", Inv),
                résultat.Method);
            // An empty traced area cannot be accepted.
            Accepter.IsEnabled = !résultat.Area.IsEmpty;
        }
        catch (OperationCanceledException)
        {
            // Cancelled by a newer change or by closing the window.
        }
        catch (Exception échec)
        {
            // A failure from an overtaken trace is ignored, so it does not overwrite the summary
            // of a newer one.
            if (source == Sequence)
            {
                Réssumé.Text = échec.Message;
                Accepter.IsEnabled = false;
            }
        }
        finally
        {
            // Cleared on every exit, including cancellation, so the worker's wait loop ends.
            Domaine = false;
            Prévisualiser.InvalidateVisual();
        }
    }
}
