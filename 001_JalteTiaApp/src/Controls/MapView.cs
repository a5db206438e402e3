/*
 * Implements a pannable, zoomable map control on a 256-pixel Web Mercator tile grid, with the view
 * state held as a center latitude/longitude plus an integer zoom. Render works out which tiles are
 * visible, draws those already cached, and asks RequestTile for the rest. RequestTile fetches in
 * the background and then stores the decoded bitmap and repaints on the UI thread. The pointer
 * handlers share the dragStart, boxStart and dragged fields. Together they sort each press into a
 * click, a pan or a Shift box selection. When no tile is drawn, Render shows a coordinate grid and
 * a status message instead, and attribution and logo placement are recomputed on every paint.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using JalteTia.App.Services;
using JalteTia.Geo;
using JalteTia.Rendering;

namespace JalteTia.App.Controls;

/// <summary>Mapa em ladrilhos Web Mercator de 256×256, com zoom de <see cref="MinZoom"/> a
/// <see cref="MaxZoom"/>, arraste, rolagem do mouse com zoom no cursor, duplo clique que aproxima, clique
/// direito que pode marcar ponto (<see cref="MarkOnRightClick"/>) e caixa de seleção com Shift. Sem
/// ladrilhos, desenha uma grade de coordenadas com uma mensagem.</summary>
public sealed class MapView : Control
{
    /// <summary>
    /// The zoom range is 2 to 21, and both the Zoom setter and ZoomAt clamp to it, so a tile row
    /// count (1 &lt;&lt; zoom) never exceeds 2^21.
    /// </summary>
    public const int MaxZoom = 21;
    public const int MinZoom = 2;
    public Control LogoLabel => logoImage;
    public MapTileService? Service { get; set; }
    /// <summary>Fonte de ladrilhos usada quando <see cref="Service"/> é nulo.</summary>
    public Func<TileKey, Task<byte[]>>? TileSource { get; set; }
    /// <summary>Desenho por cima do mapa em cada pintura, em coordenadas de tela.</summary>
    public Action<DrawingContext, Rect>? Overlay { get; set; }
    /// <summary>Evento disparado a cada mudança de centro ou zoom.</summary>
    public event Action? ViewChanged;
    /// <summary>Evento disparado ao soltar um clique sem arraste, em coordenadas de tela, com os
    /// modificadores de teclado (Ctrl/Shift).</summary>
    public event Action<Point, KeyModifiers>? Clicked;
    /// <summary>Evento disparado ao final do arraste em modo de seleção (caixa), em coordenadas de tela.</summary>
    public event Action<Rect>? BoxSelected;
    /// <summary>Disparado a cada movimento do mouse fora de gesto (<c>null</c> ao sair do controle).</summary>
    public event Action<Point?>? Hovered;
    /// <summary>Liga/desliga a caixa por arraste com Shift (padrão ligado).</summary>
    public bool BoxSelection { get; set; } = true;
    /// <summary>Duplo clique com o botão esquerdo aproxima um nível de zoom.</summary>
    public bool DoubleClickZoom { get; set; } = true;
    /// <summary>Clique com o botão direito marca um ponto na posição (<see cref="Marker"/>).</summary>
    public bool MarkOnRightClick { get; set; }
    /// <summary>Caixa de seleção sendo arrastada por <see cref="BoxSelection"/>.</summary>
    public Rect? SelectionBox
    {
        get => this.selectionBox;
        private set => this.selectionBox = value;
    }
    public MapKind Kind
    {
        get => this.kind;
        set
        {
            if (this.kind == value)
                return;

            this.kind = value;
            // Clearing the key makes the next RequestAttribution see a new key and fetch
            // attribution again for the new map kind.
            this.attributionKey = null;
            this.InvalidateVisual();
        }
    }

    public int Zoom
    {
        get => this.zoom;
        set
        {
            // The value is clamped before the comparison, so setting 30 while already at 21
            // repaints but raises no ViewChanged.
            int v = Math.Clamp( value, MinZoom, MaxZoom ), antes = this.zoom;
            this.zoom = v;
            this.InvalidateVisual();
            if(v != antes)
                this.ViewChanged?.Invoke();
        }
    }

    public (double Lat, double Lon) Center
    {
        get => this.center;
        set
        {
            (double, double) v = (Math.Clamp( value.Lat, -85.05112877980659, 85.05112877980659 ), WrapLongitude( value.Lon ));
            // Latitude is clamped to a fixed band and longitude is wrapped, and the comparison
            // uses these normalized values. Setting lon 190 when the center is already at -170
            // therefore raises no event.
            var mudou = v != this.center;
            this.center = v;
            this.InvalidateVisual();
            if(mudou)
                this.ViewChanged?.Invoke();
        }
    }

    /// <summary>Ponto marcado (lat/lon) exibido com um pino.</summary>
    public (double Lat, double Lon)? Marker
    {
        get => this.marker;
        set
        {
            this.marker = value;
            this.InvalidateVisual();
        }
    }

    /// <summary>Disparado ao marcar um ponto (clique direito com <see cref="MarkOnRightClick"/>).</summary>
    public event Action<double, double>? MarkRequested;

    /// <summary>
    /// The setter does not repaint; a new message appears on the next Render, and only while no
    /// tile was drawn.
    /// </summary>
    public string? Message { get => this.message; set => this.message = value; }
    /// <summary>
    /// Manhattan distance in pixels. A move of 3 px right and 1 px down (total 4) still counts as a
    /// click, but 3 + 2 = 5 starts a drag.
    /// </summary>
    public const double ClickSlop = 4;
    public const string ServiceName = "Mapa da localização geográfica";
    /// <summary>Área da atribuição e da logo (em coordenadas do controle), calculada a cada pintura.</summary>
    public Rect AttributionRect
    {
        get => this.attributionRect;
        private set => this.attributionRect = value;
    }
    /// <summary>Texto de atribuição devolvido pelo serviço de ladrilhos.</summary>
    public string Attribution => this.attribution;

    /// <summary>
    /// Converts the center to world pixels at the current zoom, adds the point's offset from the
    /// control's middle, and converts back. The longitude is then wrapped, so points past the
    /// antimeridian come out in range.
    /// </summary>
    public (double Lat, double Lon) ScreenToLatLon(Point p)
    {
        (double cx, double cy) = WebMercator.ToPixel( this.center.Lat, this.center.Lon, this.zoom );
        (double lat, double lon) = WebMercator.FromPixel(
            cx + (p.X - this.Bounds.Width / 2),
            cy + (p.Y - this.Bounds.Height / 2),
            zoom );
        return (lat, WrapLongitude( lon ));
    }

    /// <summary>
    /// The horizontal offset is folded to the shorter way around the world. At zoom 2 the world is
    /// 1024 px wide, so dx = 700 becomes -324 and a point just across the antimeridian is drawn
    /// beside the center instead of a world away.
    /// </summary>
    public Point LatLonToScreen(double lat, double lon)
    {
        (double cx, double cy) = WebMercator.ToPixel( center.Lat, center.Lon, zoom );
        (double px, double py) = WebMercator.ToPixel( lat, lon, zoom );
        var mundo = WebMercator.WorldSize( zoom );
        var dx = px - cx;
        if(dx > mundo / 2)
            dx -= mundo;
        else if(dx < -mundo / 2)
            dx += mundo;
        return new Point( this.Bounds.Width / 2 + dx, this.Bounds.Height / 2 + (py - cy) );
    }

    /// <summary>
    /// Sets the center before the zoom, so each setter may raise ViewChanged on its own, giving up
    /// to two events.
    /// </summary>
    public void CenterOn(double lat, double lon, int? zoom = null)
    {
        this.Center = (lat, lon);
        if(zoom != null)
            this.Zoom = zoom.Value;
    }

    /// <summary>
    /// Stores the marker and raises MarkRequested with the same coordinates taken from the screen
    /// point.
    /// </summary>
    public void Mark(Point p)
    {
        (double lat, double lon) = this.ScreenToLatLon( p );
        this.Marker = (lat, lon);
        this.MarkRequested?.Invoke( lat, lon );
    }

    /// <summary>
    /// Maps any longitude into [-180, 180). For example, 190 gives (370 % 360) - 180 = -170, and
    /// -190 gives -10 + 360 - 180 = 170, while 180 itself becomes -180.
    /// </summary>
    static double WrapLongitude(double deg)
    {
        var m = (deg + 180) % 360;
        return (m < 0 ? m + 360 : m) - 180;
    }
    protected override void OnPointerPressed(Avalonia.Input.PointerPressedEventArgs e)
    {
        base.OnPointerPressed( e );
        PointerPoint p = e.GetCurrentPoint( this );
        // A right press never starts a gesture. It only marks when MarkOnRightClick is on, and
        // otherwise it is left unhandled for other handlers.
        if(p.Properties.IsRightButtonPressed)
        {
            if(this.MarkOnRightClick)
            {
                Mark( p.Position );
                e.Handled = true;
            }

            return;
        }

        if(!p.Properties.IsLeftButtonPressed)
            return;

        // Each left press clears dragged and starts exactly one mode: boxStart for a Shift box, or
        // dragStart with the center's world pixel for a pan.
        this.dragged = false;
        // Com a caixa ligada, Shift + arraste inicia a caixa; sem Shift, o arraste move o mapa
        if(this.BoxSelection && e.KeyModifiers.HasFlag( KeyModifiers.Shift ))
        {
            this.boxStart = p.Position;
            this.SelectionBox = new Rect( p.Position, p.Position );
        }
        else
        {
            this.dragStart = p.Position;
            this.dragOriginPixel = WebMercator.ToPixel( this.center.Lat, this.center.Lon, this.zoom );
        }

        // Capturing the pointer keeps move and release events coming to this control even when the
        // mouse leaves it mid-gesture.
        e.Pointer.Capture( this );
        this.Focus();
        e.Handled = true;
    }
    protected override void OnPointerMoved(Avalonia.Input.PointerEventArgs e)
    {
        base.OnPointerMoved( e );
        Point p = e.GetPosition( this );
        // In box mode every move updates the rectangle. Moves only count as a drag once they
        // exceed ClickSlop, so a tiny Shift wiggle still ends as a click.
        if(this.boxStart is { } sp)
        {
            this.dragged |= Math.Abs( p.X - sp.X ) + Math.Abs( p.Y - sp.Y ) > ClickSlop;
            this.SelectionBox = new Rect( sp, p ).Normalize();
            this.InvalidateVisual();
        }
        else if(this.dragStart is { } s)
        {
            // Pans ignore movement inside the slop until it is first exceeded. After that, dragged
            // stays true and every move pans, even when the pointer returns near the start.
            if(!this.dragged && Math.Abs( p.X - s.X ) + Math.Abs( p.Y - s.Y ) <= ClickSlop)
                return;

            this.dragged = true;
            // The new center is the press-time world pixel minus the pointer delta. Dragging 50 px
            // to the right moves the center 50 world pixels west, so the map follows the cursor.
            this.Center = WebMercator.FromPixel(
                dragOriginPixel.X - (p.X - s.X), dragOriginPixel.Y - (p.Y - s.Y), zoom );
        }
        else
            this.Hovered?.Invoke( p );
    }

    protected override void OnPointerReleased(Avalonia.Input.PointerReleasedEventArgs e)
    {
        base.OnPointerReleased( e );
        Point p = e.GetPosition( this );
        if(this.boxStart is { } sp)
        {
            Rect box = new Rect( sp, p ).Normalize();
            this.boxStart = null;
            this.SelectionBox = null;
            this.InvalidateVisual();
            // A box that never passed the slop is reported as a click at the release point, with
            // the same modifiers, instead of as a zero-size selection.
            if(this.dragged)
                this.BoxSelected?.Invoke( box );
            else
                this.Clicked?.Invoke( p, e.KeyModifiers );
        }
        else if(this.dragStart is not null && e.InitialPressMouseButton == MouseButton.Left && !this.dragged)
            this.Clicked?.Invoke( p, e.KeyModifiers );

        // The pan start is cleared on every release, whatever the mode, so the next move without a
        // press goes back to hover reporting.
        this.dragStart = null;
        e.Pointer.Capture( null );
    }

    /// <summary>Dispara <see cref="Clicked"/> como um clique do botão esquerdo, sem o mouse.</summary>
    public void Click(Point p, KeyModifiers modifiers = KeyModifiers.None) => this.Clicked?.Invoke( p, modifiers );
    /// <summary>
    /// Normalizes the rectangle first, so callers may pass corners in any order, as the drag path
    /// does.
    /// </summary>
    public void SelectBox(Rect box) => this.BoxSelected?.Invoke( box.Normalize() );
    public void Hover(Point? p) => this.Hovered?.Invoke( p );
    protected override void OnPointerWheelChanged(Avalonia.Input.PointerWheelEventArgs e)
    {
        base.OnPointerWheelChanged( e );
        // Only the sign of the wheel delta is used, so each wheel event changes zoom by one level,
        // however large the delta is.
        this.ZoomAt( e.GetPosition( this ), e.Delta.Y > 0 ? 1 : -1 );
        e.Handled = true;
    }

    /// <summary>Zoom de <paramref name="steps"/> níveis mantendo o ponto da tela na posição.</summary>
    public void ZoomAt(Point p, int steps)
    {
        // At the zoom limits this returns without moving the center or raising any event.
        int novo = Math.Clamp( zoom + steps, MinZoom, MaxZoom );
        if(novo == zoom)
            return;

        (double lat, double lon) = this.ScreenToLatLon( p );
        // The field is written directly, bypassing the Zoom setter. The center is then recomputed
        // at the new zoom so the lat/lon that was under p stays under p.
        this.zoom = novo;
        (double cx, double cy) = WebMercator.ToPixel( lat, lon, novo );
        (double lla, double llo) = WebMercator.FromPixel(
            cx - (p.X - this.Bounds.Width / 2),
            cy - (p.Y - this.Bounds.Height / 2),
            novo );
        (double, double) antes = this.center;
        this.Center = (lla, llo);
        // The Center setter raises ViewChanged only when the center moves, so the zoom change is
        // reported here when the center came out the same.
        if(antes == this.center)
            this.ViewChanged?.Invoke();
    }
    void HandleDoubleTapped(object? sender, Avalonia.Input.TappedEventArgs b)
    {
        if(this.DoubleClickZoom)
        {
            this.ZoomAt( b.GetPosition( this ), 1 );
            b.Handled = true;
        }
    }

    protected override void OnPointerExited(Avalonia.Input.PointerEventArgs e)
    {
        base.OnPointerExited( e );
        this.Hovered?.Invoke( null );
    }

    /// <summary>
    /// Draws in layers from bottom to top: background, then cached tiles or the fallback grid and
    /// message, then the Overlay callback, the selection box and the marker pin, and finally
    /// attribution and logo.
    /// </summary>
    public override void Render(DrawingContext context)
    {
        Rect b = this.Bounds;
        Rect bounds = new Rect( b.Size );
        context.FillRectangle( this.FindBrush( "BrushMapBackground", Color.FromRgb( 232, 234, 237 ) ), bounds );
        (double cx, double cy) = WebMercator.ToPixel( this.center.Lat, this.center.Lon, this.zoom );
        var originX = cx - bounds.Width / 2;
        var originY = cy - bounds.Height / 2;
        var tiles = 0;
        var usesMap = this.Service != null || this.TileSource != null;
        // Ladrilhos visíveis; os que faltam são pedidos em segundo plano
        if(usesMap && this.Kind != MapKind.None)
        {
            const int t = 256;
            // The world is n tiles square at this zoom, for example 4×4 at zoom 2.
            var n = 1 << this.zoom;
            // Tile columns are not clamped because they wrap around horizontally. Rows are clamped
            // to 0..n-1, since there are no tiles above or below the world.
            int x0 = (int)Math.Floor( originX / t ), x1 = (int)Math.Floor( (originX + bounds.Width) / t ),
                y0 = Math.Max( (int)Math.Floor( originY / t ), 0 ), y1 = Math.Min( (int)Math.Floor( (originY + bounds.Height) / t ), n - 1 );
            for(int ty = y0; ty <= y1; ty++)
            {
                for(int tx = x0; tx <= x1; tx++)
                {
                    // Folds the column into 0..n-1 even when it is negative. With n = 4, column -1
                    // becomes ((-1 % 4) + 4) % 4 = 3.
                    var k = new TileKey( this.Kind, this.zoom, ((tx % n) + n) % n, ty );
                    if(this.tileCache.TryGetValue( k, out Bitmap? bmp ))
                    {
                        context.DrawImage( bmp, new Rect( (tx * t) - originX, (ty * t) - originY, t, t ) );
                        tiles++;
                    }
                    else
                        this.RequestTile( k );
                }
            }

            // Runs on every paint that draws tiles, but RequestAttribution only fetches when its
            // key changes.
            this.RequestAttribution( originX, originY, bounds );
        }

        // Falls back to the grid whenever no cached tile was drawn, including while the first
        // tiles are still loading.
        if(tiles == 0)
        {
            this.DrawGrid( context, bounds );
            // O texto: a mensagem definida, ou o erro do último ladrilho, ou a falta de fonte
            var texto = this.Message ?? (usesMap ? this.Service?.LastError is { } erro ? "Serviço indisponível: " + erro : "Sem conexão com o aparelho ativo" : "Nenhum aparelho ativo");
            var txt = this.CreateText( texto, 12, this.FindBrush( "BrushMapText", Colors.Black ), bounds.Width - 40 );
            var pill = new Rect( (bounds.Width - txt.Width) / 2 - 10, 12, txt.Width + 20, txt.Height + 12 );
            context.FillRectangle( this.FindBrush( "BrushPanel", Colors.White ), pill );
            context.DrawText( txt, new Point( pill.X + 10, pill.Y + 6 ) );
        }

        this.Overlay?.Invoke( context, bounds );
        // A caixa de seleção por arraste e o pino da marca, por cima dos ladrilhos
        if(this.SelectionBox is { } box)
        {
            IBrush? azul = this.FindBrush( "BrushSelection", Color.FromRgb( 28, 127, 214 ) );
            // The fill reuses the theme brush's color at 15% opacity when that brush is a solid
            // color. Otherwise it falls back to a fixed blue.
            var preenche = azul is ISolidColorBrush sc ? new SolidColorBrush( sc.Color, 0.15 ) : new SolidColorBrush( Color.FromRgb( 28, 127, 214 ), 0.15 );
            context.DrawRectangle( preenche, new Pen( azul, 1.5 ) { DashStyle = DashStyle.Dash }, box );
        }

        // The pin is placed through LatLonToScreen, so it follows pans and zooms without being
        // stored in screen coordinates.
        if(this.Marker is { } mk)
            DrawPin( context, this.LatLonToScreen( mk.Lat, mk.Lon ) );
        // Atribuição e logo só com o serviço (ou sem fonte); com uma fonte própria, a logo é retirada
        if(this.Service != null || this.TileSource == null)
            this.DrawAttribution( context, bounds, tiles > 0 );
        else if(this.logoImage.Source != null)
            Dispatcher.UIThread.Post( this.ClearLogo );
    }
    /// <summary>
    /// Takes its source from Service when one is set, else from TileSource. pendingTiles.Add
    /// returns false for a tile already in flight, so repeated paints do not start duplicate
    /// fetches.
    /// </summary>
    void RequestTile(TileKey k)
    {
        MapTileService? svc = this.Service;
        Func<TileKey, Task<byte[]>>? src = svc != null ? t => svc.GetTileAsync( t ) : this.TileSource;
        if(src == null || !this.pendingTiles.Add( k ))
            return;

        BackgroundWork.Run( "JalteTia: Ladrilho do mapa", async () =>
        {
            // The task runs off the UI thread. The cache and the pending set are touched only in
            // the UI-thread callbacks below.
            byte[]? bytes;
            try
            {
                // The await may continue off the UI thread, so the cache and the pending set are
                // only changed inside the dispatcher callbacks.
                bytes = await src( k ).ConfigureAwait( false );
            }
            catch
            {
                // Clears the pending entry before rethrowing, so a failed tile can be requested
                // again on a later paint.
                await Dispatcher.UIThread.InvokeAsync( () => { this.pendingTiles.Remove( k ); } );
                throw;
            }

            await Dispatcher.UIThread.InvokeAsync( () =>
            {
                this.pendingTiles.Remove( k );
                if(bytes != null)
                    try
                    {
                        using var ms = new MemoryStream( bytes );
                        // A decoded bitmap replaces any earlier one for the key. A decode failure
                        // leaves the tile missing and sets Message instead.
                        this.tileCache[k] = new Bitmap( ms );
                    }
                    catch(Exception e) when(e is ArgumentException or InvalidOperationException or NotSupportedException)
                    { this.Message = ServiceStrings.MapImageError(); }

                // Trims and repaints even after a failed decode, so the newly set message gets
                // shown.
                this.TrimCache();
                this.InvalidateVisual();
            } );
        } );
    }
    void TrimCache()
    {
        // Nothing is evicted until the cache holds more than 160 tiles.
        if(this.tileCache.Count <= 160)
            return;

        // Only tiles from another zoom or map kind are disposed. Tiles of the current view stay,
        // so the count can remain above 160 after trimming.
        foreach(TileKey k in this.tileCache.Keys.Where( this.IsStale ).ToList())
        {
            this.tileCache[k].Dispose();
            this.tileCache.Remove( k );
        }
    }

    bool IsStale(TileKey k) => k.Z != this.zoom || k.Kind != this.kind;
    void RequestAttribution(double originX, double originY, Rect bounds)
    {
        (double lat0, double lon0) = WebMercator.FromPixel( originX, originY, this.zoom );
        (double lat1, double lon1) = WebMercator.FromPixel( originX + bounds.Width, originY + bounds.Height, this.zoom );
        (MapKind, int, int, int) chave = (this.kind, this.zoom, (int)Math.Round( originX / 256.0 ), (int)Math.Round( originY / 256.0 ));
        // Só pede a atribuição de novo quando muda o tipo, o zoom ou o ladrilho de origem
        if(this.attributionKey != chave)
        {
            // With only a TileSource, this returns before storing the key, so attribution is never
            // fetched and the check repeats on each paint.
            MapTileService? svc = this.Service;
            if(svc == null)
                return;

            // The key holds the kind, the zoom, and the origin rounded to whole tiles, so small
            // pans within half a tile reuse the current attribution.
            this.attributionKey = chave;
            var kind = this.kind;
            var z = this.zoom;
            BackgroundWork.Run( "JalteTia: Ladrilho do mapa", async () =>
            {
                var a = await svc.GetAttributionAsync( kind, z, lat0, lat1, lon1, lon0 ).ConfigureAwait( false );
                await Dispatcher.UIThread.InvokeAsync( () =>
               {
                   this.attribution = a;
                   this.InvalidateVisual();
               } );
            } );
        }
    }

    /// <summary>
    /// Posted from Render when a custom tile source is in use, so the raster logo disappears.
    /// </summary>
    void ClearLogo()
    {
        this.logoImage.Source = null;
    }
    void DrawGrid(DrawingContext context, Rect bounds)
    {
        var pen = new Pen( this.FindBrush( "BrushMapWater", Color.FromRgb( 200, 204, 210 ) ), 1 );
        // The grid spacing in degrees shrinks as zoom grows. At zoom 8 the step is 1.0, so lines
        // fall on whole degrees.
        var step = this.zoom switch
        {
            <= 3 => 30.0,
            <= 5 => 10.0,
            <= 7 => 5.0,
            <= 9 => 1.0,
            <= 12 => 0.1,
            _ => 0.01
        };
        (double lat0, double lon0) = this.ScreenToLatLon( new Point( 0, 0 ) );
        (double lat1, double lon1) = this.ScreenToLatLon( new Point( bounds.Width, bounds.Height ) );
        // When the view spans the antimeridian, the right edge wraps below the left. Adding 360
        // keeps the meridian loop running across it.
        if(lon1 < lon0)
            lon1 += 360;

        // Meridianos
        for(var lon = Math.Ceiling( lon0 / step ) * step; lon <= lon1; lon += step)
        {
            // X positions go through LatLonToScreen, which folds offsets across the antimeridian,
            // so longitudes above 180 in this loop still land on screen.
            var x = this.LatLonToScreen( this.center.Lat, lon ).X;
            context.DrawLine( pen, new Point( x, 0 ), new Point( x, bounds.Height ) );
        }

        // Paralelos
        for(var lat = Math.Ceiling( lat1 / step ) * step; lat <= lat0; lat += step)
        {
            // The screen top has the larger latitude (lat0), so parallels run from the bottom
            // latitude up to the top one.
            var y = this.LatLonToScreen( lat, this.center.Lon ).Y;
            context.DrawLine( pen, new Point( 0, y ), new Point( bounds.Width, y ) );
        }
    }
    static void DrawPin(DrawingContext context, Point p)
    {
        var vermelho = new SolidColorBrush( Color.FromRgb( 217, 48, 37 ) );
        var pino = new StreamGeometry();
        using(StreamGeometryContext g = pino.Open())
        {
            // The tip of the pin sits exactly on p, so the marked coordinate is the point of the
            // teardrop and not its center.
            g.BeginFigure( p, true );
            g.LineTo( new Point( p.X - 9, p.Y - 16 ) );
            // A large clockwise arc joins the two shoulders 16 px above the tip, forming the round
            // head.
            g.ArcTo( new Point( p.X + 9, p.Y - 16 ), new Size( 10, 10 ), 0, true, SweepDirection.Clockwise );
            g.EndFigure( true );
        }

        context.DrawGeometry( vermelho, new Pen( Brushes.White, 1.5 ), pino );
        // The white dot is centered 19 px above the tip, inside the head.
        context.DrawEllipse( Brushes.White, null, new Point( p.X, p.Y - 19 ), 3.5, 3.5 );
    }
    protected override Size MeasureOverride(Size availableSize)
    {
        // The logo child is measured with unlimited space, and its own MeasureOverride returns its
        // explicit Width and Height.
        this.logoImage.Measure( Size.Infinity );

        return base.MeasureOverride( availableSize );
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        // The logo is positioned at the LogoRect that DrawAttribution computed during the last
        // paint.
        this.logoImage.Arrange( this.LogoRect );

        return finalSize;
    }
    void DrawAttribution(DrawingContext context, Rect bounds, bool withText)
    {
        // Below 200 px of width the layout is compact: smaller margins, and a text logo drawn here
        // in place of the raster child.
        var pequeno = bounds.Width < 200;
        FormattedText logo = this.CreateText( "Google", 13, Brushes.White, double.PositiveInfinity, FontWeight.Bold );
        var cw = pequeno ? logo.Width + 4 : 105;
        var ch = pequeno ? 18f : 22f;
        var mb = pequeno ? 4f : 10f;
        // Attribution text wraps within the width left after the logo and margins, and never
        // narrower than 40 px. It is skipped when no tile was drawn or the text is empty.
        FormattedText? att = withText && attribution.Length > 0 ? this.CreateText( attribution, 10, Brushes.Black, Math.Max( bounds.Width - cw - (2 * mb) - 16, 40 ) ) : null;
        Rect box = default;
        if(att != null)
        {
            var bandaAlt = Math.Max( 16, att.Height + 4 );
            // The attribution band sits 2 px from the bottom-right corner, is at least 16 px tall,
            // and has 6 px of padding on each side.
            box = new Rect( bounds.Width - 2 - att.Width - 12, bounds.Height - 2 - bandaAlt, att.Width + 12, bandaAlt );
            context.FillRectangle( new SolidColorBrush( Colors.White, 0.78 ), box );
            context.DrawText( att, new Point( box.X + 6, box.Y + ((box.Height - att.Height) / 2) ) );
        }

        // The logo sits to the left of the attribution band, or at the right edge when there is
        // none. For an 800×600 view with no band, s becomes (685, 573, 105, 22).
        var right = (att == null ? bounds.Width : box.X) - mb;
        var baseline = bounds.Height - (pequeno ? 2 : 5);
        Rect s = new Rect( right - cw, baseline - ch, cw, ch );
        // A área de atribuição cobre também a logo
        var atty = Math.Min( s.Y - (pequeno ? 0 : 10), att == null ? double.MaxValue : box.Y );
        // The rectangle runs from the logo's left margin to the right edge and down to the bottom.
        // In the example above it is (675, 563, 125, 37).
        this.AttributionRect = new Rect( s.X - mb, atty, bounds.Width - (s.X - mb), bounds.Height - atty );
        this.LogoRect = s;
        // The dark-background logo is used only over drawn tiles of a kind other than Road.
        this.LogoOnDark = withText && this.Kind != MapKind.Road;
        if(pequeno)
        {
            FormattedText txt = this.CreateText(
                "Google",
                13,
                new SolidColorBrush( Colors.Black, 0.6 ),
                double.PositiveInfinity,
                FontWeight.Bold );
            var o = new Point( s.X + 2, s.Y + ((s.Height - logo.Height) / 2) );
            // A copy in translucent black, offset by 1 px, acts as a shadow under the white text
            // logo.
            context.DrawText( txt, o + new Point( 1, 1 ) );
            context.DrawText( logo, o );
        }

        // Abaixo de 200 px fica só o texto; acima, a logo raster vai no controle filho
        Bitmap? img = pequeno ? null : LoadLogo( this.LogoOnDark );
        // The child's source and size are changed in a posted callback, which then requeues
        // measure and arrange, rather than during this render pass.
        if(this.logoImage.Bounds != s || this.logoImage.Source != img)
            Dispatcher.UIThread.Post( () =>
           {
               this.logoImage.Source = img;
               this.logoImage.Width = this.LogoRect.Width;
               this.logoImage.Height = this.LogoRect.Height;
               this.InvalidateMeasure();
               this.InvalidateArrange();
           } );
    }
    /// <summary>
    /// Two bitmaps are shared by all instances: index 0 for light backgrounds and 1 for dark. Each
    /// is decoded once and kept.
    /// </summary>
    static readonly Bitmap?[] logoBitmaps = new Bitmap?[2];
    /// <summary>
    /// Lazily decodes the requested variant on first use and returns the cached bitmap after that.
    /// </summary>
    static Bitmap LoadLogo(bool b)
    {
        var i = b ? 1 : 0;
        if(logoBitmaps[i] == null)
            using(var ms = new MemoryStream( GoogleMapsLogo.Png( b ) ))
                logoBitmaps[i] = new Bitmap( ms );

        return logoBitmaps[i]!;
    }

    /// <summary>Área da logo do mapa (em coordenadas do controle).</summary>
    public Rect LogoRect
    {
        get => this.logoRect;
        private set => this.logoRect = value;
    }
    /// <summary>A logo fica sobre fundo escuro (mapas que não são de ruas).</summary>
    public bool LogoOnDark
    {
        get => this.logoOnDark;
        private set => this.logoOnDark = value;
    }
    FormattedText CreateText(
        string text,
        double size,
        IBrush brush,
        double width,
        FontWeight weight = FontWeight.Normal)
    {
        var t = new FormattedText(
            text,
            System.Globalization.CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight,
            new Typeface( FontFamily.Default, FontStyle.Normal, weight ),
            size,
            brush );
        // An infinite or non-positive width leaves MaxTextWidth unset, so the text stays on one
        // line.
        if(!double.IsInfinity( width ) && width > 0)
            t.MaxTextWidth = width;

        return t;
    }

    /// <summary>
    /// Looks the key up for the current theme variant. When the lookup fails or yields something
    /// other than a brush, it builds a new solid brush from the fallback color on each call.
    /// </summary>
    IBrush FindBrush(string key, Color fallback) =>
        this.TryFindResource( key, this.ActualThemeVariant, out var o ) && o is IBrush b
            ? b
            : new SolidColorBrush( fallback );
    /// <summary>
    /// Owns the decoded tile bitmaps. TrimCache disposes them when it evicts.
    /// </summary>
    readonly Dictionary<TileKey, Bitmap> tileCache = new Dictionary<TileKey, Bitmap>();
    /// <summary>
    /// Tiles with a fetch in flight. The set is only changed on the UI thread.
    /// </summary>
    readonly HashSet<TileKey> pendingTiles = new HashSet<TileKey>();
    /// <summary>
    /// Non-null only during a pan; boxStart plays the same role for a box selection.
    /// </summary>
    Point? dragStart;
    (double X, double Y) dragOriginPixel;
    string attribution = string.Empty;
    (MapKind, int, int, int)? attributionKey;
    /// <summary>
    /// A child control that shows the raster logo at LogoRect.
    /// </summary>
    readonly LogoImage logoImage = new LogoImage();
    Rect? selectionBox;
    Point? boxStart;
    /// <summary>
    /// Shared by the press, move and release handlers to tell a click from a drag after ClickSlop
    /// is exceeded.
    /// </summary>
    bool dragged;
    MapKind kind = MapKind.Road;
    int zoom = 19;
    (double Lat, double Lon) center = (0, 0);
    (double Lat, double Lon)? marker;
    string? message;
    Rect attributionRect;
    Rect logoRect;
    bool logoOnDark;

    /// <summary>
    /// Reuses the standard Image styles. Measure reports its explicit size, or 0 where that size is
    /// unset, and Arrange accepts whatever size it is given.
    /// </summary>
    sealed class LogoImage : Image
    {
        protected override Type StyleKeyOverride => typeof(Image);

        /// <summary>
        /// The bitmap's own pixel size is ignored, so the logo is laid out exactly at the Width and
        /// Height copied from LogoRect.
        /// </summary>
        protected override Size MeasureOverride(Size availableSize) =>
            new Size( double.IsNaN( this.Width ) ? 0 : this.Width, double.IsNaN( this.Height ) ? 0 : this.Height );

        protected override Size ArrangeOverride(Size finalSize) => finalSize;
    }
}
