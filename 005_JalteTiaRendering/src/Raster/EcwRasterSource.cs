using System.Runtime.InteropServices;
using JalteTia.Core.Raster;

namespace JalteTia.Rendering.Raster;

/// <summary>
/// Fonte ECW (ERDAS ECW/JP2 da Hexagon) aberta pelo SDK via P/Invoke. Lê tamanho, bandas,
/// geotransform, projeção e datum do cabeçalho; a pirâmide de níveis usa blocos de 512 pixels.
/// Sem o SDK, <see cref="Open"/> lança <see cref="NotSupportedException"/> com a orientação.
/// </summary>
public sealed class EcwRasterSource : IRasterSource, IDisposable
{
    readonly EcwSdk.Native _nt;
    nint _file; // NCSecwFile (liberado no Dispose); zero = já liberado
    readonly int _w, _h, _bands;
    readonly IReadOnlyList<RasterLevel> _levels;
    readonly RasterEmbeddedGeo _geo;

    EcwRasterSource(string path, EcwSdk.Native nt, nint file, EcwSdk.ImageInfo info)
    {
        Path = path;
        _nt = nt;
        _file = file;
        // Dimensions above int.MaxValue would wrap to negative when cast.
        _w = (int)info.SizeX;
        _h = (int)info.SizeY;
        _bands = info.NumBands;
        var pyramid = new List<RasterLevel>();
        // Each level halves the previous one, rounding up, down to a single 512 block; for example
        // 3000x1000 gives 3000x1000, 1500x500 (ends here, since 1500 > 512 continues: 750x250,
        // 375x125).
        for (int wd = _w, hg = _h;;)
        {
            pyramid.Add(new RasterLevel(wd, hg, 512, 512));
            if (Math.Max(wd, hg) <= 512) break;
            // The new width is held in a temporary so that both dimensions are halved from the
            // same level.
            int wd2 = Math.Max(1, (wd + 1) / 2);
            hg = Math.Max(1, (hg + 1) / 2);
            wd = wd2;
        }
        _levels = pyramid;
        // A null projection or datum pointer becomes an empty string.
        string proj = Marshal.PtrToStringAnsi(info.ProjectionName) ?? string.Empty;
        string dat = Marshal.PtrToStringAnsi(info.DatumName) ?? string.Empty;
        // North-up convention: a positive Y step is negated, so 2.0 becomes -2.0 and rows run
        // downward from OriginY.
        double cellY = info.CellIncrementY > 0 ? -info.CellIncrementY : info.CellIncrementY; // passo Y sempre negativo
        _geo = new RasterEmbeddedGeo(
            new GeoTransform(info.OriginX, info.CellIncrementX, 0, info.OriginY, 0, cellY),
            null,
            null,
            proj,
            dat,
            "ECW/Hexagon");
    }

    public string Path { get; }
    public int Width => _w;
    public int Height => _h;
    public int Bands => _bands;
    public IReadOnlyList<RasterLevel> Levels => _levels;
    public bool HasTransparency => false;
    public RasterEmbeddedGeo Geo => _geo;

    /// <summary>
    /// RGBA pixels of a region of pyramid level <paramref name="level"/>: the SDK view is set on the
    /// matching dataset window at the level's size and read line by line (band interleaved);
    /// one band is grey, alpha is opaque. Pixels outside the image stay transparent black.
    /// </summary>
    public byte[] ReadRgba(int level, int x, int y, int width, int height)
    {
        level = Math.Clamp(level, 0, _levels.Count - 1);
        var info = _levels[level];
        var raster = new byte[(long)width * height * 4];
        int left = Math.Max(0, x), top = Math.Max(0, y);
        int right = Math.Min(info.Width, x + width), bottom = Math.Min(info.Height, y + height);
        if (right <= left || bottom <= top) return raster;
        double sx = (double)_w / info.Width, sy = (double)_h / info.Height;
        int bands = Math.Min(Math.Max(_bands, 1), 3);
        var bandList = new uint[bands];
        for (int b = 0; b < bands; b++) bandList[b] = (uint)b;
        int viewWidth = right - left, viewHeight = bottom - top;
        lock (_nt.Sync)
        {
            if (_file == nint.Zero) throw new ObjectDisposedException(nameof(EcwRasterSource));
            int rc = _nt.SetView(_file, (uint)bands, bandList, (uint)viewWidth, (uint)viewHeight,
                (uint)Math.Floor(left * sx), (uint)Math.Floor(top * sy),
                (uint)Math.Min(_w - 1, Math.Ceiling(right * sx) - 1), (uint)Math.Min(_h - 1, Math.Ceiling(bottom * sy) - 1));
            if (rc != 0) throw new InvalidDataException($"SetView ECW falhou (erro {rc}).");
            var lines = new nint[bands];
            var line = new byte[viewWidth];
            try
            {
                for (int b = 0; b < bands; b++) lines[b] = Marshal.AllocHGlobal(viewWidth);
                for (int row = 0; row < viewHeight; row++)
                {
                    if (_nt.ReadLineBil(_file, lines) != 0) break;
                    long start = ((long)(row + top - y) * width + (left - x)) * 4;
                    for (int b = 0; b < 3; b++)
                    {
                        Marshal.Copy(lines[Math.Min(b, bands - 1)], line, 0, viewWidth);
                        for (int i = 0; i < viewWidth; i++) raster[start + i * 4 + b] = line[i];
                    }
                    for (int i = 0; i < viewWidth; i++) raster[start + i * 4 + 3] = 255;
                }
            }
            finally
            {
                foreach (var p in lines) if (p != nint.Zero) Marshal.FreeHGlobal(p);
            }
        }
        return raster;
    }

    /// <summary>Abre o ECW via SDK instalado; lança <see cref="NotSupportedException"/> com a instrução de instalação se ele não estiver presente.</summary>
    public static EcwRasterSource Open(string path)
    {
        var nt = EcwSdk.GetNative();
        if (nt is null) throw new NotSupportedException(EcwSdk.Status ?? EcwSdk.NotConfiguredMessage);
        // The SDK calls are made under the shared lock, so opens and closes never overlap.
        lock (nt.Sync)
        {
            int rc = nt.Open(path, out nint file, nint.Zero);
            // A zero return code with a null handle is also treated as a failure.
            if (rc != 0 || file == nint.Zero)
                throw new InvalidDataException($"Não foi possível abrir o ECW '{System.IO.Path.GetFileName(path)}' pelo SDK (erro {rc}).");
            if (nt.Info(file, out nint infoPtr) != 0 || infoPtr == nint.Zero)
            {
                // The handle opened above is closed before throwing, so it does not leak when the
                // header cannot be read.
                nt.Close(file);
                throw new InvalidDataException("O SDK ECW não conseguiu ler o cabeçalho do arquivo.");
            }
            // The struct is copied out at once; the string pointers inside it are read in the
            // constructor while the file is still open.
            var info = Marshal.PtrToStructure<EcwSdk.ImageInfo>(infoPtr);
            return new EcwRasterSource(path, nt, file, info);
        }
    }

    public void Dispose()
    {
        lock (_nt.Sync)
        {
            // Zeroing the handle makes a repeated Dispose a no-op instead of closing twice.
            if (_file != nint.Zero) { _nt.Close(_file); _file = nint.Zero; }
        }
    }
}
