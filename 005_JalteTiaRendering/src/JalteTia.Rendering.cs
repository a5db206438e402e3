/*
 * Caps garbage collection during a bounded allocation burst, and draws small overlay text from a
 * glyph atlas: characters are rasterized once into a 1024x1024 alpha-only bitmap, then each one is
 * drawn as a sub-rectangle tinted with the requested color. The atlas serves one scale at a time.
 * A call to Metrics, Measure or Draw with a different scale throws away the font, bitmap and glyph
 * cache and starts again. Glyphs are packed left to right in rows. When the bitmap is full it is
 * cleared and packing restarts. The image snapshot used for drawing is rebuilt lazily after new
 * glyphs are packed.
 */
using System;
using SkiaSharp;

namespace JalteTia.Rendering;
internal sealed class NoGcRegionScope : IDisposable
{
    private bool active;
    private NoGcRegionScope(bool isActive) => active = isActive;
    public bool IsActive => active;
    /// <summary>
    /// Returns zero, meaning no region, for a non-positive request or one above half the available
    /// bytes. With 300 available, a request of 100 passes and a request of 200 gives 0.
    /// </summary>
    internal static long ClampBudget(long requested,long available)=>requested<=0||requested>available/2?0:requested;
    /// <summary>
    /// Forces a blocking, compacting full collection and then asks for the budget, with an eighth
    /// of it for the large-object heap. The scope comes back inactive when the budget is zero, a
    /// region is already running, or the GC refuses or throws.
    /// </summary>
    public static NoGcRegionScope Enter(long requested)
    {
        try{var info=GC.GetGCMemoryInfo();
            long budget=ClampBudget(requested,info.TotalAvailableMemoryBytes-info.MemoryLoadBytes);
            if(budget>0&&System.Runtime.GCSettings.LatencyMode!=System.Runtime.GCLatencyMode.NoGCRegion)
                GC.Collect(GC.MaxGeneration,GCCollectionMode.Forced,true,true);
            return new((budget>0&&System.Runtime.GCSettings.LatencyMode!=System.Runtime.GCLatencyMode.NoGCRegion&&
                GC.TryStartNoGCRegion(budget,budget/8)));
        }catch(Exception ex)when(ex is InvalidOperationException or ArgumentOutOfRangeException){return new(false);}
    }
    /// <summary>
    /// Clears the flag first, so a second Dispose does nothing. The region is ended only if this
    /// scope started it and it is still in effect.
    /// </summary>
    public void Dispose(){if(!active)return;active=false;try{if(System.Runtime.GCSettings.LatencyMode==System.Runtime.GCLatencyMode.NoGCRegion)GC.EndNoGCRegion();}catch(InvalidOperationException){}}
}
public sealed class OverlayGlyphAtlas:IDisposable
{private const int AtlasSize=1024,Padding=1;private readonly string family;private readonly float pixels;private SKTypeface?typeface;private SKFont?font;private SKBitmap?bitmap;private SKCanvas?atlasCanvas;private SKImage?image;private float currentScale;private int cursorX,cursorY,rowHeight;
 private readonly Dictionary<char,Glyph>glyphs=new();private readonly SKPaint rasterPaint=new(){IsAntialias=true,Color=SKColors.White},tintPaint=new(){IsAntialias=false};
 public OverlayGlyphAtlas(string family="Segoe UI",float pixels=12)=>(this.family,this.pixels)=(family,pixels);
 /// <summary>
 /// Skia reports ascent as a negative value, so it is negated and both values are rounded up to
 /// whole pixels.
 /// </summary>
 public(float Ascent,float Descent)Metrics(float scale){EnsureScale(scale);var m=font!.Metrics;return(MathF.Ceiling(-m.Ascent),MathF.Ceiling(m.Descent));}
 public float Measure(string text,float scale){EnsureScale(scale);float width=0;foreach(char c in text)width+=GetGlyph(c).Advance;return width;}
 public void Draw(SKCanvas canvas,string text,float x,float baseline,SKColor color,float scale)
 {EnsureScale(scale);foreach(char c in text)GetGlyph(c);image??=SKImage.FromBitmap(bitmap!);tintPaint.Color=color;float px=MathF.Round(x),py=MathF.Round(baseline);
  // Glyphs with an empty source, such as space, only advance the pen.
  foreach(char c in text){if(!glyphs.TryGetValue(c,out Glyph glyph)){glyph=GetGlyph(c);image??=SKImage.FromBitmap(bitmap!);}if(glyph.Source.Width>0){var destination=SKRect.Create(px+glyph.OffsetX,py+glyph.OffsetY,glyph.Source.Width,glyph.Source.Height);canvas.DrawImage(image,glyph.Source,destination,tintPaint);}px+=glyph.Advance;}}
 /// <summary>
 /// A non-positive scale is treated as 1. A change smaller than 0.001 keeps the existing atlas.
 /// </summary>
 private void EnsureScale(float scale)
 {scale=scale<=0?1:scale;if(font!=null&&Math.Abs(scale-currentScale)<.001)return;Reset();currentScale=scale;
  typeface??=SKTypeface.FromFamilyName(family)??SKTypeface.CreateDefault();
  // Font size is the rounded pixel size. For example, 12 × 1.25 gives 15.
  font=new(typeface,MathF.Round(pixels*scale)){Edging=SKFontEdging.Antialias,Hinting=SKFontHinting.Full,Subpixel=false};
  bitmap=new(new SKImageInfo(AtlasSize,AtlasSize,SKColorType.Alpha8,SKAlphaType.Premul));bitmap.Erase(SKColors.Transparent);atlasCanvas=new(bitmap);cursorX=cursorY=Padding;rowHeight=0;}
 private Glyph GetGlyph(char text)
 {if(glyphs.TryGetValue(text,out var cached))return cached;SKFont font=this.font!;ushort glyphId=font.GetGlyph(text);if(glyphId==0&&text!=' ')glyphId=font.GetGlyph('?');
  float[]widths=new float[1];SKRect[]bounds=new SKRect[1];font.GetGlyphWidths(new ReadOnlySpan<ushort>(in glyphId),widths,bounds,null);
  // Bounds are measured from the pen position at the baseline. Flooring and ceiling make a
  // whole-pixel box: Left 0.4 and Right 7.6 give left 0 and width 8.
  float advance=MathF.Round(widths[0]);var box=bounds[0];int left=(int)MathF.Floor(box.Left),top=(int)MathF.Floor(box.Top),width=(int)MathF.Ceiling(box.Right)-left,height=(int)MathF.Ceiling(box.Bottom)-top;
  if(width<=0||height<=0)return glyphs[text]=new(SKRectI.Empty,0,0,advance);
  // Wraps to a new row when the glyph does not fit across. When the bitmap is full, it resets at
  // the same scale and retries, so earlier glyphs are repacked as they are next requested.
  if(cursorX+width+Padding>AtlasSize){cursorX=Padding;cursorY+=rowHeight+Padding;rowHeight=0;}if(cursorY+height+Padding>AtlasSize){float saved=currentScale;Reset();EnsureScale(saved);return GetGlyph(text);}
  // Offsetting by left and top puts the box corner at the cursor. The stale snapshot is dropped so
  // the next Draw includes this glyph.
  atlasCanvas!.DrawText(text.ToString(),cursorX-left,cursorY-top,font,rasterPaint);var result=new Glyph(SKRectI.Create(cursorX,cursorY,width,height),left,top,advance);cursorX+=width+Padding;rowHeight=Math.Max(rowHeight,height);image?.Dispose();image=null;return glyphs[text]=result;
 }
 /// <summary>
 /// Keeps the typeface and paints, which only Dispose releases.
 /// </summary>
 private void Reset(){glyphs.Clear();image?.Dispose();image=null;atlasCanvas?.Dispose();atlasCanvas=null;bitmap?.Dispose();bitmap=null;font?.Dispose();font=null;}
 public void Dispose(){Reset();typeface?.Dispose();rasterPaint.Dispose();tintPaint.Dispose();}private readonly record struct Glyph(SKRectI Source,int OffsetX,int OffsetY,float Advance);
}
public readonly record struct AssistantGhostColors(SKColor Added,SKColor Erased,SKColor Previous);
public sealed record DynamicInputField(string Text,bool Focused=false,bool Locked=false){public SKPoint?At{get;init;}}
