/*
 * Builds and manages the REURB document template, and composes each piece onto it. The template
 * comes from one of three levels: a per-drawing file, else a company file in the user folder, else
 * a factory model built in memory from the memorial factory docx. Import, Remove and Check
 * maintain the custom levels and validate their markers. Compose maps each marker name to a value
 * from a ReurbPiece, with sketch and signature blocks, and fills the chosen template. Pdf and
 * PlainText render that docx again, so the docx stays the single source for every output.
 */
using System.Globalization;
using System.Text;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using SkiaSharp;
using R = Localization.StringTable;

namespace JalteTia.Assistant.Engineering.Reurb;

/// <summary>Modelo .docx das peças do REURB: níveis (fábrica, empresa, desenho), composição, PDF e texto.</summary>
public static class ReurbDocModel
{
	public const string FileName = "REURB - Documento.docx";

	/// <summary>Marcador do título do croqui.</summary>
	public const string TitleSketchMarker = "titulo_croqui";

	/// <summary>Marcador do rodapé recorrente.</summary>
	public const string FooterMarker = "rodape";

	/// <summary>Proporção padrão do quadro do croqui.</summary>
	public const double SketchAspect = 1.55;

	/// <summary>Marcadores aceitos num modelo: os da peça + o do rodapé recorrente.</summary>
	public static IReadOnlyList<string> Markers { get; } =
	[
		R.GetString1683(),
		R.GetString10416(), R.GetString10417(), R.GetString2608(), R.GetString10418(), R.GetString1536(),
		R.GetString10419(), R.GetString5729(), R.GetString10420(), R.GetString1710(), R.GetString6020(),
		R.GetString10398(),
	];

	/// <summary>Linha de assinatura.</summary>
	static readonly string SignatureLine = new('_', 40);

	/// <summary>Marcadores que o modelo precisa ter.</summary>
	public static IReadOnlyList<string> Required { get; } =
	[
		R.GetString1683(),
		R.GetString2608(), R.GetString1536(), R.GetString6020(),
	];

	/// <summary>
	/// Lazy with the default thread-safety mode, so the factory docx is built on first access and
	/// then shared by every caller, including concurrent ones.
	/// </summary>
	static readonly Lazy<byte[]> FactoryModel = new(() => BuildMemorialDocx(R.GetString16854()));

	/// <summary>Modelo de fábrica, montado uma vez a partir do memorial de fábrica.</summary>
	public static byte[] Factory() => FactoryModel.Value;

	/// <summary>Modelo da empresa, na pasta do usuário.</summary>
	public static string CompanyPath => Path.Combine(DocModels.UserFolder, R.GetString10397());

	/// <summary>Modelo desta peça para este desenho (substitui o da empresa).</summary>
	public static string? ProjectPath(string? drawingPath)
	{
		// A null folder means the drawing has no project location, so there is no project level
		// and callers fall back to the company or factory model.
		var d = DocModels.ProjectFolder(drawingPath);
		return d is null ? null : Path.Combine(d, R.GetString10397());
	}

	/// <summary>Caminho do modelo EXPLÍCITO de um nível, sem cair para outro nível.</summary>
	public static string? PathOf(DocModelLevel level, string? drawingPath) => level switch
	{
		DocModelLevel.Company => CompanyPath,
		DocModelLevel.Project => ProjectPath(drawingPath),
		_ => null,
	};

	/// <summary>Modelo em uso neste desenho: o do desenho, senão o da empresa; <see cref="DocModelLevel.Factory"/> = nenhum
	/// personalizado.</summary>
	public static DocModelLevel InUse(string? drawingPath)
	{
		var project = ProjectPath(drawingPath);
		// The project file wins over the company file, and only existence is checked here. A file
		// that exists but can't be read is handled by Bytes.
		return project is not null && File.Exists(project) ? DocModelLevel.Project
			: File.Exists(CompanyPath) ? DocModelLevel.Company
			: DocModelLevel.Factory;
	}

	/// <summary>
	/// Returns the bytes of the template in use, resolved with the same precedence as InUse.
	/// </summary>
	public static byte[] Bytes(string? drawingPath)
	{
		// For the Factory level PathOf returns null, so control goes straight to the built-in
		// model.
		var path = PathOf(InUse(drawingPath), drawingPath);
		if (path is not null)
			try { return File.ReadAllBytes(path); }
			catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
		// Reached when no custom file applies or reading it failed with an I/O or access error. A
		// file deleted between InUse and the read also lands here.
		return Factory();
	}

	/// <summary>Obrigatórios que faltarem e marcadores desconhecidos do modelo.</summary>
	public static List<string> Check(IReadOnlyCollection<string> markers)
	{
		// Company-wide markers count as known, so a template that uses them is not flagged as
		// unknown.
		var known = Markers.Concat(DocModels.CompanyMarkers).ToHashSet(StringComparer.Ordinal);
		var required = Required.Where(m => !markers.Contains(m));
		var unknown = markers.Where(m => !known.Contains(m)).Distinct(StringComparer.Ordinal);
		// Missing required markers come first, then unknown ones, each listed once. For example,
		// markers {A, X, X} with A required and X unknown give one "missing" entry per other
		// required marker, then a single entry for X.
		var missing = required.Select(m => R.GetString15312() + m + R.GetString15313()).ToList();
		missing.AddRange(unknown.Select(m => R.GetString15314() + m + R.GetString15315()));
		return missing;
	}

	/// <summary>Grava o modelo escolhido NO NÍVEL pedido. Valida ANTES de gravar (um docx que não carrega não vira modelo
	/// ativo); devolve o que faltou.</summary>
	public static DocModelImport Import(DocModelLevel level, string? drawingPath, string path)
	{
		byte[] file;
		IReadOnlyList<string> markers;
		// Reading and marker parsing happen before anything is written, so an unreadable or
		// malformed docx returns a failure and the current template at that level is left
		// untouched.
		try { file = File.ReadAllBytes(path); markers = DocModels.Markers(file); }
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
			or DocumentFormat.OpenXml.Packaging.OpenXmlPackageException or InvalidDataException
			or FormatException or ArgumentException)
			{ return new DocModelImport(false, new[] { R.GetString5736() + ex.Message }); }
		// Only Company and Project have a target. Factory, or Project without a drawing folder,
		// throws instead of returning a result.
		var target = PathOf(level, drawingPath) ?? throw new InvalidOperationException(level == DocModelLevel.Project ? R.GetString8844() : R.GetString5741());
		Directory.CreateDirectory(Path.GetDirectoryName(target)!);
		File.WriteAllBytes(target, file);
		// The import succeeds even when markers are missing or unknown; those are returned as
		// warnings alongside the saved file.
		return new DocModelImport(true, Check(markers));
	}

	/// <summary>Apaga o arquivo daquele nível; devolve false se não havia. Idempotente.</summary>
	public static bool Remove(DocModelLevel level, string? drawingPath)
	{
		var path = PathOf(level, drawingPath);
		// Factory, or a level with no file, reports false, so repeated calls are harmless.
		if (path is null || !File.Exists(path)) return false;
		File.Delete(path);
		return true;
	}

	/// <summary>O <c>.docx</c> da peça composto sobre o modelo.</summary>
	public static byte[] Docx(ReurbPiece piece, DocBrand brand, byte[] model) => Compose(piece, brand, model).Bytes;

	/// <summary>Uma peça composta + os vetores do seu croqui.</summary>
	public static ReurbComposed Compose(ReurbPiece piece, DocBrand brand, byte[] model)
	{
		// Vector painters keyed by marker name. Pdf passes them to the renderer so the sketch is
		// drawn as vectors rather than taken from the docx.
		var vectors = new Dictionary<string, Action<SKCanvas, SKRect>>(StringComparer.Ordinal);
		DocxSketch? sketchValue = null;
		if (piece.Sketch is { } s)
		{
			vectors[R.GetString5366()] = (c, r) => DocSketch.Draw(c, r, s);
			var vertices = s.Rings.SelectMany(e => e.Vertices).ToList();
			// Width-to-height ratio of the sketch's bounding box. The 1e-6 floor avoids dividing
			// by zero when all vertices share an X or a Y. For example, 30 wide and 50 tall gives
			// 0.6, which is below 0.8, so the frame uses aspect 1.15 and a height ratio of 0.72.
			var ratio = vertices.Count == 0 ? 1
				: Math.Max(1e-6, vertices.Max(v => v.X) - vertices.Min(v => v.X)) / Math.Max(1e-6, vertices.Max(v => v.Y) - vertices.Min(v => v.Y));
			// Desenho mais alto que largo: quadro mais estreito e altura limitada.
			var tall = ratio < 0.8;
			// The sketch's title model falls back to the description title when the table has no
			// title. The anchor header is the first cell of the first table row, or a string-table
			// default when the table is empty.
			sketchValue = new DocxSketch { Title = piece.SketchTitle, TitleModel = piece.TableTitle.Length > 0 ? piece.TableTitle : piece.DescriptionTitle,
				Draw = (c, r) => DocSketch.Draw(c, r, s), Inline = true, Aspect = tall ? 1.15 : SketchAspect,
				HeightRatio = tall ? 0.72 : 0, AnchorHeader = piece.Rows.Count > 0 && piece.Rows[0].Count > 0 ? piece.Rows[0][0] : R.GetString4488() };
		}
		// Separate signature blocks are used only with at least one signer and a non-blank
		// technician. Otherwise the technician's signature fills the signature marker inline.
		var signed = piece.Signers.Count > 0 && piece.Technician.Trim().Length > 0;
		var docx = new DocxContent
		{
			Value = m => m.Name switch
			{
				var n when n == R.GetString1683() => DocxValue.Text(piece.Title, null),
				var n when n == R.GetString10416() => Identity(piece.Identification),
				var n when n == R.GetString10417() => Identity(piece.DescriptionTitle),
				var n when n == R.GetString2608() => piece.Description.Count > 0 ? new DocxValue { Blocks = piece.Description.Select(l => new DocxBlock(l)).ToList(), Spaced = true, Justify = true } : DocxValue.Nothing,
				var n when n == R.GetString10418() => piece.Rows.Count == 0 ? DocxValue.Nothing : Identity(piece.TableTitle),
				var n when n == R.GetString1536() => piece.Rows.Count == 0 ? DocxValue.Nothing : new DocxValue { Blocks = new[] { new DocxBlock(string.Empty) { Rows = piece.Rows, Fit = true } } },
				var n when n == R.GetString10419() => sketchValue is null ? DocxValue.Nothing : Identity(piece.SketchTitle),
				var n when n == R.GetString5729() => DocxValue.Nothing,
				var n when n == R.GetString10420() => piece.Occupant is { Count: > 0 } o ? Identity(o) : DocxValue.Nothing,
				var n when n == R.GetString1710() => Identity(piece.PlaceDate),
				var n when n == R.GetString6020() => signed ? DocxValue.Nothing : Identity(Signature(piece.Technician)),
				_ => null,
			},
			Brand = brand,
			Sketch = sketchValue,
			Signatures = signed
				? [.. new[] { piece.Technician }.Concat(piece.Signers)
					.Select<string, IReadOnlyList<DocxBlock>>(signer => [new DocxBlock(SignatureLine), new DocxBlock(Signature(signer))])]
				: [],
			Running = new Dictionary<string, string>(StringComparer.Ordinal)
			{
				[R.GetString10398()] = ReurbText.Join(R.GetString3085(), new[] { piece.Footer.Length > 0 ? piece.Footer : piece.FileTitle, piece.Nucleus }),
			},
			Title = piece.FileTitle.Length > 0 ? piece.FileTitle : piece.Title,
		};
		// Only the filled bytes and the vector painters leave here. Marker names that the Value
		// switch doesn't list map to null, which is distinct from DocxValue.Nothing.
		return new ReurbComposed(DocxFill.Fill(model, docx).Bytes, vectors);
	}

	/// <summary>Bloco de assinatura: a primeira linha entre aspas, as demais como vieram.</summary>
	static string Signature(string block)
	{
		// Splits on '\n', trims each line and drops empty ones. A blank block therefore gives an
		// empty string. For "Ana\nCREA 1" the first line is wrapped in the string-table delimiter
		// unless it already starts with it, and "CREA 1" follows unchanged.
		var b = block.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
		return b.Length == 0 ? string.Empty : string.Join(R.GetString194(), new[] { b[0].StartsWith(R.GetString5372(), StringComparison.Ordinal) ? b[0] : R.GetString5372() + b[0] + R.GetString5372() }.Concat(b.Skip(1)));
	}

	/// <summary>PDF do mesmo arquivo (o <c>.docx</c> é a matriz); os vetores desenham o croqui.</summary>
	public static byte[] Pdf(byte[] docx, string title, IReadOnlyDictionary<string, Action<SKCanvas, SKRect>>? vectors = null)
	{
		// The whole PDF is written into memory, then copied out with ToArray.
		using var pdf = new MemoryStream();
		DocLayout.WritePdf(pdf, DocxRender.Pages(docx, null, vectors), title);
		return pdf.ToArray();
	}

	/// <summary>Texto linear do documento, página a página.</summary>
	public static string PlainText(byte[] docx) =>
		string.Join(R.GetString194(), DocxRender.Pages(docx, null, null).Select(p => p.PlainText));

	/// <summary>
	/// Blank or whitespace-only text yields Nothing, so the marker produces no content.
	/// </summary>
	static DocxValue Identity(string block) =>
		block.Trim().Length == 0 ? DocxValue.Nothing
		: DocxValue.Text(block, null);

	/// <summary>
	/// Each name becomes its own left-aligned block. An empty list yields Nothing.
	/// </summary>
	static DocxValue Identity(IReadOnlyList<string> names) =>
		names.Count == 0 ? DocxValue.Nothing
		: new DocxValue { Blocks = names.Select(n => new DocxBlock(n) { Left = true }).ToList() };

	/// <summary>
	/// Builds the factory REURB model from the memorial factory docx. It keeps that docx's page
	/// setup and footer parts, replaces the body with fixed paragraphs, and redraws every footer.
	/// </summary>
	internal static byte[] BuildMemorialDocx(string title)
	{
		var factory = DocModels.Factory(DocKind.Memorial);
		using var stream = new MemoryStream();
		// The bytes are copied into an expandable MemoryStream. A MemoryStream wrapped around the
		// array directly could not grow when the edited package is saved.
		stream.Write(factory, 0, factory.Length);
		stream.Position = 0;
		using (var word = WordprocessingDocument.Open(stream, true))
		{
			var main = word.MainDocumentPart ?? throw new InvalidDataException(R.GetString10399());
			var source = main.Document?.Body ?? throw new InvalidDataException(R.GetString10400());
			// The section properties are cloned before the body is cleared, because clearing would
			// remove them. A body with no SectionProperties makes First throw.
			var sectionProperties = (SectionProperties)source.Descendants<SectionProperties>().First().CloneNode(true);
			sectionProperties.RemoveAllChildren<SectionType>();
			// Image parts are found through the blips while the body still holds them. ToList
			// materializes the ids before any part is deleted, and the Parts check skips ids with
			// no matching part.
			foreach (var relation in source.Descendants<DocumentFormat.OpenXml.Drawing.Blip>().Select(b => b.Embed?.Value).OfType<string>().Distinct().ToList())
				if (main.Parts.Any(p => p.RelationshipId == relation)) main.DeletePart(relation);
			source.RemoveAllChildren();
			// Margens de 2 cm (1134 twips) à esquerda, à direita e embaixo.
			var margins = sectionProperties.GetFirstChild<PageMargin>();
			// 1134 twips = 2 cm. The top margin keeps the memorial's value.
			if (margins is not null) { margins.Left = 1134u; margins.Right = 1134u; margins.Bottom = 1134; }
			var pageSize = sectionProperties.GetFirstChild<PageSize>();
			// Usable width in twips. With the fallbacks this is 11906 − 1134 − 1134 = 9638, and it
			// sizes the footer table.
			var width = ((int)(pageSize?.Width?.Value ?? 11906u)) - (int)(margins?.Left?.Value ?? 1134u) - (int)(margins?.Right?.Value ?? 1134u);
			source.Append(
				Para(R.GetString10401(), 26, true, JustificationValues.Center, 120, 60, 0, true),
				Para(R.GetString10402(), 20, false, null, 60, 0, 276),
				Para(R.GetString10403(), 20, true, null, 280, 100, 0, true),
				Para(R.GetString10404(), 21, false, JustificationValues.Both, 0, 0, 300),
				Para(R.GetString10405(), 20, true, null, 280, 100, 0, true),
				Para(R.GetString10406(), 4, false, null, 0, 0, 0),
				Para(R.GetString10407(), 20, true, null, 280, 60, 0, true),
				Para(R.GetString10408(), 20, false, JustificationValues.Center),
				Para(R.GetString10409(), 20, false, null, 240, 0, 276),
				Para(R.GetString10410(), 21, false, JustificationValues.Right, 360, 0, 0, true),
				Para(SignatureLine, 20, false, JustificationValues.Center, 0, 0, 0, true),
				Para(R.GetString10411(), 20, false, JustificationValues.Center, 0, 0, 264),
				sectionProperties);
			foreach (var footer in main.FooterParts)
			{
				footer.Footer = Footer(width);
				footer.Footer.Save();
			}
			word.PackageProperties.Title = title;
		}
		// Read after the using block, because the package is written into the stream when the
		// WordprocessingDocument is disposed.
		return stream.ToArray();
	}

	/// <summary>
	/// FontSize is in half-points, so 20 is 10 pt and 16 is 8 pt. The same font is set for all four
	/// script ranges so that no range falls back to another font.
	/// </summary>
	static RunProperties Format(int size, bool bold = false, string? color = null)
	{
		var text = size.ToString(CultureInfo.InvariantCulture);
		var font = R.GetString3729();
		var properties = new RunProperties(new RunFonts { Ascii = font, HighAnsi = font, ComplexScript = font, EastAsia = font });
		if (bold) properties.Append(new Bold(), new BoldComplexScript());
		if (color is not null) properties.Append(new Color { Val = color });
		properties.Append(new FontSize { Val = text }, new FontSizeComplexScript { Val = text });
		return properties;
	}

	/// <summary>
	/// Spacing before and after is in twips. With the Auto rule, line is in 240ths of a line, so
	/// 276 means 1.15 lines. A value of 0 leaves the inherited line spacing alone.
	/// </summary>
	static Paragraph Para(string text, int size, bool bold = false, JustificationValues? alignment = null, int before = 0, int after = 0, int line = 0, bool keepWithNext = false)
	{
		var properties = new ParagraphProperties();
		if (keepWithNext) properties.Append(new KeepNext());
		var spacing = new SpacingBetweenLines { Before = before.ToString(CultureInfo.InvariantCulture), After = after.ToString(CultureInfo.InvariantCulture) };
		if (line > 0) { spacing.Line = line.ToString(CultureInfo.InvariantCulture); spacing.LineRule = LineSpacingRuleValues.Auto; }
		properties.Append(spacing);
		if (alignment.HasValue) properties.Append(new Justification { Val = alignment.Value });
		// The paragraph mark gets clones of a fresh Format result, because an OpenXml element can
		// have only one parent.
		properties.Append(new ParagraphMarkRunProperties(Format(size, bold).ChildElements.Select(c => c.CloneNode(true))));
		return new Paragraph(properties, new Run(Format(size, bold), new Text(text) { Space = SpaceProcessingModeValues.Preserve }));
	}

	static Footer Footer(int width)
	{
		// The left cell takes 72% of the width, truncated. For 9638 twips that is 6939, leaving
		// 2699 on the right, so the two cells always add up to the full width.
		var left = (int)(width * 0.72);
		var right = width - left;
		return new Footer(new Table(new TableProperties(
				new TableWidth { Width = width.ToString(CultureInfo.InvariantCulture), Type = TableWidthUnitValues.Dxa },
				new TableBorders(
					new TopBorder { Val = BorderValues.Single, Size = 4u, Color = R.GetString10412() },
					new LeftBorder { Val = BorderValues.Nil },
					new BottomBorder { Val = BorderValues.Nil },
					new RightBorder { Val = BorderValues.Nil },
					new InsideHorizontalBorder { Val = BorderValues.Nil },
					new InsideVerticalBorder { Val = BorderValues.Nil }),
				new TableLayout { Type = TableLayoutValues.Fixed },
				new TableCellMarginDefault(
					new TableCellLeftMargin { Width = 0, Type = TableWidthValues.Dxa },
					new TableCellRightMargin { Width = 0, Type = TableWidthValues.Dxa })),
			new TableGrid(new GridColumn { Width = left.ToString(CultureInfo.InvariantCulture) }, new GridColumn { Width = right.ToString(CultureInfo.InvariantCulture) }),
			new TableRow(
				CreateTableCell(left, JustificationValues.Left, CreateRun(R.GetString10413())),
				CreateTableCell(right, JustificationValues.Right,
					[CreateRun(R.GetString2946()), .. CreateFieldRuns(R.GetString10414()), CreateRun(R.GetString2037()), .. CreateFieldRuns(R.GetString10415())]))),
			new Paragraph(
				new ParagraphProperties(new SpacingBetweenLines { Before = R.GetString17(), After = R.GetString17(), Line = R.GetString8402(), LineRule = LineSpacingRuleValues.Exact }),
				new Run(Format(2))));
	}

	/// <summary>
	/// Each cell holds a single paragraph with the given alignment, and its width in dxa matches
	/// the matching grid column.
	/// </summary>
	internal static TableCell CreateTableCell(int width, JustificationValues alignment, params OpenXmlElement[] runs)
	{
		var paragraph = new Paragraph(new ParagraphProperties(new SpacingBetweenLines { Before = R.GetString10421(), After = R.GetString17() },
			new Justification { Val = alignment }));
		paragraph.Append(runs);
		return new TableCell(new TableCellProperties(new TableCellWidth { Width = width.ToString(CultureInfo.InvariantCulture), Type = TableWidthUnitValues.Dxa }), paragraph);
	}

	/// <summary>
	/// 8 pt text in the string-table color. Spaces are preserved, so leading or trailing blanks
	/// survive.
	/// </summary>
	internal static Run CreateRun(string value) => new(Format(16, color: R.GetString10422()), new Text(value) { Space = SpaceProcessingModeValues.Preserve });

	/// <summary>
	/// Emits a complex field as begin, code, separate, cached text and end runs, all in the same
	/// format. The cached text is what shows until the field is updated.
	/// </summary>
	internal static IEnumerable<OpenXmlElement> CreateFieldRuns(string field) => new OpenXmlElement[]
	{
		new Run(Format(16, color: R.GetString10422()), new FieldChar { FieldCharType = FieldCharValues.Begin }),
		new Run(Format(16, color: R.GetString10422()), new FieldCode(field) { Space = SpaceProcessingModeValues.Preserve }),
		new Run(Format(16, color: R.GetString10422()), new FieldChar { FieldCharType = FieldCharValues.Separate }),
		new Run(Format(16, color: R.GetString10422()), new Text(R.GetString3888())),
		new Run(Format(16, color: R.GetString10422()), new FieldChar { FieldCharType = FieldCharValues.End }),
	};
}
