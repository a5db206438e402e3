using System.Reflection;
using JalteTia.Core.Geometry;

namespace JalteTia.Core.Model;

/// <summary>
/// Sayfa kurulumu / yazdırma seçenekleri modeli: ad, yazıcı/cihaz, kağıt, boyut, marj, döndürme,
/// ölçek, çizim alanı, önizleme penceresi, stil ve yazdırma bayrakları.
/// </summary>
public sealed class PageSetup
{
    public const string NoDevice = "none_device";
    public const string PdfDevice = "Umbrella PDF.pc3";
    public const string PngDevice = "Umbrella PNG.pc3";

    /// <summary>
    /// Bit masks within Flags; each bool property below toggles exactly one bit.
    /// </summary>
    private const int CenteredFlag = 0x0004;
    private const int PlotViewportBorders = 0x0008;
    private const int UseStandardScale = 0x0010;
    private const int PlotPlotStyles = 0x0020;
    private const int ScaleLineweights = 0x0040;
    private const int PlotLineweights = 0x0080;
    private const int DoNotPlotViewports = 0x0200;

    /// <summary>Sayfa kurulumunun adı.</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>Seçili plot cihazının özgün adı.</summary>
    public string Device { get; set; } = PageSetup.NoDevice;

    /// <summary>Seçili kağıt boyutunun adı.</summary>
    public string PaperName { get; set; } = PaperSizes.Iso[3].Name;

    /// <summary>Kağıt genişliği (mm).</summary>
    public double PaperWidth { get; set; } = 297.0;

    /// <summary>Kağıt yüksekliği (mm).</summary>
    public double PaperHeight { get; set; } = 420.0;

    /// <summary>Sol kenar boşluğu (mm).</summary>
    public double MarginLeft { get; set; }

    /// <summary>Alt kenar boşluğu (mm).</summary>
    public double MarginBottom { get; set; }

    /// <summary>Sağ kenar boşluğu (mm).</summary>
    public double MarginRight { get; set; }

    /// <summary>Üst kenar boşluğu (mm).</summary>
    public double MarginTop { get; set; }

    /// <summary>0..3, her adım 90° saat yönünde.</summary>
    public int Rotation { get; set; } = 1;

    /// <summary>Birim seçimi mm (false) veya inç (true).</summary>
    public bool Inches { get; set; }

    /// <summary>Çizim alanı.</summary>
    public PlotArea Area { get; set; } = PlotArea.Layout;

    /// <summary>X ofseti.</summary>
    public double OriginX { get; set; }

    /// <summary>Y ofseti.</summary>
    public double OriginY { get; set; }

    /// <summary>Çizim ölçeği, kağıt birimi cinsinden.</summary>
    public double PaperUnits { get; set; } = 1.0;

    /// <summary>Çizim ölçeği, çizim birimi cinsinden.</summary>
    public double DrawingUnits { get; set; } = 1.0;

    /// <summary>Standart ölçek tipi (0: kağıda sığdır).</summary>
    public int StandardScaleType { get; set; } = 16;

    /// <summary>Standart ölçek oranı.</summary>
    public double StandardScale { get; set; } = 1.0;

    /// <summary>Stil sayfası adı.</summary>
    public string StyleSheet { get; set; } = string.Empty;

    /// <summary>Yazdırılacak görünümün adı.</summary>
    public string ViewName { get; set; } = string.Empty;

    /// <summary>Yazdırma penceresinin en küçük X köşesi.</summary>
    public double WindowMinX { get; set; }

    /// <summary>Yazdırma penceresinin en küçük Y köşesi.</summary>
    public double WindowMinY { get; set; }

    /// <summary>Yazdırma penceresinin en büyük X köşesi.</summary>
    public double WindowMaxX { get; set; }

    /// <summary>Yazdırma penceresinin en büyük Y köşesi.</summary>
    public double WindowMaxY { get; set; }

    /// <summary>Yazdırma bayrakları.</summary>
    public int Flags { get; set; } = DoNotPlotViewports | PlotLineweights | PlotPlotStyles | UseStandardScale;

    /// <summary>Ortala.</summary>
    public bool Centered
    {
        // Each flag setter sets or clears only its own bit and leaves the others as they were.
        get => (Flags & CenteredFlag) != 0;
        set => Flags = value ? Flags | CenteredFlag : Flags & ~CenteredFlag;
    }

    /// <summary>Kâğıda sığdır (standart ölçek tipi 0).</summary>
    public bool FitToPaper
    {
        // Fit to paper is tied to scale type 0, not to a flag bit.
        get => StandardScaleType == 0;
        set
        {
            // Turning fit off always restores type 16 and sets the standard scale bit, discarding
            // any previous type.
            StandardScaleType = value ? 0 : 16;
            Flags = value ? Flags & ~UseStandardScale : Flags | UseStandardScale;
        }
    }

    /// <summary>Çizgi kalınlıklarını ölçekle.</summary>
    public bool ScaleLineWeights
    {
        get => (Flags & ScaleLineweights) != 0;
        set => Flags = value ? Flags | ScaleLineweights : Flags & ~ScaleLineweights;
    }

    /// <summary>Yazdırma stillerini kullan.</summary>
    public bool PlotWithStyles
    {
        get => (Flags & PlotPlotStyles) != 0;
        set => Flags = value ? Flags | PlotPlotStyles : Flags & ~PlotPlotStyles;
    }

    /// <summary>Çizgi kalınlıklarını çiz.</summary>
    public bool PlotLineWeights
    {
        get => (Flags & PlotLineweights) != 0;
        set => Flags = value ? Flags | PlotLineweights : Flags & ~PlotLineweights;
    }

    /// <summary>Kâğıt boşluğu sonda.</summary>
    public bool PaperSpaceLast
    {
        // Uses the same 0x0200 bit as DoNotPlotViewports, which is on by default.
        get => (Flags & 0x200) != 0;
        set => Flags = value ? Flags | 0x200 : Flags & ~0x200;
    }

    /// <summary>Kâğıt boşluğu nesnelerini gizle.</summary>
    public bool HidePaperSpaceObjects
    {
        // Uses the PlotViewportBorders bit.
        get => (Flags & PlotViewportBorders) != 0;
        set => Flags = value ? Flags | PlotViewportBorders : Flags & ~PlotViewportBorders;
    }

    /// <summary>Cihaz bir dosya çıktısı mı (PDF/PNG).</summary>
    public bool IsFileDevice => Device is PageSetup.PdfDevice or PageSetup.PngDevice;

    /// <summary>Döndürme 2 veya 3 ise sayfa ters basılır.</summary>
    public bool UpsideDown
    {
        // Only the two low bits of Rotation count; bit 1 means upside down.
        get => (Rotation & 3) >= 2;
        // Keeps the quarter-turn bit and replaces only the half-turn bit.
        set => Rotation = (Rotation & 1) | (value ? 2 : 0);
    }

    /// <summary>Kağıt birimi / çizim birimi oranı.</summary>
    public double ScaleFactor => DrawingUnits > 0 ? PaperUnits / DrawingUnits : 1.0;

    /// <summary>Cihaz adının kullanıcı için gösterilen açıklaması.</summary>
    public string DeviceDisplayName => PageSetup.DeviceName(Device);

    /// <summary>Geçerli kağıt adının kullanıcı için gösterilen açıklaması.</summary>
    public string PaperDisplayName =>
        PaperSizes.All.FirstOrDefault(p => p.Name == PaperName)?.DisplayName
        ?? string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{PaperWidth:F2} x {PaperHeight:F2} {Strings.UnitMm}");

    /// <summary>Plot cihazının özgün adını kullanıcıya gösterilen bir ada çevirir.</summary>
    public static string DeviceName(string device) => device switch
    {
        PageSetup.NoDevice or "" => Strings.DeviceNone,
        PageSetup.PdfDevice => Strings.DevicePdfName,
        PageSetup.PngDevice => Strings.DevicePngName,
        _ => device,
    };

    /// <summary>Kâğıt boyutunu değiştirir; marjları sıfırlar, yönü ve ters basmayı korur.</summary>
    public void SetPaper(string name, double width, double height)
    {
        // Orientation and flip are read before the size changes, because Landscape depends on the
        // old size and rotation.
        var landscape = Landscape;
        var upsideDown = UpsideDown;
        PaperName = name;
        // Stored as portrait (width not above height); SetLandscape then chooses the rotation.
        PaperWidth = Math.Min(width, height);
        PaperHeight = Math.Max(width, height);
        // This overload always drops margins; the PaperSize overload keeps them.
        MarginLeft = MarginBottom = MarginRight = MarginTop = 0;
        SetLandscape(landscape);
        UpsideDown = upsideDown;
    }

    /// <summary>Standart kağıt boyutunu (<see cref="PaperSize"/>) uygular; tanımlı marjı varsa onu da getirir.</summary>
    public void SetPaper(PaperSize paper)
    {
        // Papers without margins go through the normalizing overload, so only margin papers keep
        // their given width/height order.
        if (!paper.HasMargins) { SetPaper(paper.Name, paper.Width, paper.Height); return; }
        var landscape = Landscape;
        var upsideDown = UpsideDown;
        PaperName = paper.Name;
        PaperWidth = paper.Width;
        PaperHeight = paper.Height;
        MarginLeft = paper.MarginLeft;
        MarginBottom = paper.MarginBottom;
        MarginRight = paper.MarginRight;
        MarginTop = paper.MarginTop;
        SetLandscape(landscape);
        UpsideDown = upsideDown;
    }

    /// <summary>Özel (adsız) bir kağıt boyutu uygular.</summary>
    public void SetCustomPaper(double width, double height) => SetPaper(
        string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{Strings.PaperCustomPrefix}{Math.Min(width, height):F1} x {Math.Max(width, height):F1} {Strings.UnitMm}"),
        width, height);

    /// <summary>Ölçek oranını ayarlar ve standart ölçek tipini sıfırlar.</summary>
    public void SetScale(double paperUnits, double drawingUnits)
    {
        PaperUnits = paperUnits;
        DrawingUnits = drawingUnits;
        // Any explicit ratio leaves fit-to-paper mode and resets the standard scale.
        StandardScaleType = 16;
        StandardScale = 1;
        // The standard scale bit is set only for a 1:1 ratio within 1e-12.
        Flags = Math.Abs(paperUnits - drawingUnits) < 1e-12 ? Flags | UseStandardScale : Flags & ~UseStandardScale;
    }

    /// <summary>Kağıt genişliği veya yüksekliği geçersiz (sıfır ya da negatif) mi.</summary>
    public bool IsEmpty => PaperWidth <= 0 || PaperHeight <= 0;

    /// <summary>Döndürme sonrası sayfa yatay mı.</summary>
    public bool Landscape => SheetWidthMm > SheetHeightMm;

    /// <summary>
    /// Odd rotations swap the sheet's width and height; negative rotations give a remainder of -1
    /// and do not count as turned.
    /// </summary>
    private bool Turned => Rotation % 2 == 1;

    /// <summary>Döndürme sonrası sayfanın mm cinsinden genişliği.</summary>
    private double SheetWidthMm => Turned ? PaperHeight : PaperWidth;
    private double SheetHeightMm => Turned ? PaperWidth : PaperHeight;

    /// <summary>Birim başına mm oranı; inç seçiliyse 1/25.4.</summary>
    private double UnitsPerMm => Inches ? 1.0 / 25.4 : 1.0;

    /// <summary>Döndürme sonrası (sol, alt, sağ, üst) sırasına göre marjlar:<br/>rot 0: sol/alt/sağ/üst<br/>rot 1: alt/sağ/üst/sol<br/>rot 2: sağ/üst/sol/alt<br/>rot 3: üst/sol/alt/sağ.</summary>
    public (double Left, double Bottom, double Right, double Top) SheetMargins =>
        (Rotation & 3) switch
        {
            1 => (MarginBottom, MarginRight, MarginTop, MarginLeft),
            2 => (MarginRight, MarginTop, MarginLeft, MarginBottom),
            3 => (MarginTop, MarginLeft, MarginBottom, MarginRight),
            _ => (MarginLeft, MarginBottom, MarginRight, MarginTop),
        };

    /// <summary>Döndürülmüş kâğıt sayfasının dikdörtgeni (sol alt marj ve ofset kadar kaydırılmış).</summary>
    public Rect2d Sheet
    {
        get
        {
            // Margins and offset are in mm and scaled into output units, e.g. 25.4 mm becomes 1
            // when Inches is true.
            var units = UnitsPerMm;
            var (left, bottom, _, _) = SheetMargins;
            // The origin is shifted so the printable corner sits at (0,0) before the offset is
            // applied.
            var x = -(left + OriginX) * units;
            var y = -(bottom + OriginY) * units;
            return new Rect2d(x, y, x + SheetWidthMm * units, y + SheetHeightMm * units);
        }
    }

    /// <summary>Marjları düşülmüş, yazdırılabilir alanın dikdörtgeni.</summary>
    public Rect2d Printable
    {
        get
        {
            var units = UnitsPerMm;
            var sheet = Sheet;
            var (left, bottom, right, top) = SheetMargins;
            // With 297 x 420 portrait, rotation 0 and 5/17 margins in mm, the printable area is
            // (0,0) to (287,386).
            return new Rect2d(sheet.MinX + left * units, sheet.MinY + bottom * units, sheet.MaxX - right * units, sheet.MaxY - top * units);
        }
    }

    /// <summary>Kağıda yeni yönü uygular; ters basma korunur.</summary>
    public void SetLandscape(bool landscape)
    {
        // A square paper counts as portrait, so asking for landscape turns it even though it looks
        // the same.
        var paperPortrait = PaperWidth <= PaperHeight;
        // A quarter turn is needed only when the wanted orientation differs from the stored paper;
        // the flip bit is kept.
        Rotation = (landscape == paperPortrait ? 1 : 0) | (UpsideDown ? 2 : 0);
    }

    /// <summary>Tüm sayfa kurulumu özellikleriyle aynı yeni bir örnek.</summary>
    public PageSetup Clone() => (PageSetup)MemberwiseClone();

    /// <summary>Bu örneğin yazılabilir tüm özelliklerini diğerinden kopyalar.</summary>
    public void CopyFrom(PageSetup other)
    {
        // Includes computed properties with public setters such as Centered and FitToPaper, so
        // later ones overwrite fields already set; StandardScaleType and Flags are copied again
        // afterwards so they match the source.
        foreach (var property in typeof(PageSetup).GetProperties()
            .Where(p => p.CanWrite && p.GetSetMethod() != null))
            { property.SetValue(this, property.GetValue(other)); }
        StandardScaleType = other.StandardScaleType;
        Flags = other.Flags;
    }

    /// <summary>Varsayılan sayfa kurulumu.</summary>
    public static PageSetup Default() => new();

    /// <summary>Model alanı için sayfa kurulumu: PDF cihazı, çizim sınırları, kağıda sığdır, ortalanmış, yatay.</summary>
    public static PageSetup ForModel()
    {
        // FitToPaper is set before Centered; both change Flags, and setting fit clears the
        // standard scale bit.
        var setup = new PageSetup { Device = PdfDevice, Area = PlotArea.Extents, FitToPaper = true, Centered = true };
        // Applied after the object is built so the rotation matches the default paper size.
        setup.SetLandscape(true);
        return setup;
    }
}
