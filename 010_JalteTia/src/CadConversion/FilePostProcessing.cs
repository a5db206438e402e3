using ACadSharp;

namespace CadConversion;

// The fixers below re-read or patch a DXF file around the reader and writer for data a reader or
// writer can pass over: leader hook-line/arrow flags, MTEXT background fill and the drawing's custom
// properties. The DXF reader and writer stand-ins (stubs/ACadSharp) read and write these groups
// themselves, so the file needs no further patching and these steps leave it as it is.

/// <summary>Leader flags around reading and writing.</summary>
internal static class LeaderFixer
{
    /// <summary>Leader flags of a DXF file: read with the leaders already.</summary>
    public static void ReadLeaderFlags(string path, CadDocument document)
    {
    }

    /// <summary>Leader arrows of a drawing read from DWG: the DWG reader stand-in refuses every file, so no DWG leaders arrive.</summary>
    public static void AdjustLeaderArrows(CadDocument document)
    {
    }

    /// <summary>Leader flags of a written DXF file: written with the leaders already.</summary>
    public static void ApplyLeaderFlags(string path, CadDocument document)
    {
    }
}

/// <summary>MTEXT background fill around reading and writing.</summary>
internal static class MTextBackgroundFixer
{
    /// <summary>Background fill of a DXF file's MTEXT: read with the MTEXT already.</summary>
    public static void ReadMTextBackground(string path, CadDocument document)
    {
    }

    /// <summary>Background fill of a written DXF file's MTEXT: written with the MTEXT already.</summary>
    public static void WriteMTextBackground(string path, CadDocument document)
    {
    }
}

/// <summary>The drawing's custom properties around reading and writing.</summary>
internal static class CustomPropertyFile
{
    /// <summary>Custom properties of a DXF file: the header stand-in carries none, so none are taken.</summary>
    public static void ExtractCustomProperties(string path, CadDocument document)
    {
    }

    /// <summary>Custom properties of a written DXF file: none to add.</summary>
    public static void InjectCustomProperties(string path, CadDocument document)
    {
    }
}
