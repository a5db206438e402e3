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
