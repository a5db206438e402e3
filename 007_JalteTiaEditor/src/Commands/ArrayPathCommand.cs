/*
 * Builds a path array: copies of the selected objects placed at distances along a picked planar
 * curve, optionally repeated in rows offset sideways from the curve and in levels stacked along Z.
 * The command creates a PathArraySession, whose overrides supply the base class's hooks.
 * SetupAsync picks the path and asks for count, orientation and spacing; GetTransforms turns those
 * fields into one matrix per copy; EditParameterAsync changes single parameters afterwards.
 * PathCurve gives the point and tangent angle at any distance along the curve. The alignment
 * choice is kept in the session-wide S.Defaults.ArrayPathAlign rather than in a field, so it
 * carries over to later arrays.
 */
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Editor.Geometry;
using JalteTia.Editor.Input;
using JalteTia.Editor.Properties;

namespace JalteTia.Editor.Commands;

/// <summary>
/// Editor command whose run hands straight over to a new PathArraySession and passes no source
/// override.
/// </summary>
public sealed class ArrayPathCommand : EditorCommand
{
    public override string Name => Resources.ArrayPathCommandName;
    public override string LocalName => Resources.ArrayPathCommandLocalName;
    public override IReadOnlyList<string> Aliases => Array.Empty<string>();
    public override string Description => Resources.ArrayPathDescription;

    public override Task RunAsync(EditorSession session)
        => ArrayPathSession(session, LocalName, null);

    /// <summary>
    /// Shared entry point that other callers can use to pass their own source entities; passing
    /// null leaves the source choice to ArrayCommandBase.ExecuteAsync.
    /// </summary>
    internal static Task ArrayPathSession(EditorSession session, string localName, List<Entity>? sourceOverride)
        => new PathArraySession(session, localName).ExecuteAsync(sourceOverride);

    /// <summary>
    /// Holds the array parameters for one run. Item positions come from useDivide, itemCount and
    /// spacing. Rows and levels repeat the whole item run, so the number of copies is at most
    /// rowCount × levelCount × itemCount.
    /// </summary>
    internal sealed class PathArraySession : ArrayCommandBase
    {
        public const string SelectPathPrompt = "Selecionar curva de caminho:";
        public const string PathInSelectionMessage = "Os objetos selecionados para disposição em matriz não podem ser selecionados como curva do caminho.";
        public const string InvalidPathMessage = "O objeto não pode ser usado como curva de caminho.";
        public const string ItemCountOrOrientationPrompt = "Insira número de itens ao longo do caminho ou [Orientação/Expressão] <Orientação>:";
        public const string ItemSpacingPrompt = "Especifique a distância entre itens ao longo do caminho ou [Dividir/Total/Expressão]:";
        public const string TotalDistancePrompt = "Insira a distância total entre itens inicial e final <{0}>:";
        public const string BasePointPrompt = "Especifique o ponto base ou [ponto-Chave] <fim da curva do caminho>:";
        public const string TangentDirectionPrompt = "Especifique a direção da tangente ou [2Pontos/NORmal]:";
        public const string TangentFirstPointPrompt = "Especifique o primeiro ponto do vetor da direção da tangente ou [Normal]:";
        public const string TangentSecondPointPrompt = "Especifique o segundo ponto do vetor de direção de tangente:";
        public const string MaxItemsMessage = "Máximo de itens = {0}";
        public const string ItemCountPrompt = "Especifique o número de itens ou [Preencha o caminho inteiro/Expressão] <{0}>:";
        public const string ItemDistancePrompt = "Especifique a distância entre itens ao longo do caminho ou [Expressão] <{0}>:";
        public const string ItemCountAlongPrompt = "Insira o número de itens ao longo do caminho ou [Expressão] <{0}>:";
        public const string MethodPrompt = "Insira o método de caminho [Dividir/Medir] <{0}>:";
        public const string AlignItemsPrompt = "Alinhar itens dispostos em matriz ao caminho? [Sim/Não] <{0}>:";
        public const string KeepZDirectionPrompt = "Manter direção Z para todos os itens da matriz? [Sim/Não] <{0}>:";
        public const string EditPrompt = "Selecione Alça para editar a matriz ou [ASsociativa/Método/ponto Base/direção Tangente/ITens/Linhas/Níveis/Alinhar itens/direção Z/saIr]<saIr>:";

        private static readonly KeywordList ItemCountKeywords = KeywordList.Parse(Resources.ItemCountKeywords, Resources.ItemCountKeywordsGlobal);
        private static readonly KeywordList ItemSpacingKeywords = KeywordList.Parse(Resources.ItemSpacingKeywords, Resources.ItemSpacingKeywordsGlobal);
        private static readonly KeywordList TangentKeywords = KeywordList.Parse(Resources.TangentKeywords, Resources.TangentKeywordsGlobal);
        private static readonly KeywordList NormalKeywords = KeywordList.Parse(Resources.KNormal, Resources.KNormal);
        private static readonly KeywordList FillKeywords = KeywordList.Parse(Resources.FillKeywords, Resources.FillKeywordsGlobal);
        private static readonly KeywordList MethodKeywords = KeywordList.Parse(Resources.MethodKeywords, Resources.MethodKeywordsGlobal);
        private static readonly KeywordList EditKeywords = KeywordList.Parse(Resources.EditKeywords, Resources.EditKeywordsGlobal);

        private string localName;
        private PathCurve? path;
        private int itemCount;
        private double spacing;
        private bool useDivide;
        private Vector3d basePoint;
        private double tangentAngle;
        private int rowCount;
        private double rowSpacing;
        private double rowElevation;
        private int levelCount;
        private double levelSpacing;
        private bool keepZDirection;

        /// <summary>
        /// Counts start at 1 so that an array with no edits yields a single row and level. spacing
        /// and rowSpacing stay at zero until SetupAsync sets them from the source size.
        /// </summary>
        public PathArraySession(EditorSession session, string localName) : base(session)
        {
            this.localName = localName;
            itemCount = 1;
            rowCount = 1;
            levelCount = 1;
            levelSpacing = 1d;
            keepZDirection = true;
        }

        protected override string LocalName => localName;
        protected override string Type => Resources.ArrayPathType;
        /// <summary>
        /// True when the base point or tangent angle differs from the path start. In that case the
        /// first copy moves the source, so the source is replaced. IEEERemainder folds the angle
        /// difference into [-π, π], so angles that differ by a full turn count as equal.
        /// </summary>
        protected override bool ReplacesSource => Seg.Dist(basePoint, path!.Start.Item1) > 1e-09 || Math.Abs(Math.IEEERemainder(tangentAngle - path.Start.Item2, Math.PI * 2d)) > 1e-12;
        /// <summary>
        /// Width of the source extents along X, with 0 when they are empty. It seeds the default
        /// item and row spacing.
        /// </summary>
        private double Size => Extents.IsEmpty ? 0d : Extents.Max.X - Extents.Min.X;

        /// <summary>
        /// Distance between items. Divide mode spreads itemCount items over the length. For a
        /// length of 100 and 5 items, an open path gives 100/4 = 25, so the last item sits on the
        /// end. A closed path gives 100/5 = 20 because its end point is its start. With one item on
        /// an open path the step is 0. Measure mode uses spacing as entered.
        /// </summary>
        private double Step => useDivide ? path!.Closed ? path.Length / itemCount : itemCount <= 1 ? 0d : path.Length / (itemCount - 1) : spacing;

        /// <summary>
        /// How many items of the given spacing fit on the path, capped at 32767. Zero, negative or
        /// NaN spacing gives 1. For a length of 100 and spacing 30: floor(3.33) = 3, plus 1 for the
        /// start item on an open path, gives 4. A closed path gives 3. The 1e-09 keeps an exact fit
        /// such as 100/25 from rounding down to 3.
        /// </summary>
        private int MaxItems(double itemSpacing)
            => !(itemSpacing > 1e-12) ? 1 : (int)Math.Min(32767d, Math.Floor(path!.Length / itemSpacing + 1e-09) + (!path.Closed ? 1 : 0));

        /// <summary>
        /// Yields one matrix per copy in order row, level, item. Stepping along the path restarts
        /// for every row and level.
        /// </summary>
        protected override IEnumerable<Matrix3d> GetTransforms()
        {
            double step = Step;
            for (int row = 0; row < rowCount; row++)
            {
                for (int level = 0; level < levelCount; level++)
                {
                    for (int item = 0; item < itemCount; item++)
                    {
                        double distance = item * step;
                        // Stops the item run once the distance passes the path end. On a closed
                        // path it also stops any item after the first that reaches the end, since
                        // that item would land on the first one. Only the inner loop breaks, so
                        // the next level or row still runs.
                        if (distance > path!.Length + 1e-09 || path.Closed && item > 0 && distance >= path.Length - 1e-09)
                        {
                            break;
                        }

                        // When the source is not replaced, the first copy would be the identity.
                        // The base point equals the path start, the rotation is 0 and the offsets
                        // are 0, so that copy is skipped and the source itself stands in for it.
                        if (!ReplacesSource && row == 0 && level == 0 && item == 0)
                        {
                            continue;
                        }

                        (Vector3d point, double angle) = path.At(distance);
                        // Unit vector 90° counterclockwise from the tangent in the XY plane. Rows
                        // are offset along it, so positive rowSpacing puts rows on the left of the
                        // travel direction.
                        Vector3d normal = new(-Math.Sin(angle), Math.Cos(angle), 0d);
                        // Each row moves sideways by row × rowSpacing and up by row ×
                        // rowElevation, and each level adds level × levelSpacing in Z. For
                        // example, row 2 with rowElevation 5 and level 1 with levelSpacing 3 is
                        // raised by 13.
                        Vector3d position = point + normal * (row * rowSpacing) + new Vector3d(0d, 0d, row * rowElevation + level * levelSpacing);
                        // With alignment on, each copy turns by the change in tangent angle from
                        // the chosen tangent direction. With it off, every copy keeps the source
                        // orientation.
                        double rotation = S.Defaults.ArrayPathAlign ? angle - tangentAngle : 0d;
                        // Read right to left, this moves the base point to the origin, turns the
                        // copy about Z, then places it at the path position.
                        yield return Matrix3d.Translation(position) * Matrix3d.RotationZ(rotation) * Matrix3d.Translation(-basePoint);
                    }
                }
            }
        }

        /// <summary>
        /// Returns false when the user cancels at any required prompt. The path must be chosen
        /// first, because spacing, base point and tangent defaults all come from it.
        /// </summary>
        protected override async Task<bool> SetupAsync()
        {
            PathCurve? curve;
            // Keeps asking until a usable curve is picked or the pick is cancelled.
            while (true)
            {
                (Entity Entity, Vector3d Point)? picked = await ObjectSelector.PickOneAsync(S, PickFilters.Any, Resources.ArrayPathSelectPath, false);
                if (!picked.HasValue)
                {
                    return false;
                }

                (Entity entity, Vector3d pickPoint) = picked.Value;
                // Objects being arrayed cannot also serve as the path.
                if (Selection.Contains(entity))
                {
                    S.WriteLine(Resources.ArrayPathDependent);
                    continue;
                }

                // Null here means the object could not be turned into a planar curve or has no
                // length. The pick point decides which end of an open curve the path starts from.
                curve = PathCurve.From(entity, pickPoint);
                if (curve == null)
                {
                    S.WriteLine(Resources.ArrayPathOpen);
                    continue;
                }

                break;
            }

            path = curve;
            // The base point and tangent start at the path start, which makes ReplacesSource false
            // until the user changes them.
            basePoint = path.Start.Item1;
            tangentAngle = path.Start.Item2;
            // Both the item spacing and the row spacing start from the source width, through the
            // shared DefaultSpacing rule.
            spacing = DefaultSpacing(Size);
            rowSpacing = DefaultSpacing(Size);

            PromptResult result = await S.GetIntegerAsync(new IntegerPrompt
            {
                Message = Resources.ArrayPathItems,
                Keywords = ItemCountKeywords,
                AllowNone = true
            });
            // The options keyword only prints a message, then asks again.
            while (result.IsKeyword(Resources.KOptions))
            {
                S.WriteLine(Resources.PromptAnyKeyContinue);
                result = await S.GetIntegerAsync(new IntegerPrompt
                {
                    Message = Resources.ArrayPathItems,
                    Keywords = ItemCountKeywords,
                    AllowNone = true
                });
            }

            if (result.IsOk)
            {
                itemCount = (int)result.Value;
            }
            else
            {
                // Enter (status None) and the orientation keyword both lead to the orientation
                // branch. Any other non-number result ends setup.
                if (result.Status != PromptStatus.None && !result.IsKeyword(Resources.KOrientation))
                {
                    return false;
                }

                // Orientation comes before the count so that the printed maximum uses the current
                // spacing.
                if (!await PromptBasePointAsync() || !await PromptTangentDirectionAsync())
                {
                    return false;
                }

                // The maximum shown uses the default spacing from the source width, because the
                // spacing is asked for only after this.
                S.WriteLine(string.Format(Resources.ArrayPathMaxItems, MaxItems(spacing)));
                int? count = await PromptItemCountAsync(1);
                if (!count.HasValue)
                {
                    return false;
                }

                itemCount = count.Value;
            }

            // Both branches finish by asking for spacing or divide mode, so itemCount is always
            // set before the Total option divides by it.
            return await PromptItemSpacingAsync();
        }

        /// <summary>
        /// Sets the spacing or switches to divide mode. Returns false on cancel or on a failed
        /// result.
        /// </summary>
        private async Task<bool> PromptItemSpacingAsync()
        {
            while (true)
            {
                PromptResult result = await S.GetDistanceAsync(new DistancePrompt
                {
                    Message = Resources.ArrayPathItemSpacing,
                    Keywords = ItemSpacingKeywords,
                    RequirePositive = false
                });
                if (result.IsKeyword(Resources.KOptions))
                {
                    S.WriteLine(Resources.PromptAnyKeyContinue);
                    continue;
                }

                // Divide mode keeps the current spacing value but ignores it in Step until the
                // method is switched back.
                if (result.IsKeyword(Resources.KDivide))
                {
                    useDivide = true;
                    return true;
                }

                if (result.IsKeyword(Resources.KTotal))
                {
                    // The default total is the span from the first item to the last. For 5 items
                    // at spacing 25 it is 100. Max(1, …) keeps a single item from giving a zero or
                    // negative divisor.
                    double total = spacing * Math.Max(1, itemCount - 1);
                    PromptResult totalResult = await S.GetDistanceAsync(new DistancePrompt
                    {
                        Message = string.Format(Resources.ArrayPathTotalDistance, S.FormatLinear(total)),
                        Default = total,
                        RequirePositive = false
                    });
                    if (!totalResult.IsOk)
                    {
                        return false;
                    }

                    // The reverse of the default. A total of 100 over 5 items gives spacing 25.
                    // With one item the spacing equals the total.
                    double newSpacing = totalResult.Value / Math.Max(1, itemCount - 1);
                    useDivide = false;
                    spacing = newSpacing;
                    return true;
                }

                if (!result.IsOk)
                {
                    return false;
                }

                useDivide = false;
                spacing = result.Value;
                return true;
            }
        }

        /// <summary>
        /// Asks for a count with current as the default. Returns null on cancel or any non-number
        /// result.
        /// </summary>
        private async Task<int?> PromptItemCountAsync(int current)
        {
            while (true)
            {
                PromptResult result = await S.GetIntegerAsync(new IntegerPrompt
                {
                    Message = string.Format(Resources.ArrayPathItemCount, current),
                    Keywords = FillKeywords,
                    Default = current
                });
                if (result.IsKeyword(Resources.KOptions))
                {
                    S.WriteLine(Resources.PromptAnyKeyContinue);
                    continue;
                }

                // The fill keyword returns as many items as the current spacing allows, using the
                // same MaxItems rule as the printed maximum.
                if (result.IsKeyword(Resources.KFill))
                {
                    return MaxItems(spacing);
                }

                return result.IsOk ? (int)result.Value : null;
            }
        }

        /// <summary>
        /// Returns false only on cancel. Enter, or a keyword result, resets the base point to the
        /// path start.
        /// </summary>
        private async Task<bool> PromptBasePointAsync()
        {
            PromptResult result = await S.GetPointAsync(new PointPrompt
            {
                Message = Resources.ArrayPathBasePoint,
                Keywords = BasePointKeywords,
                AllowNone = true
            });
            if (result.IsCancel)
            {
                return false;
            }

            basePoint = result.IsOk ? result.Point : path!.Start.Item1;
            return true;
        }

        /// <summary>
        /// Sets tangentAngle in radians in the XY plane. Returns false when a needed point is
        /// cancelled or fails.
        /// </summary>
        private async Task<bool> PromptTangentDirectionAsync()
        {
            PromptResult result = await S.GetPointAsync(new PointPrompt
            {
                Message = Resources.ArrayPathTangentDirection,
                Keywords = TangentKeywords,
                BasePoint = basePoint
            });
            // The normal option turns the reference 90° counterclockwise from the path's start
            // tangent.
            if (result.IsKeyword(Resources.KTangentNormal))
            {
                tangentAngle = path!.Start.Item2 + Math.PI / 2d;
                return true;
            }

            if (result.IsKeyword(Resources.KTwoPoints))
            {
                PromptResult first = await S.GetPointAsync(new PointPrompt
                {
                    Message = Resources.ArrayPathTangentFirstPoint,
                    Keywords = NormalKeywords
                });
                if (first.IsKeyword(Resources.KNormal))
                {
                    tangentAngle = path!.Start.Item2 + Math.PI / 2d;
                    return true;
                }

                if (!first.IsOk)
                {
                    return false;
                }

                PromptResult second = await S.GetPointAsync(new PointPrompt
                {
                    Message = Resources.ArrayPathTangentSecondPoint,
                    BasePoint = first.Point
                });
                if (!second.IsOk)
                {
                    return false;
                }

                // Only X and Y are used, so the Z parts of the two points have no effect on the
                // angle.
                tangentAngle = Math.Atan2(second.Point.Y - first.Point.Y, second.Point.X - first.Point.X);
                return true;
            }

            if (!result.IsOk)
            {
                return false;
            }

            // A point on top of the base point gives no direction, so the earlier angle is kept.
            if (Seg.Dist(result.Point, basePoint) > 1e-12)
            {
                tangentAngle = Math.Atan2(result.Point.Y - basePoint.Y, result.Point.X - basePoint.X);
            }

            return true;
        }

        /// <summary>
        /// Returns true after a parameter has changed and null when a sub-prompt is cancelled. It
        /// returns false when there is no keyword or the keyword is not handled here, which
        /// includes exit.
        /// </summary>
        protected override async Task<bool?> EditParameterAsync()
        {
            PromptResult result = await S.GetKeywordAsync(new KeywordPrompt
            {
                Message = Resources.ArrayPathChangeParameter,
                Keywords = EditKeywords,
                Default = Resources.KExit
            });
            string? keyword = result.Keyword;
            if (keyword == null)
            {
                return false;
            }

            if (keyword == Resources.KAssociative)
            {
                return await PromptAssociativeAsync() ? true : null;
            }

            if (keyword == Resources.KMethod)
            {
                PromptResult method = await S.GetKeywordAsync(new KeywordPrompt
                {
                    Message = string.Format(Resources.ArrayPathMethod, useDivide ? Resources.ArrayPathDivideWord : Resources.ArrayPathMeasureWord),
                    Keywords = MethodKeywords,
                    Default = useDivide ? Resources.KDivide : Resources.KMeasure
                });
                if (method.IsCancel)
                {
                    return null;
                }

                // Going from divide to measure freezes the current divided step as the spacing, so
                // the layout does not move. This must run before useDivide changes, because Step
                // reads useDivide.
                if (method.IsKeyword(Resources.KMeasure) && useDivide)
                {
                    spacing = Step;
                }

                // Any non-cancel answer other than the divide keyword leaves measure mode.
                useDivide = method.IsKeyword(Resources.KDivide);
                return true;
            }

            if (keyword == Resources.KBase)
            {
                return await PromptBasePointAsync() ? true : null;
            }

            if (keyword == Resources.KTangent)
            {
                return await PromptTangentDirectionAsync() ? true : null;
            }

            if (keyword == Resources.KItems)
            {
                return await PromptItemsAsync() ? true : null;
            }

            // Count, spacing and elevation are only written after all three prompts succeed, so a
            // cancel partway leaves the earlier row settings in place.
            if (keyword == Resources.KRows)
            {
                int? rows = await PromptCountAsync(Resources.ArrayPathRowCount, rowCount);
                if (!rows.HasValue)
                {
                    return null;
                }

                double? rowDistance = await PromptSpacingAsync(Resources.ArrayPathRowSpacing, rowSpacing, rows.Value, Resources.ArrayPathRowsTotal);
                if (!rowDistance.HasValue)
                {
                    return null;
                }

                PromptResult elevation = await S.GetDistanceAsync(new DistancePrompt
                {
                    Message = string.Concat(Resources.ArrayPathRowElevation, S.FormatLinear(rowElevation), Resources.ZeroForNone),
                    Default = rowElevation,
                    RequirePositive = false
                });
                if (!elevation.IsOk)
                {
                    return null;
                }

                rowCount = rows.Value;
                rowSpacing = rowDistance.Value;
                rowElevation = elevation.Value;
                return true;
            }

            // Levels follow the same order as rows: nothing is stored until both prompts succeed.
            if (keyword == Resources.KLevels)
            {
                int? levels = await PromptCountAsync(Resources.ArrayPathLevelCount, levelCount);
                if (!levels.HasValue)
                {
                    return null;
                }

                double? levelDistance = await PromptSpacingAsync(Resources.ArrayPathLevelSpacing, levelSpacing, levels.Value, Resources.ArrayPathLevelsTotal);
                if (!levelDistance.HasValue)
                {
                    return null;
                }

                levelCount = levels.Value;
                levelSpacing = levelDistance.Value;
                return true;
            }

            // The alignment flag lives in the shared session defaults rather than in this session,
            // and GetTransforms reads it from there.
            if (keyword == Resources.KAlign)
            {
                bool align = S.Defaults.ArrayPathAlign;
                PromptResult alignResult = await S.GetKeywordAsync(new KeywordPrompt
                {
                    Message = string.Format(Resources.ArrayPathAlignItems, align ? Resources.YesWord : Resources.NoWord),
                    Keywords = YesNoKeywords,
                    Default = align ? Resources.KYes : Resources.KNo
                });
                if (alignResult.IsCancel)
                {
                    return null;
                }

                // Any non-cancel answer other than yes turns alignment off.
                S.Defaults.ArrayPathAlign = alignResult.IsKeyword(Resources.KYes);
                return true;
            }

            // keepZDirection is only stored here. GetTransforms does not read it.
            if (keyword == Resources.KZDirection)
            {
                PromptResult zResult = await S.GetKeywordAsync(new KeywordPrompt
                {
                    Message = string.Format(Resources.ArrayPathKeepZDirection, keepZDirection ? Resources.YesWord : Resources.NoWord),
                    Keywords = YesNoKeywords,
                    Default = keepZDirection ? Resources.KYes : Resources.KNo
                });
                if (zResult.IsCancel)
                {
                    return null;
                }

                keepZDirection = zResult.IsKeyword(Resources.KYes);
                return true;
            }

            return false;
        }

        /// <summary>
        /// In divide mode only the count is asked for. In measure mode the spacing is asked for
        /// first, then the count.
        /// </summary>
        private async Task<bool> PromptItemsAsync()
        {
            if (useDivide)
            {
                // Only the text before the first DefaultMarker in the resource string is passed as
                // the message.
                string message = Resources.ArrayPathItemCountAlong.Substring(0, Resources.ArrayPathItemCountAlong.IndexOf(Resources.DefaultMarker, StringComparison.Ordinal));
                int? count = await PromptCountAsync(message, itemCount);
                if (!count.HasValue)
                {
                    return false;
                }

                itemCount = count.Value;
                return true;
            }

            // Loops only to re-ask after the options keyword.
            while (true)
            {
                PromptResult result = await S.GetDistanceAsync(new DistancePrompt
                {
                    Message = string.Format(Resources.ArrayPathItemDistance, S.FormatLinear(spacing)),
                    Keywords = ExpressionKeywords,
                    Default = spacing
                });
                if (result.IsKeyword(Resources.KOptions))
                {
                    S.WriteLine(Resources.PromptAnyKeyContinue);
                    continue;
                }

                if (!result.IsOk)
                {
                    return false;
                }

                spacing = result.Value;
                S.WriteLine(string.Format(Resources.ArrayPathMaxItems, MaxItems(spacing)));
                // The offered default never exceeds what fits at the new spacing. For example, 10
                // items with a new maximum of 4 offers 4.
                int? count = await PromptItemCountAsync(Math.Min(itemCount, MaxItems(spacing)));
                if (!count.HasValue)
                {
                    return false;
                }

                itemCount = count.Value;
                return true;
            }
        }
    }

    /// <summary>
    /// Ordered list of plane segments that a distance can be mapped onto. An open curve's segments
    /// are already ordered to start at the end nearer the pick.
    /// </summary>
    internal sealed class PathCurve
    {
        private readonly List<Seg> segments;
        private readonly bool closed;
        private readonly double length;

        private PathCurve(List<Seg> segments, bool closed)
        {
            this.segments = segments;
            this.closed = closed;
            // The length is the sum of the segment lengths, worked out once because At and the
            // session read it often.
            length = segments.Sum(segment => segment.Length);
        }

        public bool Closed
            => closed;

        public double Length
            => length;

        public (Vector3d, double) Start
            => At(0d);

        /// <summary>
        /// Returns null when the entity gives no planar curve or one shorter than 1e-12.
        /// </summary>
        public static PathCurve? From(Entity entity, Vector3d pickPoint)
        {
            PlanarCurve planarCurve = PlanarCurve.From(entity);
            if (planarCurve == null || planarCurve.Length < 1e-12)
            {
                return null;
            }

            List<Seg> list = planarCurve.Segs.ToList();
            // When the pick is nearer the end of an open curve, the segment order and each
            // segment's direction are reversed, so distance 0 is the picked end. Closed curves
            // keep their own start.
            if (!planarCurve.Closed && Seg.Dist(pickPoint, planarCurve.EndPoint) < Seg.Dist(pickPoint, planarCurve.StartPoint))
            {
                list = Enumerable.Reverse(list).Select(segment => segment.Reversed()).ToList();
            }

            return new PathCurve(list, planarCurve.Closed);
        }

        /// <summary>
        /// Returns the point at a distance along the path and the tangent angle there from atan2.
        /// For segment lengths 10 and 20, a distance of 15 skips the first segment, leaving 5, and
        /// lands at t = 5/20 = 0.25 on the second.
        /// </summary>
        public (Vector3d, double) At(double distance)
        {
            // Negative distances are clamped to the path start.
            double remaining = Math.Max(0d, distance);
            for (int i = 0; i < segments.Count; i++)
            {
                Seg segment = segments[i];
                // The last segment takes any leftover distance, and t is capped at 1 below, so
                // distances past the end return the end point.
                if (remaining <= segment.Length + 1e-12 || i == segments.Count - 1)
                {
                    // A segment of near zero length has no usable ratio, so its start (t = 0) is
                    // used.
                    double t = segment.Length > 1e-12 ? Math.Min(1d, remaining / segment.Length) : 0d;
                    Vector3d tangent = segment.TangentAt(t);
                    return (segment.PointAt(t), Math.Atan2(tangent.Y, tangent.X));
                }

                remaining -= segment.Length;
            }

            return (segments[segments.Count - 1].End, 0d);
        }
    }
}
