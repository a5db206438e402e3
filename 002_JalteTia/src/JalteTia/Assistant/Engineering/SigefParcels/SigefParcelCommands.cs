using System.Threading;
using JalteTia.Assistant.Engineering.Areas;
using JalteTia.Editor.Commands;
using JalteTia.Editor.Input;
using SkiaSharp;

namespace JalteTia.Assistant.Engineering.SigefParcels;

/// <summary>
/// Registra SIGEFPARCELS (Croqui SIGEF) e AREAIMPORT (importar área do PDF).
/// </summary>
public static class SigefParcelCommands
{
    /// <summary>
    /// Zero until the first EnsureRegistered call, then one for the rest of the process; it is
    /// never reset.
    /// </summary>
    private static int _done;

    /// <summary>
    /// Safe to call repeatedly from any startup path; later calls do nothing.
    /// </summary>
    public static void EnsureRegistered()
    {
        // Exchange sets the flag and returns the prior value atomically, so when several threads
        // race, only the first sees 0 and registers; a plain check-then-set could register both
        // commands twice.
        if (Interlocked.Exchange(ref _done, 1) == 0)
            EditorCommands.Register([new SigefParcelsCommand(), new AreaImportCommand()]);
    }
}

// ═════════════════════════════════════════════════════════════════════════════════════
// Tema — cores do FormPictureSpace, injetáveis, para o preview do PDF e o render do croqui
// acompanharem o tema em vez de chumbar aqui.
// ═════════════════════════════════════════════════════════════════════════════════════

/// <summary>Cores que o renderizador do croqui e o preview do PDF aplicam.</summary>
public readonly record struct SigefPreviewTheme(
    SKColor Paper,
    SKColor Ink,
    SKColor Dim,
    SKColor Warn,
    SKColor Accent,
    SKColor Error)
{
    /// <summary>Claro — tons fixos do tema "Light".</summary>
    public static SigefPreviewTheme Light { get; } = new(
        Paper: new SKColor(0xFB, 0xFC, 0xFD),
        Ink: new SKColor(0x1D, 0x23, 0x2B),
        Dim: new SKColor(0x7A, 0x82, 0x8C),
        Warn: new SKColor(0xC2, 0x6A, 0x00),
        Accent: new SKColor(0x1C, 0x7F, 0xD6),
        Error: new SKColor(0xB3, 0x26, 0x1E));

    /// <summary>Deriva das cores do FormPictureSpace informado.</summary>
    public static SigefPreviewTheme Of(FormPictureSpace s) => new(
        Paper: new SKColor((uint)s.Paper), Ink: new SKColor((uint)s.Ink), Dim: new SKColor((uint)s.Dim),
        Warn: new SKColor((uint)s.Warn), Accent: new SKColor((uint)s.Accent), Error: new SKColor((uint)s.Error));
}
