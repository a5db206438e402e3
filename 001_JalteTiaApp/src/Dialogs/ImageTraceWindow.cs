namespace JalteTia.App.Dialogs;

using System;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;

using JalteTia.App.Controls;
using JalteTia.Assistant.Engineering.Imagery;

using NetTopologySuite.Geometries;

using static JalteTia.App.Dialogs.ImageTraceStrings;

using Geometry = NetTopologySuite.Geometries.Geometry;
using Point = Avalonia.Point;

/// <summary>A modal window that traces an area out of an image and traces it again whenever
/// a setting changes.</summary>
public sealed partial class ImageTraceWindow : UmbrellaWindow
{
    /// <summary>The culture the threshold is shown in.</summary>
    private static readonly CultureInfo Inv = CultureInfo.GetCultureInfo(frFR);

    /// <summary>The trace kinds in the order of the list's rows.</summary>
    private static readonly TraceKind[] Lister =
    [
        TraceKind.Vegetation, TraceKind.Soil, TraceKind.Water, TraceKind.Color,
    ];

    private readonly TracePreview Prévisualiser;

    private readonly ComboBox Liste;

    private readonly TextBox Nom;

    private readonly Slider Seuil;

    private readonly NumberField Trou;

    private readonly NumberField Surface;

    private readonly NumberField Lissage;

    private readonly TextBlock Réssumé;

    /// <summary>Set by every change, drained by the single worker task.</summary>
    private bool Recalculer;

    /// <summary>True while the worker task runs.</summary>
    private bool Travaillant;

    /// <summary>Set once the window is closing; the worker starts no further trace.</summary>
    private bool Fermeture;

    /// <summary>Cancels the trace in flight; cancelled on each new change and on close.</summary>
    private CancellationTokenSource? Interrompre;

    /// <summary>Counts the changes, so a finished trace can tell whether it is still current.</summary>
    private int Sequence;

    /// <summary>True while a trace is in flight.</summary>
    private bool Domaine;

    /// <summary>Set while the controls are written from code, so their change handlers stay quiet.</summary>
    private bool Remonté;

    /// <summary>Set once the user has typed a name; the kind then no longer replaces it.</summary>
    private bool Raccrocher;

    internal ImageTraceSession Session { get; }

    /// <summary>Waits until no trace is pending or running.</summary>
    internal async Task Attendre()
    {
        // Polls every 10 ms rather than awaiting the worker task, so it also waits out a change
        // queued while the last trace finishes; it returns only when all three flags are false at
        // one check.
        while (Recalculer || Domaine || Travaillant)
        {
            await Task.Delay(10);
        }
    }

    /// <summary>Selects one of the four kinds in the list and applies it.</summary>
    internal void Choisir(TraceKind genre)
    {
        // Remonté silences OnListeSelectionChanged, so the kind is applied once, by the call
        // below, not twice.
        Remonté = true;
        Liste.SelectedIndex = Array.IndexOf(Lister, genre);
        Remonté = false;
        AppliquerGenre(genre);
    }

    /// <summary>Sets a fixed threshold, or the automatic one when <paramref name="valeur"/> is null,
    /// writing the slider back.</summary>
    internal void DéfinirSeuil(double? valeur)
    {
        Remonté = true;
        IM_Auto.IsChecked = valeur is null;
        Seuil.IsEnabled = valeur is not null;
        // The slider only moves for a fixed threshold and is held to 0..1; the automatic case
        // leaves its last position.
        if (valeur is double v) Seuil.Value = Math.Clamp(v, 0, 1);
        Remonté = false;
        // Options is replaced with a copy, never mutated, so a trace already reading the old
        // options keeps a consistent set.
        Session.Options = Session.Options with { Threshold = valeur };
        Demander();
    }

    /// <summary>Adds a sample at the picked image point, inside or outside the area.</summary>
    internal void Échantillonner(double abscisse, double ordonnée, bool trait)
    {
        Session.AddSample(abscisse, ordonnée, trait);
        Demander();
    }

    private void AppliquerGenre(TraceKind genre)
    {
        Session.Options = Session.Options with { Kind = genre };
        // Once the user has typed a name, changing the kind keeps it; until then each kind writes
        // its default name.
        if (!Raccrocher)
        {
            // Remonté keeps OnNomTextChanged from treating this code-written name as a user edit
            // and setting Raccrocher.
            Remonté = true;
            Session.Name = ImageAreas.DefaultName(genre);
            Nom.Text = Session.Name;
            Remonté = false;
        }

        Demander();
    }

    private static void Exclure(ToggleButton monté, ToggleButton descendu)
    {
        // Only the second button is ever cleared, so the one just checked wins and at most one
        // pick mode stays on.
        if (monté.IsChecked == true && descendu.IsChecked == true) descendu.IsChecked = false;
    }

    private void Modifier(Action quoi)
    {
        // Changes written from code are dropped here, so filling the fields never starts a trace.
        if (Remonté) return;
        quoi();
        Demander();
    }

    /// <summary>Single flight, coalesced: the one pending worker reads the current state when its
    /// turn comes, so a burst of changes collapses to the last value.</summary>
    private void Demander()
    {
        // Bumping the count makes any trace already running stale, so its result never reaches the
        // summary or Accept.
        Sequence++;
        Interrompre?.Cancel();
        // Accept stays off until a current trace finishes with a non-empty area.
        Accepter.IsEnabled = false;
        Réssumé.Text = Projection;
        Prévisualiser.InvalidateVisual();
        Recalculer = true;
        // Only one worker ever runs; while one does, the flag set above is enough for it to pick
        // up this change.
        if (!Travaillant) _ = Remettre();
    }

    /// <summary>The single worker: lets a burst of changes settle, waits for the trace in flight,
    /// then traces at the latest settings until no change is pending.</summary>
    private async Task Remettre()
    {
        Travaillant = true;
        try
        {
            try
            {
                // The flag is cleared before the pause, so a change arriving during the pause or
                // the trace sets it again and the loop runs once more.
                while (Recalculer && !Fermeture)
                {
                    Recalculer = false;
                    // A 250 ms settle: while changes keep arriving inside that gap, no trace
                    // starts, so a slider drag traces once at its final value.
                    await Task.Delay(250);
                    if (Recalculer) continue;

                    // Waits for the cancelled trace to leave its finally block, so two traces
                    // never run against the session at once.
                    while (Domaine)
                    {
                        await Task.Delay(10);
                    }

                    if (Recalculer || Fermeture) continue;
                    // Passes the count taken now; Retracer compares it with the live count when
                    // done to tell if it was overtaken.
                    await Retracer(Sequence);
                }
            }
            catch (Exception échec)
            {
                // Any failure ends the worker; the next change starts a fresh one, since
                // Travaillant is cleared below.
                Réssumé.Text = échec.Message;
            }
        }
        finally
        {
            Travaillant = false;
        }
    }

    private void OnListeSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // SelectedIndex is -1 when the list has no selection; that case is skipped so Lister is
        // never indexed out of range.
        if (!Remonté && Liste.SelectedIndex >= 0) AppliquerGenre(Lister[Liste.SelectedIndex]);
    }

    private void OnNomTextChanged(object? sender, TextChangedEventArgs e)
    {
        if (Remonté) return;
        Raccrocher = true;
        // A name edit changes no trace option, so it does not call Demander.
        Session.Name = Nom.Text ?? string.Empty;
    }

    private void OnSeuilValueChanged(object? sender, RangeBaseValueChangedEventArgs e)
    {
        if (!Remonté && IM_Auto.IsChecked != true) DéfinirSeuil(Seuil.Value);
    }

    private void OnAutoChanged(object? sender, RoutedEventArgs e)
    {
        if (Remonté) return;
        // Leaving auto starts from the last computed Otsu threshold, or 0.5 when no trace has
        // finished yet.
        DéfinirSeuil(IM_Auto.IsChecked == true ? null : Session.Result?.Otsu ?? 0.5);
    }

    private void OnDrawingPick(double x, double y)
    {
        if (IM_Add.IsChecked == true)
        {
            Échantillonner(x, y, true);
        }
        else if (IM_Subtract.IsChecked == true)
        {
            Échantillonner(x, y, false);
        }
    }

    private void OnDrawingPickChecked(object? sender, RoutedEventArgs e) => Exclure(IM_Add, IM_Subtract);
    private void OnErasePickChecked(object? sender, RoutedEventArgs e) => Exclure(IM_Subtract, IM_Add);

    private void OnRecaptureClick(object? sender, RoutedEventArgs e)
    {
        Session.ClearSamples();
        Demander();
    }

    private void OnCleanupChanged(object? sender, double value)
    {
        Modifier(new Action(OnNettoyageChanged));
    }

    private void OnNettoyageChanged()
    {
        Session.Options = Session.Options with { MinPatchM2 = Trou.Value };
    }

    private void OnRidingChanged(object? sender, double value)
    {
        Modifier(new Action(OnSurfaceChanged));
    }

    private void OnSurfaceChanged()
    {
        Session.Options = Session.Options with { MaxHoleM2 = Surface.Value };
    }

    private void OnFinishingChanged(object? sender, double value)
    {
        Modifier(new Action(OnLissageChanged));
    }

    private void OnLissageChanged()
    {
        // A smoothing of zero or less is passed as -1 rather than as the field's value.
        Session.Options = Session.Options with { SimplifyM = Lissage.Value <= 0 ? -1 : Lissage.Value };
    }

    private void OnRepasserChanged(object? sender, RoutedEventArgs e)
    {
        Modifier(new Action(OnRachevéChanged));
    }

    private void OnRachevéChanged()
    {
        Session.Options = Session.Options with { Smooth = IM_SmoothFine.IsChecked == true };
    }

    private void OnHatchChecked(object? sender, RoutedEventArgs e)
    {
        // Hatching is stored on the session without a new trace.
        if (!Remonté) Session.Hatch = IM_StayHatch.IsChecked == true;
    }

    private void OnConfirmClick(object? sender, RoutedEventArgs e) => Close(true);
    private void OnCancelClick(object? sender, RoutedEventArgs e) => Close(false);

    /// <summary>Stops the trace in flight and keeps the worker from starting another.</summary>
    private void OnClosing(object? sender, EventArgs e)
    {
        // Set before cancelling, so a worker that wakes after the cancel sees it and starts no
        // further trace.
        Fermeture = true;
        Interrompre?.Cancel();
    }

    /// <summary>The image with the traced area, the limit and the samples drawn over it.</summary>
    private sealed class TracePreview : Control
    {
        private readonly ImageTraceSession Session;

        private readonly Bitmap Bitmap;

        public TracePreview(ImageTraceSession session)
        {
            Session = session;
            // The raster is turned into a PNG once, here, and decoded into the bitmap used for
            // every render.
            using (MemoryStream flux = new(session.Raster.ToPng()))
            {
                Bitmap = new Bitmap(flux);
                ClipToBounds = true;
                Cursor = new Cursor(StandardCursorType.Cross);
                Focusable = false;
            }
        }

        /// <summary>Raised with the click's image-pixel coordinates.</summary>
        public event Action<double, double>? Picked;

        /// <summary>The image at its own aspect, centred inside the bounds.</summary>
        private (double Ech, double Dx, double Dy) Cadrer()
        {
            int largeur = Session.Raster.Width;
            int hauteur = Session.Raster.Height;
            // The smaller of the two ratios fits the whole image; e.g. a 400×200 image in 360×300
            // bounds gives 0.9, 360×180 drawn, with 60 px above and below.
            double échelle = Math.Min(Bounds.Width / largeur, Bounds.Height / hauteur);
            // Zero-size bounds, before layout, would give 0 or NaN; 1 keeps the divisions in the
            // pick handler finite.
            if (double.IsNaN(échelle) || échelle <= 0) échelle = 1;
            return (échelle, (Bounds.Width - (largeur * échelle)) / 2, (Bounds.Height - (hauteur * échelle)) / 2);
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            // Under an unbounded parent the control asks for 360×300 instead of infinity.
            return new(double.IsInfinity(availableSize.Width) ? 360 : availableSize.Width,
                       double.IsInfinity(availableSize.Height) ? 300 : availableSize.Height);
        }

        protected override void OnPointerPressed(PointerPressedEventArgs e)
        {
            base.OnPointerPressed(e);
            if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
            (double échelle, double dx, double dy) = Cadrer();
            Point p = e.GetPosition(this);
            // Inverts the framing in Cadrer: removes the centring offset, then the scale, giving
            // image pixels.
            double abscisse = (p.X - dx) / échelle;
            double ordonnée = (p.Y - dy) / échelle;
            // Clicks in the letterbox bands fall outside the image and are neither raised nor
            // marked handled.
            if (abscisse >= 0 && ordonnée >= 0 && abscisse <= Session.Raster.Width && ordonnée <= Session.Raster.Height)
            {
                Picked?.Invoke(abscisse, ordonnée);
                e.Handled = true;
            }
        }

        public override void Render(DrawingContext context)
        {
            (double échelle, double dx, double dy) = Cadrer();
            double largeur = Session.Raster.Width * échelle;
            double hauteur = Session.Raster.Height * échelle;
            context.DrawImage(Bitmap, new Rect(0, 0, Bitmap.PixelSize.Width, Bitmap.PixelSize.Height), new Rect(dx, dy, largeur, hauteur));
            RasterGrid grille = Session.Raster.Grid;
            using DrawingContext.PushedState transform = context.PushTransform(Matrix.CreateTranslation(dx, dy));
            IBrush rouge = Ressource(Croisière, Colors.Red);
            IBrush jaune = Ressource(Prudence, Colors.Yellow);
            IBrush vert = Ressource(Custodial, Colors.LimeGreen);
            TraceResult? résultat = Session.Result;
            if (résultat is not null && !résultat.Area.IsEmpty)
            {
                // The fill is the yellow at 35 % opacity and the outline is full; a non-solid
                // theme brush is used as is for both.
                IBrush semi = jaune is ISolidColorBrush solide
                    ? new SolidColorBrush(solide.Color, 0.35)
                    : jaune;
                context.DrawGeometry(semi, new Pen(jaune, 1.5), Géométrie(résultat.Area, grille, échelle));
            }
            context.DrawGeometry(null, new Pen(rouge, 1.5), Géométrie(Session.Limit, grille, échelle));
            foreach (TraceSample plante in Session.Options.Samples)
            {
                (double affX, double affY) = grille.ToPixel(plante.Point);
                context.DrawEllipse(
                    plante.Inside ? vert : rouge,
                    new Pen(Brushes.White, 1),
                    new Point(affX * échelle, affY * échelle),
                    4, 4);
            }
        }

        /// <summary>The geometry in pixel space: ring by ring, each closed.</summary>
        private static StreamGeometry Géométrie(Geometry géométrie, RasterGrid grille, double échelle)
        {
            StreamGeometry forme = new();
            using StreamGeometryContext trace = forme.Open();
            // Even-odd makes each interior ring cut a hole in the fill drawn from its exterior
            // ring.
            trace.SetFillRule(FillRule.EvenOdd);
            for (int rang = 0; rang < géométrie.NumGeometries; rang++)
            {
                // Non-polygon parts are skipped; only polygon rings are drawn.
                if (géométrie.GetGeometryN(rang) is not Polygon polygone) continue;
                Tracer(polygone.ExteriorRing, grille, échelle, trace);
                foreach (LineString trou in polygone.InteriorRings)
                {
                    Tracer(trou, grille, échelle, trace);
                }
            }

            return forme;
        }

        /// <summary>Reads the theme's own brush first; the colour given is the fallback.</summary>
        private IBrush Ressource(string clef, Color repli)
        {
            return this.TryFindResource(clef, ActualThemeVariant, out object? trouvé)
                && trouvé is IBrush brosse
                ? brosse
                : new SolidColorBrush(repli);
        }

        internal static void Tracer(LineString ligne, RasterGrid grille, double échelle, StreamGeometryContext trace)
        {
            bool premier = true;
            foreach (Coordinate point in ligne.Coordinates)
            {
                // The plane is drawn with row 0 at the top; the grid is N-up—hence the flip.
                Point point2 = new(
                    (point.X - grille.MinX) / grille.PixelSize * échelle,
                    (grille.MaxY - point.Y) / grille.PixelSize * échelle);
                if (premier)
                {
                    trace.BeginFigure(point2, true);
                    premier = false;
                }
                else
                {
                    trace.LineTo(point2);
                }
            }

            // An empty ring never began a figure, so nothing is closed.
            if (!premier) trace.EndFigure(true);
        }
    }
}
