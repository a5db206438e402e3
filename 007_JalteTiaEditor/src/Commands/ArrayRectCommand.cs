/*
 * Builds a rectangular array by prompting for counts, spacings, base point and row angle, then
 * yields one move per copy. Creation and editing share the count and spacing fields of the nested
 * process, so values chosen while creating become the defaults offered when editing. The base
 * process calls the overridden prompt and transform methods. This code keeps the fields consistent
 * and turns them into offsets in the array's rotated frame.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

using B;

using JalteTia.Core.Geometry;
using JalteTia.Editor.Input;

namespace JalteTia.Editor.Commands;

public sealed class ArrayRectCommand : EditorCommand
{
  public override string Name => Localizer.CMD_ARRAY_RECT_CMD;
  public override string LocalName => Localizer.CMD_ARRAYRECT;
  public override IReadOnlyList<string> Aliases => [];
  public override string Description => Localizer.ARRAY_RECT_DESC;

  /// <summary>
  /// Starts the process with a null selection, the same path the internal overload takes when no
  /// entities are supplied.
  /// </summary>
  public override Task RunAsync(EditorSession session) =>
    new RectArrayProcess(session, LocalName).ExecuteAsync(null);

  // Entrada do comando: uma nova matriz ou uma seleção já feita passam pelo
  // mesmo processo.
  internal static Task RunAsync(EditorSession session, string localName, List<JalteTia.Core.Entities.Entity>? selection) =>
    (new RectArrayProcess(session, localName).ExecuteAsync(selection));

  // Processo da matriz retangular: linhas ao longo de Y, colunas ao longo de X
  // e níveis em Z, todos girados pelo ângulo de linha.
  private sealed class RectArrayProcess : ArrayRectCommandProcessBase
  {
    private string localName;

    // Textos dos prompts do comando.
    public const string CountCornerPromptText = "Especifique canto oposto para o número de itens ou [ponto Base/Ângulo/Contagem] <Contagem>:";
    public const string SpacingCornerPromptText = "Especificar canto oposto para espaçar itens ou [Espaçamento] <Espaçamento>:";
    public const string EditPromptText = "Selecione Alça para editar a matriz ou [ASsociativa/ponto Base/Linhas/Colunas/Níveis/saIr]<saIr>:";
    public const string RowAnglePromptText = "Especificar ângulo de linha <{0}>:";

    /// <summary>
    /// The defaults give a 4 by 4 grid with one level. Row and column spacing stay zero until
    /// PromptCreateAsync derives them from the extents of the items.
    /// </summary>
    public RectArrayProcess(EditorSession session, string localName) : base(session)
    {
      this.localName = localName;
      this.rowCount = 4;
      this.columnCount = 4;
      this.levelCount = 1;
      this.levelSpacing = 1d;
    }

    // Teclas do prompt do canto que define a contagem.
    private static readonly KeywordList CornerKeywords =
      KeywordList.Parse(Localizer.ARRAY_RECT_CORNER_KW_GLOBAL, Localizer.ARRAY_RECT_CORNER_KW_LOCAL);

    // Teclas do prompt do canto que define o espaçamento.
    private static readonly KeywordList SpacingKeywords =
      KeywordList.Parse(Localizer.ARRAY_RECT_SPACING_KW_GLOBAL, Localizer.ARRAY_RECT_SPACING_KW_LOCAL);

    // Teclas do prompt de edição da matriz.
    private static readonly KeywordList EditKeywords =
      KeywordList.Parse(Localizer.ARRAY_RECT_EDIT_KW_GLOBAL, Localizer.ARRAY_RECT_EDIT_KW_LOCAL);

    protected override string LocalName => this.localName;

    protected override string Type => Localizer.ARRAY_RECT_RESULT_TYPE;

    /// <summary>
    /// Row and column spacing may be negative: the sign places copies on the negative side of the
    /// base point in the rotated frame.
    /// </summary>
    private int rowCount;
    private int columnCount;
    private int levelCount;
    private double rowSpacing;
    private double columnSpacing;
    private double levelSpacing;
    private double rowElevation;
    private double rowAngle;

    // Edição da matriz já criada: cada opção pede seus valores e só os grava
    // quando todos foram informados; null indica cancelamento.
    protected override async Task<bool?> PromptEditAsync()
    {
      // Accepting the default keyword reaches the default branch and returns false, meaning no
      // option was edited.
      var r = await this.Session.GetKeywordAsync(new KeywordPrompt
      {
        Message = Localizer.ARRAY_RECT_EDIT_PROMPT,
        Keywords = RectArrayProcess.EditKeywords,
        Default = Localizer.ARRAY_KW_EXIT,
      });

      switch (r.Keyword)
      {
        case var kw when kw == Localizer.ARRAY_RECT_KW_ASSOCIATIVE:
          if (!await this.PromptAssociativeAsync())
            return null;
          return true;
        case var kw when kw == Localizer.ARRAY_RECT_KW_BASE_POINT:
          if (!await this.PromptBasePointAsync())
            return null;
          return true;
        // New values are held in locals and written to the fields only after every prompt
        // succeeds. Cancelling at the elevation prompt therefore leaves the old count and spacing
        // in place.
        case var kw when kw == Localizer.ARRAY_RECT_KW_LINES:
        {
          var count = await this.PromptCountAsync(Localizer.ARRAY_RECT_ROWS_PROMPT, this.rowCount);
          if (count is null)
            return null;
          var spacing = await this.PromptSpacingAsync(Localizer.ARRAY_RECT_ROW_SPACING_PROMPT, this.rowSpacing, count.Value, Localizer.ARRAY_RECT_ROWS_TOTAL_PROMPT);
          if (spacing is null)
            return null;
          // Elevação incremental entre linhas.
          var elevation = await this.Session.GetDistanceAsync(new DistancePrompt
          {
            Message = Localizer.ARRAY_RECT_ROW_ELEVATION_PROMPT + this.Session.FormatLinear(this.rowElevation) + Localizer.PROMPT_DEFAULT_CLOSE,
            Default = this.rowElevation,
            RequirePositive = false,
          });
          if (!elevation.IsOk)
            return null;
          this.rowCount = count.Value;
          this.rowSpacing = spacing.Value;
          this.rowElevation = elevation.Value;
          return true;
        }
        case var kw when kw == Localizer.ARRAY_RECT_KW_COLUMNS:
        {
          var count = await this.PromptCountAsync(Localizer.ARRAY_RECT_COLUMNS_PROMPT, this.columnCount);
          if (count is null)
            return null;
          var spacing = await this.PromptSpacingAsync(Localizer.ARRAY_RECT_COLUMN_SPACING_PROMPT, this.columnSpacing, count.Value, Localizer.ARRAY_RECT_COLUMNS_TOTAL_PROMPT);
          if (spacing is null)
            return null;
          this.columnCount = count.Value;
          this.columnSpacing = spacing.Value;
          return true;
        }
        case var kw when kw == Localizer.ARRAY_RECT_KW_LEVELS:
        {
          var count = await this.PromptCountAsync(Localizer.ARRAY_RECT_LEVELS_PROMPT, this.levelCount);
          if (count is null)
            return null;
          var spacing = await this.PromptSpacingAsync(Localizer.ARRAY_RECT_LEVEL_SPACING_PROMPT, this.levelSpacing, count.Value, Localizer.ARRAY_RECT_LEVELS_TOTAL_PROMPT);
          if (spacing is null)
            return null;
          this.levelCount = count.Value;
          this.levelSpacing = spacing.Value;
          return true;
        }
        // Any keyword without its own case, including the exit keyword, reports false.
        default:
          return false;
      }
    }

    // Converte o ângulo (radianos) para graus no sentido configurado na sessão.
    private double ToDisplayDegrees(double angle)
    {
      // Example: a stored angle of π/2 shows as 90 degrees, or as -90 when the session measures
      // angles clockwise.
      var angles = this.Session.Angles;
      var raiz = angles.Clockwise ? -angle : angle;
      return raiz * 180 / System.Math.PI;
    }

    // Criação: o primeiro canto define a contagem (ou Enter pede linhas e
    // colunas), o segundo canto define o espaçamento (ou Enter pede as
    // distâncias). Base e Ângulo voltam ao prompt do primeiro canto.
    protected override async Task<bool> PromptCreateAsync()
    {
      // An empty extent passes a size of zero to DefaultSpacing for both directions.
      var extents = this.Extents;
      this.columnSpacing = ArrayRectCommandProcessBase.DefaultSpacing(extents.IsEmpty ? 0d : extents.Max.X - extents.Min.X);
      this.rowSpacing = ArrayRectCommandProcessBase.DefaultSpacing(extents.IsEmpty ? 0d : extents.Max.Y - extents.Min.Y);

      while (true)
      {
        var corner = await this.Session.GetPointAsync(new PointPrompt
        {
          Message = Localizer.ARRAY_RECT_COUNT_CORNER_PROMPT,
          Keywords = RectArrayProcess.CornerKeywords,
          AllowNone = true,
          BasePoint = this.BasePoint,
        });

        // A cancelled prompt aborts creation. Base point and angle changes loop back so the corner
        // can be picked again with the new values.
        if (corner.IsCancel)
          return false;

        if (corner.IsKeyword(Localizer.ARRAY_RECT_KW_BASE_POINT))
        {
          if (!await this.PromptBasePointAsync())
            return false;
          continue;
        }

        if (corner.IsKeyword(Localizer.ARRAY_RECT_KW_ANGLE))
        {
          var angle = await this.Session.GetAngleAsync(new AnglePrompt
          {
            Message = string.Format(Localizer.ARRAY_RECT_ANGLE_PROMPT, this.Session.FormatDegrees(this.ToDisplayDegrees(this.rowAngle))),
            Default = this.rowAngle,
          });
          if (!angle.IsOk)
            return false;
          this.rowAngle = angle.Value;
          continue;
        }

        if (corner.IsOk)
        {
          // Contagem pela distância ÷ espaçamento (mínimo 1); o sinal do
          // deslocamento define o sentido da matriz.
          var d = Matrix3d.RotationZ(-this.rowAngle);
          var vetor = d.TransformVector(corner.Point - this.BasePoint);
          // Example: with spacing 10, a local X offset of -35 gives floor(3.5) + 1 = 4 columns,
          // and the spacing becomes -10. The 1e-9 covers exact multiples: an offset of 30 whose
          // quotient comes out as 2.9999999 still yields 4 columns, not 3.
          this.columnCount = System.Math.Max(1, (int)System.Math.Floor(System.Math.Abs(vetor.X) / this.columnSpacing + 1e-9) + 1);
          this.rowCount = System.Math.Max(1, (int)System.Math.Floor(System.Math.Abs(vetor.Y) / this.rowSpacing + 1e-9) + 1);
          this.columnSpacing = System.Math.CopySign(this.columnSpacing, vetor.X);
          this.rowSpacing = System.Math.CopySign(this.rowSpacing, vetor.Y);
        }
        else
        {
          // Reached when the prompt returns no cancel, no point and neither the base point nor the
          // angle keyword, as when Enter is pressed. The spacings keep the values derived from the
          // extents.
          var rows = await this.PromptCountAsync(Localizer.ARRAY_RECT_ROWS_PROMPT, this.rowCount);
          if (rows is null)
            return false;

          var columns = await this.PromptCountAsync(Localizer.ARRAY_RECT_COLUMNS_PROMPT, this.columnCount);
          if (columns is null)
            return false;

          this.rowCount = rows.Value;
          this.columnCount = columns.Value;
        }
        break;
      }

      // Runs once after the counts are fixed. A keyword or Enter here both fall through to the
      // typed distances below.
      var res = await this.Session.GetPointAsync(new PointPrompt
      {
        Message = Localizer.ARRAY_RECT_SPACING_CORNER_PROMPT,
        Keywords = RectArrayProcess.SpacingKeywords,
        AllowNone = true,
        BasePoint = this.BasePoint,
      });

      if (res.IsCancel)
        return false;

      if (res.IsOk)
      {
        var d2 = Matrix3d.RotationZ(-this.rowAngle);
        var vetor2 = d2.TransformVector(res.Point - this.BasePoint);
        // The corner marks the last copy, so the spacing is the offset divided by the number of
        // gaps. Example: 3 columns and a local X of 40 give spacing 20. A single column keeps its
        // spacing, which also avoids dividing by zero.
        this.columnSpacing = this.columnCount > 1 ? vetor2.X / (this.columnCount - 1) : this.columnSpacing;
        this.rowSpacing = this.rowCount > 1 ? vetor2.Y / (this.rowCount - 1) : this.rowSpacing;
        return true;
      }

      // Rows are asked before columns, and no total prompt is passed here, unlike the edit path.
      var rowDistance = await this.PromptSpacingAsync(Localizer.ARRAY_RECT_ROW_SPACING_PROMPT, this.rowSpacing, this.rowCount, null);
      if (rowDistance is null)
        return false;

      var columnDistance = await this.PromptSpacingAsync(Localizer.ARRAY_RECT_COLUMN_SPACING_PROMPT, this.columnSpacing, this.columnCount, null);
      if (columnDistance is null)
        return false;

      this.rowSpacing = rowDistance.Value;
      this.columnSpacing = columnDistance.Value;
      return true;
    }

    protected override IEnumerable<Matrix3d> GetItemTransforms()
    {
      // Rotação em torno de Z pelo ângulo de linha; a elevação soma o
      // incremento por linha e o espaçamento entre níveis.
      var rotacao = Matrix3d.RotationZ(this.rowAngle);

      // Columns are the outer loop and levels the inner one. A 4 by 4 by 1 array yields 15 moves
      // because the base item is skipped.
      for (int coluna = 0; coluna < this.columnCount; coluna++)
        for (int linha = 0; linha < this.rowCount; linha++)
          for (int nivel = 0; nivel < this.levelCount; nivel++)
          {
            if (coluna == 0 && linha == 0 && nivel == 0)
              continue; // o item base não é repetido

            // The column and row offsets are rotated in the XY plane, and the Z offset is added
            // afterwards without rotation. Example: angle zero, spacings 10 and 10, elevation 5,
            // column 2, row 1, level 0 gives (20, 10, 5).
            var deslocamento = rotacao.TransformVector(new Vector3d(
              coluna * this.columnSpacing, linha * this.rowSpacing, 0)) + new Vector3d(0, 0, linha * this.rowElevation + nivel * this.levelSpacing);

            // The row angle enters only through the offset; no rotation is passed to the
            // transform, so copies keep the base item's orientation.
            yield return LinearTransforms.Move(deslocamento);
          }
    }
  }
}
