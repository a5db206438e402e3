using Avalonia;
using Avalonia.Media.Imaging;
using JalteTia.Assistant.Engineering;

namespace JalteTia.App.Dialogs;

/// <summary>
/// Uma caixa do carimbo no desenho &#8211; a linha e a celula, a area em desenho
/// e o que a caixa recebe. O dado bruto fica na planilha
/// (<see cref="GeoStampFieldRow"/>).
/// </summary>
public sealed record GeoStampPreviewBox(
	int Row, int Cell, Rect Area, GeoStampContent Content);

/// <summary>
/// O carimbo desenhado, nao so listado &#8211; a imagem, as caixas com o que cada
/// uma recebe, a moldura e a escala de milimetro para fracao.
/// </summary>
public sealed record GeoStampPreview(
	Bitmap Image, System.Collections.Generic.IReadOnlyList<GeoStampPreviewBox> Boxes,
	Rect Frame, double MmToFraction);
