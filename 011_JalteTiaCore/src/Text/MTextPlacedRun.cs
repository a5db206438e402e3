namespace JalteTia.Core.Text;

/// <summary>
/// A run of text placed at an absolute position, used by the paragraph
/// layout engine for measured MTEXT output.
/// </summary>
/// <param name="Text">The text of this run.</param>
/// <param name="X">The left edge of the run on the baseline.</param>
/// <param name="Y">The baseline y in drawing space.</param>
/// <param name="Format">The character formatting this run was measured with.</param>
public sealed record MTextPlacedRun(string Text, double X, double Y, MTextCharFormat Format);
