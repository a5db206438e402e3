using System.Globalization;
using JalteTia.Interop;
using JalteTia.Rendering;

namespace JalteTia.Editor.Input;

/// <summary>
/// The spatial details of a rendered picture during a form action. The host knows these because it drew the image itself; handlers receive this cookie back on later actions.
/// </summary>
public readonly record struct FormPictureView : IEquatable<FormPictureView>
{
    /// <summary>The upper clamp for a viewing scale. Zooming past this is clamped.</summary>
    public const double MaxZoom = 40.0;

    /// <summary>The unmagnified, unpanned view.</summary>
    public static FormPictureView Fit { get; } = new FormPictureView( 1.0, 0.0, 0.0 );

    public FormPictureView( double Zoom, double PanX, double PanY )
    {
        this.Zoom = Zoom;
        this.PanX = PanX;
        this.PanY = PanY;
    }

    /// <summary>The scale factor of the rendered image relative to fit. <c>1</c> is fit.</summary>
    public double Zoom { get; init; }

    /// <summary>The horizontal offset in CSS pixels from the centred fit position.</summary>
    public double PanX { get; init; }

    /// <summary>The vertical offset in CSS pixels from the centred fit position.</summary>
    public double PanY { get; init; }

    /// <summary>The scale directly reversed from drawing units into screen pixels.</summary>
    public double Scale => Zoom <= 0 ? 1.0 : Zoom;

    /// <summary>True at the unmagnified, unpanned fit state.</summary>
    public bool IsFit => Scale <= 1.0 + 1e-4;

    public void Deconstruct( out double Zoom, out double PanX, out double PanY )
    {
        Zoom = this.Zoom;
        PanX = this.PanX;
        PanY = this.PanY;
    }

    /// <summary>Project a world point through this view into the current canvas box.</summary>
    public (double x, double y) Map( double width, double height, double x, double y )
    {
        // A zoom of zero or below reads as 1, so a default-constructed view maps points unchanged.
        double scale = Scale;
        // Points scale about the canvas centre and then shift by the pan. At Fit a point maps to
        // itself.
        return (width / 2 + PanX + ( x - width / 2 ) * scale,
                height / 2 + PanY + ( y - height / 2 ) * scale);
    }

    /// <summary>Zoom around a point in the current canvas and return the next clamped viewing state.</summary>
    public FormPictureView ZoomAt( double width, double height, double x, double y, double steps )
    {
        // Each step scales by 1.2, so steps 2 gives 1.44 and steps -1 gives about 0.833. Negative
        // steps zoom out, and the result never drops below fit or above MaxZoom.
        double next = Math.Clamp( Scale * Math.Pow( 1.2, steps ), 1.0, MaxZoom );
        // This is the actual change after clamping, not 1.2^steps. At the limit it is 1, so the
        // pan stays put.
        double ratio = next / Scale;
        // Anchor is the screen position of the canvas centre under the current pan. The pointer
        // offset from it is scaled by ratio so the point under the cursor stays fixed.
        double anchorX = width / 2 + PanX;
        double anchorY = height / 2 + PanY;
        // The new pan puts the anchor where the pointer offset, scaled by ratio, lands.
        // Subtracting the half size turns it back into an offset from centre.
        return new FormPictureView( next,
            x - ( x - anchorX ) * ratio - width / 2,
            y - ( y - anchorY ) * ratio - height / 2 ).Clamp( width, height );
    }

    /// <summary>Move the image by a pointer or trackpad delta and clamp the resulting overscroll.</summary>
    public FormPictureView Move( double width, double height, double dx, double dy )
    {
        // Deltas are in screen pixels and are added to the pan as given, without scaling by zoom.
        FormPictureView next = this with { PanX = PanX + dx, PanY = PanY + dy };
        return next.Clamp( width, height );
    }

    /// <summary>Keep panning at no more than half the overflow. Otherwise the view drifts past the drawing.</summary>
    public FormPictureView Clamp( double width, double height )
    {
        // At or below fit there is no overflow to pan into, so any pan is dropped. Zoom also snaps
        // to exactly 1.
        if( IsFit )
        {
            return Fit;
        }

        // At zoom 3 on a 400 wide canvas, the image overflows by 800 pixels, so pan may run from
        // -400 to 400 and no blank edge shows.
        double maxX = ( Scale - 1 ) * width / 2;
        double maxY = ( Scale - 1 ) * height / 2;
        return new FormPictureView( Scale, Math.Clamp( PanX, -maxX, maxX ), Math.Clamp( PanY, -maxY, maxY ) );
    }

    /// <summary>An initial view centred over two drawing points at the given share of free space.</summary>
    public static FormPictureView Around( double width, double height,
        double x0, double y0, double x1, double y1, double share = 0.6, double maxZoom = 12.0 )
    {
        // The span is at least 1 so that coincident points avoid a division by zero and an
        // infinite zoom.
        double spanW = Math.Max( 1.0, Math.Abs( x1 - x0 ) );
        double spanH = Math.Max( 1.0, Math.Abs( y1 - y0 ) );
        // For example, share 0.6 on a 300 by 200 canvas around a span of 50 by 20 gives min(6, 10)
        // * 0.6 = 3.6, clamped to 1 through maxZoom.
        double zoom = Math.Clamp( share * Math.Min( width / spanW, height / spanH ), 1.0, maxZoom );
        double centreX = ( x0 + x1 ) / 2;
        double centreY = ( y0 + y1 ) / 2;
        // The pan moves the midpoint of the two points onto the canvas centre at the chosen zoom,
        // then clamps so the view cannot drift past the drawing.
        return new FormPictureView( zoom, -( centreX - width / 2 ) * zoom, -( centreY - height / 2 ) * zoom ).Clamp( width, height );
    }
}

/// <summary>
/// Pointer gesture from a start point to a current point, tagged with its phase. The host sends it
/// to PictureEdit.
/// </summary>
public readonly record struct FormPictureGesture : IEquatable<FormPictureGesture>
{
    public FormPictureGesture( double FromX, double FromY, double X, double Y, FormPictureGesturePhase Phase )
    {
        this.FromX = FromX;
        this.FromY = FromY;
        this.X = X;
        this.Y = Y;
        this.Phase = Phase;
    }

    public double FromX { get; init; }
    public double FromY { get; init; }
    public double X { get; init; }
    public double Y { get; init; }
    public FormPictureGesturePhase Phase { get; init; }

    public void Deconstruct( out double FromX, out double FromY, out double X, out double Y, out FormPictureGesturePhase Phase )
    {
        FromX = this.FromX;
        FromY = this.FromY;
        X = this.X;
        Y = this.Y;
        Phase = this.Phase;
    }
}

/// <summary>The values returned by a form. Unset fields do not exist in the map and read back as empty.</summary>
public sealed class FormValues
{
    public FormValues( IReadOnlyDictionary<string, string> values )
    {
        All = values;
    }

    public IReadOnlyDictionary<string, string> All { get; }

    /// <summary>The identifier the user triggered the form with. Buttons pressed separately from confirming come back with different identifiers.</summary>
    public string? Action { get; init; }

    /// <summary>The text of a field, trimmed. Reading an absent key returns an empty string rather than throwing.</summary>
    public string Text( string key )
    {
        // A missing key and an all-blank value both read as empty, so callers cannot tell them
        // apart.
        return All.TryGetValue( key, out string? value ) ? value.Trim() : string.Empty;
    }

    /// <summary>A check box. Unchecked ones send nothing, so reading them as non-empty would misread an absence.</summary>
    public bool Check( string key )
    {
        // Only the exact text "1" counts as checked after trimming. Any other value, such as
        // "true", reads as unchecked.
        return Text( key ) == "1";
    }

    /// <summary>A number in the invariant culture, with a fallback for malformed input.</summary>
    public double Number( string key, double fallback = 0.0 )
    {
        // Infinity and NaN parse successfully but are rejected here, so they yield the fallback
        // like malformed text.
        return double.TryParse( Text( key ), NumberStyles.Float, CultureInfo.InvariantCulture, out double value )
            && double.IsFinite( value )
                ? value
                : fallback;
    }

    /// <summary>A multiline field split into trimmed non-empty lines.</summary>
    public IReadOnlyList<string> List( string key )
    {
        // Splitting on line feed alone still handles CRLF text, because TrimEntries strips the
        // trailing carriage return.
        return Text( key ).Split( '\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries );
    }
}

/// <summary>
/// A modeless dialog description. Everything an AutoCAD form offers: labelled text, a dropdown, a checkbox, radios, a tab strip, and a preview image the host can re-render when the user presses a button.
/// </summary>
/// <remarks>
/// Keyed values rather than positions. AutoLISP addresses dialog tiles by string key (<c>set_tile "radius"</c>) and reads them back by the same key, so a command written once keeps working when a field is added above it. A fixed <c>double[]</c> breaks that.
/// </remarks>
public sealed class FormRequest
{
    public required string Name { get; init; }
    public required string Title { get; init; }
    public required IReadOnlyList<FormField> Fields { get; init; }

    /// <summary>The tabs offered across the top, selectable at once. Each carries a layout. Empty for a single dialog.</summary>
    public IReadOnlyList<FormOption> Tabs { get; init; } = Array.Empty<FormOption>();

    /// <summary>The tab open on show. Empty opens the first.</summary>
    public string? InitialTab { get; init; }

    /// <summary>The confirming button. Dialog 1 reads <c>Create</c> rather than OK.</summary>
    public string AcceptLabel { get; init; } = "OK";

    /// <summary>Buttons beneath the confirming one that re-run the request with their own identifier and never close it: Add To List, Remove From List. Identifiers colliding with fields, buttons or tabs are rejected, so key their values distinctly.</summary>
    public IReadOnlyList<FormOption> Actions { get; init; } = Array.Empty<FormOption>();

    /// <summary>The topic behind the Help button.</summary>
    public string? HelpCommand { get; init; }

    /// <summary>The coloured banner across the top.</summary>
    public string Intro { get; init; } = string.Empty;

    public double Width { get; init; }
    public double Height { get; init; }

    /// <summary>True where fields should stretch to the width, which is what exact dialog box dimensions require.</summary>
    public bool Stretch { get; init; }

    public double RowSpacing { get; init; }

    /// <summary>The width of each label column in CSS pixels, where every column is exact. The others size to the widest text, so a list that flips between a dropdown and radios must pin its label or it shifts every control by its own measure as the dropdown changes.</summary>
    public double LabelWidth { get; init; }

    /// <summary>Called with all values plus the field that triggered the refresh, so one handler serves every cascading list. Empty touches nothing. Never given the Close button.</summary>
    public Func<FormValues, string, IReadOnlyList<FormUpdate>>? Refresh { get; init; }

    /// <summary>Fires on every change, for laying dashes and tiles under a layout preview.</summary>
    public Func<FormValues, Task>? Changed { get; init; }

    /// <summary>Renders a shape for <see cref="FormFieldKind.Shape"/> fields during a form action. The space is the picture control the host is showing, which may differ from the request's preferred size when the browser stretched it.</summary>
    public Func<FormValues, FormPictureSpace, byte[]>? Picture { get; init; }

    /// <summary>Width of requested preview images in UI pixels. Height follows physical scale, so changing it never distorts authored geometry.</summary>
    public double PictureWidth { get; init; } = 300.0;

    /// <summary>Whether the host may provide view-only zoom, pinch and pan for picture canvases. The drawing remains unchanged.</summary>
    public bool PictureZoom { get; init; }

    /// <summary>Initial labels for the native mouse button meanings shown with zoomable pictures. Empty uses the hover actions: zoom in, zoom out, pan.</summary>
    public string PictureHint { get; init; } = string.Empty;

    /// <summary>Converts a ready-canvas click or touch inside a picture into values instead of closing the form. Receive both the rendering specification and the exact control metrics. In a sheet, identifiers are scoped to the selected picture.</summary>
    public Func<FormValues, FormPictureSpace, double, double, string>? PictureHit { get; init; }

    /// <summary>Recomputes the view of the picture identified during a form action, using the host's measured control size. Useful for selection that follows the changed drawing geometry.</summary>
    public Func<FormValues, FormPictureSpace, string, FormPictureView?>? PictureFocus { get; init; }

    /// <summary>Hovers a grip and may replace it from an absolute reference point. Coordinates leave through the same values that a hit does, including any hidden values from the active sheet picture. Fires on the widget's own events rather than a round-trip, so an absent handler leaves interaction inert.</summary>
    public Func<FormValues, FormPictureSpace, double, double, FormPictureGrab>? PictureGrab { get; init; }

    /// <summary>Receives complete ordered press-to-angle, press-to-cursor and explicit text gestures for a picture that owns its interaction. Replacement updates arrive while the session remains open.</summary>
    public Func<FormValues, FormPictureSpace, FormPictureGesture, Task<IReadOnlyList<FormUpdate>>>? PictureEdit { get; init; }

    /// <summary>Re-evaluates Autodesk expressions in the supplied tile values while the form stays open, as <c>recalculate_suspended_dialog</c> does. Reads back the tiles it named.</summary>
    public Func<FormValues, string, Task<IReadOnlyList<FormUpdate>>>? Recalculate { get; init; }

    /// <summary>Where the error strip begins and the drawing surface ends. Zero fits to the fields.</summary>
    public double ScrollHeight { get; init; }

    /// <summary>Returns an error to show instead of accepting, or null when the values are usable. Keeps the form open so the user corrects in place.</summary>
    public Func<FormValues, string?>? Validate { get; init; }
}
