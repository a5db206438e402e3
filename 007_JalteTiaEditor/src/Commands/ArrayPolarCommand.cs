/*
 * Builds a polar array: copies of the chosen entities are repeated around a centre point, and each
 * copy can also be stacked outward in rows and upward in levels. The command creates an
 * ArrayPolarRunner. The runner's creation prompts set the centre, the item count and the total
 * angle, and its edit prompts change those values and the row, level and rotation settings.
 * GetMatrices then turns that state into one transform per copy. The shared base class calls these
 * overrides and supplies BasePoint, Extents and the session.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Editor.Input;
namespace JalteTia.Editor.Commands;

public sealed class ArrayPolarCommand : EditorCommand
{
    public override string Name => global::aho.aqe.po();
    public override string LocalName => global::aho.aqe.pP();

    public override IReadOnlyList<string> Aliases => [];

    public override string Description => global::aho.aqe.pp();

    /// <summary>
    /// Starts a fresh runner with a null initial entity list.
    /// </summary>
    public override Task RunAsync(EditorSession session)
        => new ArrayPolarRunner(session, LocalName).RunAsync(null);

    /// <summary>
    /// Same as the instance entry point, but lets a caller pass the local name and entities it
    /// already holds.
    /// </summary>
    internal static Task RunAsync(EditorSession session, string localName, List<Entity>? initialEntities)
        => new ArrayPolarRunner(session, localName).RunAsync(initialEntities);

    private sealed class ArrayPolarRunner : ArrayRunnerBase
    {
        /// <summary>
        /// A full circle in radians. The threshold just below it lets a total such as angleBetween
        /// * count that lands a hair under 2π still be treated as a closed ring.
        /// </summary>
        private const double FullTurn = 2.0 * System.Math.PI;
        private const double FullTurnThreshold = FullTurn - 1e-9;

        private static readonly KeywordList CenterKeywords = KeywordList.Parse(global::aho.aqe.Zt(), global::aho.aqe.ZU());
        private static readonly KeywordList CountKeywords = KeywordList.Parse(global::aho.aqe.Zu(), global::aho.aqe.ZV());
        private static readonly KeywordList ItemsKeywords = KeywordList.Parse(global::aho.aqe.Zv(), global::aho.aqe.ZW());
        private static readonly KeywordList AngleKeywords = KeywordList.Parse(global::aho.aqe.Zw(), global::aho.aqe.ZX());
        private static readonly KeywordList EditKeywords = KeywordList.Parse(global::aho.aqe.Zx(), global::aho.aqe.ZY());

        public const string EditLocalPointPromptLocal =
            "Especifique ponto central da matriz ou [ponto Base/Eixo de rotação]:";
        public const string EditLocalCountPromptLocal =
            "Insira o número de itens ou [Ângulo intermediário/Expressão] <{0}>:";
        public const string CreateLocalCountPromptLocal =
            "Especificar número de itens ou [Ângulo de preenchimento/Expressão] <{0}>:";
        public const string EditLocalHalfListAnglePromptLocal =
            "Especificar itens de ângulo intermediário ou [EXpressão] <{0}>:";
        public const string CreateLocalFullListAnglePromptLocal =
            "Especificar o ângulo a ser preenchido (+=sah, -=sh) ou [EXpressão] <{0}>:";
        public const string LocalOptionsPromptLocal =
            "Selecione Alça para editar a matriz ou [ASsociativa/ponto Base/itEns/Ângulo intermediário/ângulo de Preenchimento/LINHAs/Níveis/ROTacionar itens/saIr]<saIr>:";
        public const string EditLocalReorientPromptLocal =
            "Rotacionar itens dispostos em matriz? [Sim/Não] <{0}>:";
        public const string EditAxisNotSupportedLocal =
            "Eixo de rotação 3D ainda não é suportado no JalteTia.";

        private Vector3d _center;
        /// <summary>
        /// Defaults give four items over a full turn, rotated with the ring, in one row and one
        /// level. Level spacing starts at 1.0 so that adding levels without changing the spacing
        /// still separates them.
        /// </summary>
        private int _count = 4;
        private double _totalAngle = FullTurn;
        private bool _reorient = true;
        private int _rowCount = 1;
        private double _rowSpacing;
        private double _rowElevation;
        private int _levelCount = 1;
        private double _levelSpacing = 1.0;

        public ArrayPolarRunner(EditorSession session, string localName)
            : base(session)
        {
            _localName = localName;
        }

        protected override string LocalName => _localName;
        string _localName;

        protected override string Type => global::aho.aqe.pv();

        /// <summary>
        /// Angle between neighbouring items. On a full turn the last item would land on the first,
        /// so the angle is divided by count: 360° with 4 items gives 90°. On a partial arc both
        /// ends hold an item, so it is divided by count - 1: 180° with 4 items gives 60°. One or
        /// zero items gives 0.
        /// </summary>
        private double Step
            => System.Math.Abs(_totalAngle) >= FullTurnThreshold
                ? _totalAngle / _count
                : _count <= 1 ? 0.0 : _totalAngle / (_count - 1);

        protected override IEnumerable<Matrix3d> GetMatrices()
        {
            // Rows grow outward along the centre-to-base-point direction, flattened to the XY
            // plane. If the base point sits on the centre, that direction has no length, so +X is
            // used instead.
            var direction = BasePoint - _center;
            direction = new Vector3d(direction.X, direction.Y, 0);
            var forward = direction.Length > 1e-12
                ? direction.Normalize()
                : Vector3d.UnitX;

            // Produces one transform for each item, row and level combination except the first,
            // which is the source itself. For example, 4 items, 2 rows and 3 levels give 24 - 1 =
            // 23 matrices.
            for (var item = 0; item < _count; item++)
            {
                var rotationMatrix = LinearTransforms.Rotate(_center, Step * item);
                for (var row = 0; row < _rowCount; row++)
                {
                    for (var level = 0; level < _levelCount; level++)
                    {
                        if (item == 0 && row == 0 && level == 0)
                            continue;

                        // Row offset along the outward direction, plus a Z lift made of the row
                        // elevation and the level spacing.
                        var extra = LinearTransforms.Move(
                            (forward * (row * _rowSpacing)) +
                            new Vector3d(0.0, 0.0, (row * _rowElevation) + (level * _levelSpacing)));
                        // When reorienting, the rotation is combined with the row and level
                        // offset, so each copy turns as it goes around the centre.
                        if (_reorient)
                        {
                            yield return rotationMatrix * extra;
                            continue;
                        }

                        // Without reorientation, only the displacement the rotation gives the base
                        // point is applied, so copies move along the arc but keep their heading.
                        // Example: centre at the origin, base point (10,0), a 90° step, item 1:
                        // the base point rotates to (0,10), giving a move of (-10,10).
                        yield return LinearTransforms.Move(rotationMatrix.Transform(BasePoint) - BasePoint) * extra;
                    }
                }
            }
        }

        protected override async Task<bool> PromptCreationPointAsync()
        {
            // Seeds the row spacing from the larger side of the selection's extents, rounded by
            // the base class, or 0 when the extents are empty.
            _rowSpacing = RoundSpacing(!Extents.IsEmpty
                ? System.Math.Max(Extents.Max.X - Extents.Min.X, Extents.Max.Y - Extents.Min.Y)
                : 0.0);

            while (true)
            {
                PromptResult result = await S.GetPointAsync(new PointPrompt
                {
                    Message = global::aho.aqe.aHt(),
                    Keywords = CenterKeywords,
                });

                // This keyword asks for a new base point and then asks for the centre again;
                // cancelling the base-point prompt ends creation.
                if (result.IsKeyword(global::aho.aqe.aHg()))
                {
                    if (!await PromptBasePointAsync())
                        return false;
                    continue;
                }

                // This keyword only prints a message and repeats the centre prompt.
                if (result.IsKeyword(global::aho.aqe.aHU()))
                {
                    S.WriteLine(global::aho.aqe.aHu());
                    continue;
                }

                if (!result.IsOk)
                    return false;

                _center = result.Point;
                break;
            }

            while (true)
            {
                PromptResult result = await S.GetIntegerAsync(new IntegerPrompt
                {
                    Message = string.Format(global::aho.aqe.aHV(), _count),
                    Keywords = CountKeywords,
                    Default = _count,
                });

                // This keyword prints a message and repeats the count prompt.
                if (result.IsKeyword(global::aho.aqe.Ih()))
                {
                    S.WriteLine(global::aho.aqe.pJ());
                    continue;
                }

                // Angle-between route: ask for the angle first, then the count, and derive the
                // total so that both ends carry an item. For example, 30° and 5 items give 120°. A
                // keyword at the count prompt switches to asking for the fill angle instead.
                if (result.IsKeyword(global::aho.aqe.ro()))
                {
                    double? angleBetween = await PromptAngleBetweenAsync();
                    if (!angleBetween.HasValue)
                        return false;

                    PromptResult fillResult = await S.GetIntegerAsync(new IntegerPrompt
                    {
                        Message = string.Format(global::aho.aqe.aHv(), _count),
                        Keywords = ItemsKeywords,
                        Default = _count,
                    });

                    if (fillResult.IsKeyword(global::aho.aqe.aHq()))
                        return await PromptFillAngleAsync();

                    if (!fillResult.IsOk)
                        return false;

                    _count = (int)fillResult.Value;
                    _totalAngle = angleBetween.Value * (_count - 1);
                    return true;
                }

                if (!result.IsOk)
                    return false;

                // Plain count route: the fill angle is asked next.
                _count = (int)result.Value;
                return await PromptFillAngleAsync();
            }
        }

        private async Task<bool> PromptFillAngleAsync()
        {
            while (true)
            {
                // Near a full turn the default is shown as exactly 360 so float error is not
                // displayed. Otherwise the stored radians are converted to the user's angle
                // direction.
                double shownDegrees = System.Math.Abs(_totalAngle) >= FullTurnThreshold
                    ? 360.0
                    : ToDisplayDegrees(_totalAngle);

                PromptResult result = await S.GetAngleAsync(new AnglePrompt
                {
                    Message = string.Format(global::aho.aqe.aHp(), S.FormatDegrees(shownDegrees)),
                    Keywords = AngleKeywords,
                    Default = _totalAngle,
                });

                // This keyword prints a message and asks again; any other non-OK result aborts.
                if (result.IsKeyword(global::aho.aqe.ZX()))
                {
                    S.WriteLine(global::aho.aqe.pJ());
                    continue;
                }

                if (!result.IsOk)
                    return false;

                // Stored as returned by the prompt, and its sign is kept.
                _totalAngle = result.Value;
                return true;
            }
        }

        /// <summary>
        /// Asks for the spacing between items, defaulting to the current Step. Returns null for any
        /// result that is not OK.
        /// </summary>
        private async Task<double?> PromptAngleBetweenAsync()
        {
            PromptResult result = await S.GetAngleAsync(new AnglePrompt
            {
                Message = string.Format(global::aho.aqe.aHP(), S.FormatDegrees(ToDisplayDegrees(Step))),
                Keywords = AngleKeywords,
                Default = Step,
            });

            return result.IsOk ? result.Value : null;
        }

        /// <summary>
        /// Returns true after a setting changed, null when a sub-prompt was cancelled, and false
        /// for any keyword not handled here.
        /// </summary>
        protected override async Task<bool?> PromptEditOptionAsync()
        {
            PromptResult result = await S.GetKeywordAsync(new KeywordPrompt
            {
                Message = global::aho.aqe.aHQ(),
                Keywords = EditKeywords,
                Default = global::aho.aqe.iT(),
            });

            string? keyword = result.Keyword;

            if (keyword == global::aho.aqe.aHG())
                return await PromptAssociativeAsync() ? true : null;

            if (keyword == global::aho.aqe.aHg())
                return await PromptBasePointAsync() ? true : null;

            if (keyword == global::aho.aqe.aHr())
            {
                int? count = await PromptCountAsync(global::aho.aqe.aHs(), _count);
                if (!count.HasValue)
                    return null;

                _count = count.Value;
                return true;
            }

            if (keyword == global::aho.aqe.ro())
            {
                double? angleBetween = await PromptAngleBetweenAsync();
                if (!angleBetween.HasValue)
                    return null;

                // Keeps the ring closed when the new spacing times the count reaches a full turn:
                // 90° × 4 = 360° stays closed. Otherwise the ends each carry an item: 30° × 4
                // gives a 90° total.
                _totalAngle = System.Math.Abs(angleBetween.Value * _count) >= FullTurnThreshold
                    ? angleBetween.Value * _count
                    : angleBetween.Value * (_count - 1);
                return true;
            }

            if (keyword == global::aho.aqe.aHq())
                return await PromptFillAngleAsync() ? true : null;

            if (keyword == global::aho.aqe.aHR())
            {
                int? rows = await PromptCountAsync(global::aho.aqe.aHi(), _rowCount);
                if (!rows.HasValue)
                    return null;

                double? spacing = await PromptSpacingAsync(global::aho.aqe.aHJ(), _rowSpacing, rows.Value, global::aho.aqe.aHj());
                if (!spacing.HasValue)
                    return null;

                // Negative and zero elevations are accepted. The row fields are only written after
                // count, spacing and elevation all succeed, so cancelling partway keeps the old
                // row settings.
                PromptResult elevationResult = await S.GetDistanceAsync(new DistancePrompt
                {
                    Message = string.Concat(global::aho.aqe.aHK(), S.FormatLinear(_rowElevation), global::aho.aqe.pi()),
                    Default = _rowElevation,
                    RequirePositive = false,
                });

                if (!elevationResult.IsOk)
                    return null;

                _rowCount = rows.Value;
                _rowSpacing = spacing.Value;
                _rowElevation = elevationResult.Value;
                return true;
            }

            if (keyword == global::aho.aqe.aHI())
            {
                int? levels = await PromptCountAsync(global::aho.aqe.aHM(), _levelCount);
                if (!levels.HasValue)
                    return null;

                double? spacing = await PromptSpacingAsync(global::aho.aqe.aHm(), _levelSpacing, levels.Value, global::aho.aqe.aHN());
                if (!spacing.HasValue)
                    return null;

                // As with rows, both level fields are set together only after both prompts
                // succeed.
                _levelCount = levels.Value;
                _levelSpacing = spacing.Value;
                return true;
            }

            if (keyword == global::aho.aqe.aHS())
            {
                PromptResult rotateResult = await S.GetKeywordAsync(new KeywordPrompt
                {
                    Message = string.Format(global::aho.aqe.aHT(), _reorient ? global::aho.aqe.Bx() : global::aho.aqe.BX()),
                    Keywords = YesNoKeywords,
                    Default = _reorient ? global::aho.aqe.pg() : global::aho.aqe.pG(),
                });

                if (rotateResult.IsCancel)
                    return null;

                // Any non-cancel answer other than the matching keyword turns reorientation off.
                _reorient = rotateResult.IsKeyword(global::aho.aqe.pg());
                return true;
            }

            return false;
        }

        /// <summary>
        /// Converts radians to degrees and flips the sign when the session measures angles
        /// clockwise. For example, π/2 shows as 90, or -90 when clockwise.
        /// </summary>
        private double ToDisplayDegrees(double radians)
            => (S.Angles.Clockwise ? -radians : radians) * 180.0 / System.Math.PI;
    }
}
