using System.Collections.Generic;

namespace JalteTia.Rendering.Live;

/// <summary>
/// Bir karede çizilecek şeylerin malzemesi: açılmakta olan şekiller, ışımalar ve kalem ucunun gösterilip gösterilmeyeceği.
/// </summary>
public sealed record LiveFrame(
    IReadOnlyList<LiveDraw> Draws,
    IReadOnlyList<LiveGlow> Glows,
    bool ShowTip)
{
    /// <summary>Ne çizilecek şekil ne de ışıma varsa kare boştur.</summary>
    public bool IsEmpty => Draws.Count == 0 && Glows.Count == 0;
}
