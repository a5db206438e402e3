/*
 * Turns boundary areas into hatch entities, gathering the areas either at a command-line prompt
 * loop or through a hatch dialog. RunAsync picks one of the two paths. Both paths share a
 * HatchBoundaryDialogController, which collects areas (loops, boundary objects and seed points)
 * from picked internal points or selected objects and draws live previews of them. Every option
 * the user chooses is written into session.Defaults, and HatchPatternSettings.FromDefaults reads
 * those settings back on each pass. The pattern origin is resolved through callbacks, so previews
 * and creation see the latest origin or corner choice. CreateHatches then adds the hatches, with
 * any retained boundary polylines, inside one transaction.
 */
using System.Diagnostics;
using System.Globalization;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Hatching;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Editor.Geometry;
using JalteTia.Editor.Input;

namespace JalteTia.Editor.Commands;

/// <summary>
/// Command entry point for hatching; derived commands can preset defaults through Prepare.
/// </summary>
public class HatchCommand : EditorCommand
{
    private const string HatchPointPromptText = "Especifique um ponto interno ou [Propriedades/Selecionar objetos/desenHar limite/remover Limites/Avançado/ORdem do desenho/Origem/ANotativo/COr da hachura/CAmada/TRansparência]:";
    /// <summary>
    /// Keyword list for the main prompt, parsed from the local and global keyword texts;
    /// MainKeywords builds on its items.
    /// </summary>
    private static readonly KeywordList BaseKeywords = KeywordList.Parse(EditorText.HatchKeywordsLocal(), EditorText.HatchKeywordsGlobal());
    public const string DialogInput = "_UCDIALOG";
    public const string InheritInput = "_UCINHERIT";
    public const string OriginInput = "_UCORIGIN";
    public const string CornerInput = "_UCCORNER";
    /// <summary>
    /// Each extra input string becomes a Keyword whose two parts are the same text, so the dialog,
    /// inherit, origin, corner and default-origin inputs are accepted at the main prompt next to
    /// the base keywords; RunAsync tells them apart by equality or, for corners, by prefix.
    /// </summary>
    private static readonly KeywordList MainKeywords = new(
    [
        .. BaseKeywords.Items,
        .. new[]
        {
            EditorText.HatchDialogInput(), EditorText.HatchInheritInput(), EditorText.HatchOriginInput(),
            EditorText.HatchCornerInput1(), EditorText.HatchCornerInput2(), EditorText.HatchCornerInput3(),
            EditorText.HatchCornerInput4(), EditorText.HatchCornerInput5(), EditorText.HatchDefaultOriginInput()
        }.Select(input => new Keyword(input, input))
    ]);
    private static readonly KeywordList AdvancedKeywords = KeywordList.Parse(EditorText.HatchAdvancedKeywordsLocal(), EditorText.HatchAdvancedKeywordsGlobal());
    private static readonly KeywordList IslandKeywords = KeywordList.Parse(EditorText.HatchIslandKeywordsLocal(), EditorText.HatchIslandKeywordsGlobal());
    /// <summary>
    /// Edge limit for quick preview only: TryBuildQuickPreview skips tracing on larger graphs,
    /// while AddSeed traces regardless of size.
    /// </summary>
    private const int MaxInteractiveTraceEdges = 200000;
    private static readonly KeywordList PickPointKeywords = KeywordList.Parse(EditorText.HatchPickKeywordsLocal(), EditorText.HatchPickKeywordsGlobal());
    private static readonly KeywordList RemoveBoundaryKeywords = KeywordList.Parse(EditorText.HatchRemoveKeywordsLocal(), EditorText.HatchRemoveKeywordsGlobal());

    public override string Name => EditorText.HatchName();

    public override string LocalName => EditorText.HatchLocalName();

    public override IReadOnlyList<string> Aliases => [EditorText.HatchAlias(), EditorText.HatchShortAlias(), EditorText.HatchLocalAlias()];

    public override string Description => EditorText.HatchDescription();

    /// <summary>
    /// Hook run at the start of RunAsync, before the dialog-or-prompt choice; the base version
    /// leaves the defaults unchanged.
    /// </summary>
    protected virtual void Prepare(CommandDefaults d)
    {
    }

    private static bool UseDialog(EditorSession session)
    {
        // The dialog is used only when dialogs are enabled and a hatch dialog exists. Mode 0 never
        // uses it and mode 1 always does; any other mode uses it only while the ribbon is hidden.
        // For example, mode 2 with the ribbon visible gives the command line.
        return session.UseDialogs && session.Ui.HasHatchDialog && session.Defaults.HatchDialogMode switch
        {
            0 => false,
            1 => true,
            _ => !session.Ui.RibbonVisible,
        };
    }

    public override async Task RunAsync(EditorSession session)
    {
        var defaults = session.Defaults;
        Prepare(defaults);
        if (UseDialog(session))
        {
            await RunDialogAsync(session);
            return;
        }

        Vector3d? origin = null;
        string? originCorner = null;
        // Declared before assignment so the local function CurrentOrigin can capture it; the
        // pattern callback re-reads defaults on every call, so previews follow pattern changes
        // made inside the loop.
        HatchBoundaryDialogController? boundaries = null;
        boundaries = new HatchBoundaryDialogController(session, () => HatchPatternSettings.FromDefaults(defaults), CurrentOrigin);

        // A corner origin applies only when a corner is chosen and at least one area exists, taken
        // from the combined bounds of every loop; otherwise the explicit origin, or null, which
        // CreateHatches replaces with defaults.HatchOrigin.
        Vector3d? CurrentOrigin() => originCorner != null && boundaries!.Areas.Count != 0
            ? HatchCommandSupport.CornerPoint(HatchCommandSupport.BoundsOf(boundaries.Areas.SelectMany(area => area.Loops)), originCorner)
            : origin;

        // Each pass re-reads the pattern from defaults and echoes it. Enter leaves the loop and
        // creates the hatches, while Escape returns without creating anything; defaults changed so
        // far keep their new values.
        while (true)
        {
            var pattern = HatchPatternSettings.FromDefaults(defaults);
            session.WriteLine(EditorText.HatchCurrentPattern() + (pattern.Gradient is { } gradient ? EditorText.GradientPrefix() + gradient.Name : pattern.Name));
            var result = await session.GetPointAsync(new PointPrompt
            {
                Message = EditorText.HatchMainPrompt(),
                Keywords = MainKeywords,
                AllowNone = true,
                InvalidMessage = EditorText.InvalidPoint(),
                Preview = boundaries.Preview
            });
            if (result.IsCancel)
                return;
            if (result.Status == PromptStatus.None)
                break;
            if (result.IsOk)
            {
                // A picked point is a seed: the controller traces the boundary enclosing it and
                // adds an area if it finds one.
                boundaries.AddSeed(result.Point);
                continue;
            }

            var keyword = result.Keyword;
            if (keyword == EditorText.HatchPatternKeyword())
            {
                // Cancelling any sub-prompt ends the whole command, not just the option.
                if (await HatchCommandSupport.PromptPatternAsync(session, pattern) is not { } chosen)
                    return;
                chosen.ApplyToDefaults(defaults);
            }
            else if (keyword == EditorText.SelectKeyword())
            {
                if (!await boundaries.SelectObjectsAsync())
                    return;
            }
            else if (keyword == EditorText.RemoveKeyword())
            {
                if (!await boundaries.RemoveBoundariesAsync())
                    return;
            }
            else if (keyword == EditorText.HatchDialogInput() && session.Ui.HasHatchDialog)
            {
                await RunDialogAsync(session, boundaries);
                return;
            }
            else if (keyword == EditorText.HatchInheritInput())
            {
                if (!await InheritPropertiesAsync(session))
                    return;
            }
            else if (keyword == EditorText.HatchOriginInput())
            {
                // Any result other than OK or cancel returns to the main prompt unchanged; the
                // picked point is flattened to Z = 0.
                var picked = await session.GetPointAsync(new PointPrompt { Message = "Specify origin point:" });
                if (picked.IsCancel)
                    return;
                if (!picked.IsOk)
                    continue;
                originCorner = null;
                origin = new Vector3d(picked.Point.X, picked.Point.Y, 0);
                // The picked origin persists in defaults only when storing origins is enabled.
                if (defaults.HatchStoreOrigin)
                    defaults.HatchOrigin = origin.Value;
            }
            else if (keyword == EditorText.HatchDefaultOriginInput())
            {
                // Clearing both makes CurrentOrigin return null, so CreateHatches falls back to
                // defaults.HatchOrigin.
                origin = null;
                originCorner = null;
            }
            else if (keyword is not null && keyword.StartsWith(EditorText.HatchCornerPrefix(), StringComparison.Ordinal))
            {
                // The text after the corner prefix is mapped to one of four corner values, and any
                // other suffix gets the default value. The explicit origin is kept, but
                // CurrentOrigin prefers the corner whenever areas exist.
                var corner = keyword.Substring(EditorText.HatchCornerPrefix().Length);
                originCorner = corner == EditorText.CornerName1() ? EditorText.CornerValue1()
                    : corner == EditorText.CornerName2() ? EditorText.CornerValue2()
                    : corner == EditorText.CornerName3() ? EditorText.CornerValue3()
                    : corner == EditorText.CornerName4() ? EditorText.CornerValue4()
                    : EditorText.CornerValueDefault();
                defaults.HatchOriginCorner = originCorner;
            }
            else if (keyword == EditorText.HatchAdvancedKeyword())
            {
                if (!await AdvancedOptionsAsync(session))
                    return;
            }
            else if (keyword == EditorText.HatchOriginKeyword())
            {
                // The prompt starts from the current or stored origin and receives the bounds of
                // the current loops; the chosen point replaces any corner choice.
                if (await HatchCommandSupport.PromptOriginAsync(session, origin ?? defaults.HatchOrigin, HatchCommandSupport.BoundsOf(boundaries.Areas.SelectMany(area => area.Loops))) is not { } chosenOrigin)
                    return;
                originCorner = null;
                origin = chosenOrigin;
            }
            else if (keyword == EditorText.HatchTransparencyKeyword())
            {
                if (await HatchCommandSupport.PromptTransparencyAsync(session, defaults.HatchTransparency) is not { } transparency)
                    return;
                defaults.HatchTransparency = transparency;
            }
            else if (keyword == EditorText.HatchColorKeyword())
            {
                if (await HatchCommandSupport.PromptColorAsync(session, defaults.HatchColor) is not { } color)
                    return;
                defaults.HatchColor = color;
            }
            else if (keyword == EditorText.LayerKeyword())
            {
                if (await HatchCommandSupport.PromptLayerAsync(session, defaults.HatchLayer) is not { } layer)
                    return;
                defaults.HatchLayer = layer;
            }
            else if (keyword == EditorText.HatchDrawOrderKeyword())
            {
                if (await HatchCommandSupport.PromptDrawOrderAsync(session, defaults.HatchDrawOrder) is not { } drawOrder)
                    return;
                defaults.HatchDrawOrder = drawOrder;
            }
            else
            {
                // Keywords not matched above, including the dialog input when no dialog exists,
                // only produce this message.
                session.WriteLine(EditorText.InvalidOption());
            }
        }

        // Reached only through Enter; an empty area list makes CreateHatches return before a
        // transaction starts.
        CreateHatches(session, HatchPatternSettings.FromDefaults(defaults), boundaries.Areas, CurrentOrigin(), EditorText.UndoPrefix() + LocalName);
    }

    /// <summary>
    /// Shows the dialog repeatedly until OK, a confirmed preview or a cancel. When started is
    /// given, the command-line controller is reused together with its callbacks (pattern from
    /// defaults and RunAsync's origin), not this method's pattern and DialogOrigin.
    /// </summary>
    private async Task RunDialogAsync(EditorSession session, HatchBoundaryDialogController? started = null)
    {
        var defaults = session.Defaults;
        var pattern = HatchPatternSettings.FromDefaults(defaults);
        var specifiedOrigin = false;
        Vector3d? originPoint = null;
        var originFromExtents = false;
        HatchBoundaryDialogController? boundaries = null;
        boundaries = started ?? new HatchBoundaryDialogController(session, () => pattern, DialogOrigin);

        // Returns null while no origin is specified, so creation uses defaults.HatchOrigin. It
        // returns the picked point when extents are off or no area exists; otherwise it returns
        // the corner of all loop bounds named by defaults.HatchOriginCorner.
        Vector3d? DialogOrigin()
        {
            if (!specifiedOrigin)
                return null;
            if (!originFromExtents || boundaries!.Areas.Count <= 0)
                return originPoint;
            return HatchCommandSupport.CornerPoint(HatchCommandSupport.BoundsOf(boundaries.Areas.SelectMany(area => area.Loops)), defaults.HatchOriginCorner);
        }

        // Created once on the first View Selections and reused afterwards; it captures the
        // variable pattern, so it renders whatever pattern holds at that time.
        Func<Vector3d, IReadOnlyList<Entity>>? selectionPreview = null;
        while (true)
        {
            // Snapshot of the pattern for this pass, so the dialog's live preview layers its
            // in-progress state on the pattern as it was when the dialog opened.
            var current = pattern;
            // A preview delegate is supplied only when areas exist; otherwise the dialog gets null
            // and has nothing to preview.
            var state = HatchCommandSupport.CreateDialogState(session, pattern, defaults.HatchStyle, defaults.HatchAssociative, defaults.HatchIslandDetection, defaults.HatchSeparate, false, boundaries.Areas.Count) with
            {
                SpecifiedOrigin = specifiedOrigin,
                OriginPoint = originPoint,
                OriginFromExtents = originFromExtents,
                Preview = boundaries.Areas.Count == 0
                    ? null
                    : new Func<HatchDialogState, IReadOnlyList<Entity>>(dialogState => boundaries.Preview(null, HatchCommandSupport.ApplyDialogState(dialogState, current, defaults)))
            };
            var dialog = await session.Ui.ShowHatchDialogAsync(state);
            // A null result means the dialog was dismissed, and nothing is created.
            if (dialog is null)
                return;

            // Results are copied into defaults before any action runs, so every dialog action
            // keeps the settings; the gap tolerance is clamped to 0..5000, so 8000 is stored as
            // 5000.
            var result = dialog.State;
            pattern = HatchCommandSupport.ApplyDialogState(result, pattern, defaults);
            pattern.ApplyToDefaults(defaults);
            (defaults.HatchStyle, defaults.HatchAssociative, defaults.HatchIslandDetection, defaults.HatchSeparate) = (result.Style, result.Associative, result.IslandDetection, result.Separate);
            (defaults.HatchColor, defaults.HatchLayer, defaults.HatchTransparency, defaults.HatchDrawOrder) = (result.Color, result.Layer, result.Transparency, result.DrawOrder);
            (defaults.HatchRetainBoundary, defaults.HatchGapTolerance, defaults.HatchInheritSourceOrigin) = (result.RetainBoundary, Math.Clamp(result.GapTolerance, 0d, 5000d), result.InheritSourceOrigin);
            (defaults.HatchOriginCorner, defaults.HatchStoreOrigin) = (result.OriginCorner, result.StoreOrigin);
            (specifiedOrigin, originFromExtents) = (result.SpecifiedOrigin, result.OriginFromExtents);
            // Saves the resolved origin, which may be an extents corner, only when an origin is
            // specified and storing is requested.
            if (specifiedOrigin && result.StoreOrigin && DialogOrigin() is { } storedOrigin)
                defaults.HatchOrigin = storedOrigin;

            switch (dialog.Action)
            {
                case HatchDialogAction.Ok:
                    CreateHatches(session, pattern, boundaries.Areas, DialogOrigin(), LocalName);
                    return;
                // Enter at this prompt creates the hatches. Any other result, including a cancel,
                // breaks back to the dialog.
                case HatchDialogAction.Preview:
                {
                    var previewPattern = pattern;
                    var preview = await session.GetPointAsync(new PointPrompt
                    {
                        Message = EditorText.HatchPreviewPrompt(),
                        AllowNone = true,
                        Preview = _ => boundaries.Preview(null, previewPattern)
                    });
                    if (preview.Status != PromptStatus.None)
                        break;
                    CreateHatches(session, pattern, boundaries.Areas, DialogOrigin(), LocalName);
                    return;
                }
                case HatchDialogAction.ViewSelections:
                {
                    // Highlights each boundary object once while the prompt runs, then clears the
                    // highlight; only a cancel ends the command.
                    session.Ui.Highlight(boundaries.Areas.SelectMany(area => area.Objects).Distinct().ToList());
                    var view = await session.GetPointAsync(new PointPrompt
                    {
                        Message = EditorText.HatchViewSelectionsPrompt(),
                        AllowNone = true,
                        Preview = selectionPreview ??= _ => boundaries.Preview(null, pattern)
                    });
                    session.Ui.Highlight([]);
                    if (view.IsCancel)
                        return;
                    break;
                }
                case HatchDialogAction.RemoveBoundaries:
                    if (!await boundaries.RemoveBoundariesAsync())
                        return;
                    break;
                case HatchDialogAction.PickOrigin:
                {
                    // A non-OK, non-cancel result returns to the dialog with the origin unchanged;
                    // a picked point turns off extents-based origin.
                    var picked = await session.GetPointAsync(new PointPrompt { Message = "Specify origin point:" });
                    if (picked.IsCancel)
                        return;
                    if (!picked.IsOk)
                        break;
                    originPoint = new Vector3d(picked.Point.X, picked.Point.Y, 0);
                    originFromExtents = false;
                    specifiedOrigin = true;
                    if (defaults.HatchStoreOrigin)
                        defaults.HatchOrigin = originPoint.Value;
                    break;
                }
                case HatchDialogAction.Inherit:
                    if (!await InheritPropertiesAsync(session))
                        return;
                    // InheritPropertiesAsync writes its results into defaults, so the pattern is
                    // reloaded from them.
                    pattern = HatchPatternSettings.FromDefaults(defaults);
                    break;
                case HatchDialogAction.PickPoints:
                    if (!await PickPointsAsync(session, boundaries))
                        return;
                    break;
                case HatchDialogAction.SelectObjects:
                    if (!await boundaries.SelectObjectsAsync())
                        return;
                    break;
            }
        }
    }

    /// <summary>
    /// Returns true on Enter and false on cancel. Points become seeds; the select keyword runs
    /// object selection, and any other keyword runs boundary removal. A false result from either
    /// ends picking.
    /// </summary>
    private static async Task<bool> PickPointsAsync(EditorSession session, HatchBoundaryDialogController boundaries)
    {
        while (true)
        {
            var result = await session.GetPointAsync(new PointPrompt
            {
                Message = "Pick internal point or [Specify select objects]:",
                Keywords = PickPointKeywords,
                AllowNone = true,
                InvalidMessage = EditorText.InvalidPoint(),
                Preview = boundaries.Preview
            });
            if (result.IsCancel)
                return false;
            if (result.Status == PromptStatus.None)
                return true;
            if (result.IsOk)
            {
                boundaries.AddSeed(result.Point);
                continue;
            }
            if (!await (result.Keyword == EditorText.SelectKeyword() ? boundaries.SelectObjectsAsync() : boundaries.RemoveBoundariesAsync()))
                return false;
        }
    }

    private static void CreateHatches(EditorSession session, HatchPatternSettings pattern, List<(List<CurvePath> Loops, List<Entity> Objects, List<Vector3d> Seeds)> areas, Vector3d? origin, string transactionName)
    {
        // With no areas, no transaction is started and PreviousSelection stays as it was.
        if (areas.Count == 0)
            return;

        var document = session.Document;
        var defaults = session.Defaults;
        using var transaction = session.StartTransaction(transactionName);
        // With separate hatches off, all areas form one group and one hatch; with them on, each
        // area gets its own hatch. For example, three areas give either one hatch or three.
        List<(List<CurvePath> Loops, List<Entity> Objects, List<Vector3d> Seeds)[]> groups = !defaults.HatchSeparate
            ? [areas.ToArray()]
            : areas.Select(area => new[] { area }).ToList();
        var created = new List<Entity>();
        foreach (var group in groups)
        {
            // A hatch without a resolved origin uses the stored default origin.
            var hatch = new Hatch(document.CurrentLayer)
            {
                Style = defaults.HatchStyle,
                IsAssociative = defaults.HatchAssociative,
                PatternOrigin = origin ?? defaults.HatchOrigin
            };
            hatch.SetLoops(group.SelectMany(area => area.Loops));
            hatch.LoopsRebuilt = false;
            hatch.SeedPoints.AddRange(group.SelectMany(area => area.Seeds));
            // Duplicates are removed because areas can share objects; the list feeds associativity
            // and also draw order, even for non-associative hatches.
            var boundaryObjects = group.SelectMany(area => area.Objects).Distinct().ToList();
            if (hatch.IsAssociative)
                hatch.BoundaryObjects.AddRange(boundaryObjects);
            pattern.ApplyToEntity(hatch, session.HatchPatterns, HatchCommandSupport.IsMetric(session));
            HatchCommandSupport.ApplyDefaults(session, hatch);
            // A line pattern whose PatternSegments returns null is reported as too dense. The
            // method then returns before Commit and before PreviousSelection is updated.
            if (pattern.Gradient is null && !pattern.Solid && hatch.PatternLines.Count > 0 && hatch.PatternSegments() is null)
            {
                session.WriteLine(EditorText.HatchPatternTooDense());
                return;
            }

            // The hatch is added to the transaction first, and then draw order is applied against
            // its boundary objects.
            transaction.Add(hatch, null);
            HatchCommandSupport.ApplyDrawOrder(transaction, document, hatch, boundaryObjects, defaults.HatchDrawOrder);
            created.Add(hatch);
            if (defaults.HatchRetainBoundary)
            {
                // When boundaries are retained, each hatch loop becomes a polyline on the current
                // layer; it is added in the same transaction and included in the created set.
                foreach (var polyline in HatchCommandSupport.ToPolylines(document.CurrentLayer, hatch.Loops))
                    created.Add(transaction.Add(polyline, null));
            }
        }

        transaction.Commit();
        // Commit happens once after all groups, and every created hatch and polyline becomes the
        // previous selection.
        session.PreviousSelection = created;
    }

    /// <summary>
    /// Returns false on cancel. It returns true with nothing changed when no entity comes back, and
    /// re-prompts when the pick is not a hatch. It copies pattern, style, colour, layer,
    /// transparency and background into defaults, and the origin only when HatchInheritSourceOrigin
    /// is set.
    /// </summary>
    internal static async Task<bool> InheritPropertiesAsync(EditorSession session)
    {
        while (true)
        {
            var picked = await ObjectSelector.PickOrEnterAsync(session, PickFilters.Any, EditorText.HatchInheritPrompt());
            if (!picked.HasValue)
                return false;
            if (picked.Value.Item1 is null)
                return true;
            if (picked.Value.Item1 is not Hatch hatch)
            {
                session.WriteLine(EditorText.HatchNotAHatch());
                continue;
            }

            var defaults = session.Defaults;
            var pattern = HatchPatternSettings.FromEntity(hatch, defaults);
            pattern.ApplyToDefaults(defaults);
            defaults.HatchStyle = hatch.Style;
            defaults.HatchColor = HatchEditing.ColorText(hatch.Color);
            defaults.HatchLayer = hatch.Layer.Name;
            defaults.HatchTransparency = hatch.Transparency.ToString();
            defaults.HatchBackground = hatch.BackgroundColor is { } background ? HatchEditing.ColorText(background) : EditorText.NoBackground();
            if (defaults.HatchInheritSourceOrigin)
                defaults.HatchOrigin = new Vector3d(hatch.PatternOrigin.X, hatch.PatternOrigin.Y, 0);

            var gradient = pattern.Gradient;
            // Angles are stored in radians and echoed in degrees, so π/4 prints as 45.
            // User-defined patterns echo their spacing, and other patterns echo their scale.
            session.WriteLine(gradient is not null
                ? string.Format(CultureInfo.InvariantCulture, EditorText.HatchGradientFormat(), gradient.Name, gradient.Angle * 180d / Math.PI)
                : string.Format(CultureInfo.InvariantCulture, EditorText.HatchPatternFormat(), pattern.Name, pattern.Type == HatchPatternType.UserDefined ? pattern.Spacing : pattern.Scale, pattern.Angle * 180d / Math.PI));
            return true;
        }
    }

    /// <summary>
    /// Loops over advanced options until Enter (true) or a cancel in any prompt (false); each
    /// option writes straight into defaults.
    /// </summary>
    private static async Task<bool> AdvancedOptionsAsync(EditorSession session)
    {
        var defaults = session.Defaults;
        while (true)
        {
            var result = await session.GetKeywordAsync(new KeywordPrompt
            {
                Message = EditorText.HatchAdvancedPrompt(),
                Keywords = AdvancedKeywords,
                AllowNone = true
            });
            if (result.IsCancel)
                return false;
            if (result.Status == PromptStatus.None)
                return true;

            var keyword = result.Keyword;
            if (keyword == EditorText.HatchStyleKeyword())
            {
                if (await HatchCommandSupport.PromptStyleAsync(session, defaults.HatchStyle) is not { } style)
                    return false;
                defaults.HatchStyle = style;
            }
            else if (keyword == EditorText.HatchIslandKeyword())
            {
                if (await PromptYesNoAsync(session, EditorText.HatchIslandPrompt(), defaults.HatchIslandDetection) is not { } detect)
                    return false;
                defaults.HatchIslandDetection = detect;
                if (!detect)
                {
                    var islandResult = await session.GetKeywordAsync(new KeywordPrompt
                    {
                        Message = EditorText.HatchIslandStylePrompt(),
                        Keywords = IslandKeywords,
                        Default = EditorText.HatchIslandStyleDefault()
                    });
                    if (islandResult.IsCancel)
                        return false;
                }
            }
            else if (keyword == EditorText.HatchAssociativeKeyword())
            {
                if (await PromptYesNoAsync(session, EditorText.HatchAssociativePrompt(), defaults.HatchAssociative) is not { } associative)
                    return false;
                defaults.HatchAssociative = associative;
            }
            else if (keyword == EditorText.HatchRetainKeyword())
            {
                if (await PromptYesNoAsync(session, EditorText.HatchRetainPrompt(), defaults.HatchRetainBoundary) is not { } retain)
                    return false;
                defaults.HatchRetainBoundary = retain;
            }
            else if (keyword == EditorText.HatchSeparateKeyword())
            {
                if (await PromptYesNoAsync(session, EditorText.HatchSeparatePrompt(), defaults.HatchSeparate) is not { } separate)
                    return false;
                defaults.HatchSeparate = separate;
            }
            else
            {
                session.WriteLine(EditorText.InvalidOption());
            }
        }
    }

    /// <summary>
    /// The current value is shown in the brackets and is also the default keyword, so Enter keeps
    /// it. It returns null on cancel, true only for the yes keyword and false for anything else.
    /// </summary>
    internal static async Task<bool?> PromptYesNoAsync(EditorSession session, string message, bool current)
    {
        var result = await session.GetKeywordAsync(new KeywordPrompt
        {
            Message = message + EditorText.YesNoOpen() + (current ? EditorText.YesText() : EditorText.NoText()) + EditorText.YesNoClose(),
            Keywords = HatchCommandSupport.YesNoKeywords,
            Default = current ? EditorText.YesKeyword() : EditorText.NoKeyword()
        });
        return result.IsCancel ? null : result.Keyword == EditorText.YesKeyword();
    }

    /// <summary>
    /// Holds the collected areas and several preview caches. It reads settings from the session
    /// defaults on each call, and reads pattern and origin through the callbacks supplied by its
    /// creator.
    /// </summary>
    internal sealed class HatchBoundaryDialogController
    {
        private readonly EditorSession session;
        private readonly Func<HatchPatternSettings> getBaseline;
        private readonly Func<Vector3d?> getBaselineOrigin;
        /// <summary>
        /// The boundary graph is built lazily and at most once; the separate flag also caches a
        /// null result. Changes to the drawing or the gap tolerance after the first build are not
        /// picked up.
        /// </summary>
        private HatchBoundary.Graph? preparedQuickGraph;
        private bool preparedQuickGraphPrepared;
        /// <summary>
        /// The last quick-trace boundary with its flattened rings, reused while the cursor stays
        /// inside exactly one of those rings.
        /// </summary>
        private (HatchBoundaryResult Boundary, List<IReadOnlyList<Vector3d>> Rings)? quickPreviewCache;
        /// <summary>
        /// The inputs the area hatches were last built from; a change to these or to the area count
        /// rebuilds them.
        /// </summary>
        private object? previewKey;
        private Hatch? previewHatch;
        private HatchBoundaryResult? previewBoundary;
        private List<Hatch> areaHatches = [];
        private List<List<IReadOnlyList<Vector3d>>> areaRings = [];
        /// <summary>
        /// -1 never equals a real count, so the first Preview call, and the first call after
        /// RemoveBoundaries, always rebuilds.
        /// </summary>
        private int previewAreaCount = -1;
        /// <summary>
        /// Returned as the same instance when its contents would not change.
        /// </summary>
        private IReadOnlyList<Entity> lastPreview = [];
        /// <summary>
        /// Once set, quick preview stays off for this controller.
        /// </summary>
        private bool quickPreviewTimedOut;
        private int quickPreviewTraces;

        public HatchBoundaryDialogController(EditorSession session, Func<HatchPatternSettings> getBaseline, Func<Vector3d?> getBaselineOrigin)
        {
            this.session = session;
            this.getBaseline = getBaseline;
            this.getBaselineOrigin = getBaselineOrigin;
        }

        public List<(List<CurvePath> Loops, List<Entity> Objects, List<Vector3d> Seeds)> Areas { get; } = [];

        public bool TimedOut
        {
            get => quickPreviewTimedOut;
            private set => quickPreviewTimedOut = value;
        }

        public int TraceCount
        {
            get => quickPreviewTraces;
            private set => quickPreviewTraces = value;
        }

        private HatchStyle Style
        {
            get
            {
                // With island detection off, boundaries are traced with the Ignore style whatever
                // style is stored.
                return !this.session.Defaults.HatchIslandDetection
                    ? HatchStyle.Ignore
                    : this.session.Defaults.HatchStyle;
            }
        }

        private HatchBoundary.Graph? PrepareQuickGraph()
        {
            if (!preparedQuickGraphPrepared)
            {
                // Collects the boundary geometry from the selectable entities of the current space
                // and prepares it with the current gap tolerance.
                preparedQuickGraph = HatchBoundary.Prepare(HatchBoundary.Collect(this.session.Document, this.session.Document.CurrentSpace.Entities.Where(EditorSession.IsSelectable)), this.session.Defaults.HatchGapTolerance);
                preparedQuickGraphPrepared = true;
            }

            return preparedQuickGraph;
        }

        /// <summary>
        /// Form used as a prompt preview delegate; the pattern comes from the creator's callback on
        /// each call.
        /// </summary>
        public IReadOnlyList<Entity> Preview(Vector3d point) => Preview(point, this.getBaseline());

        public IReadOnlyList<Entity> Preview(Vector3d? point, HatchPatternSettings baseline)
        {
            var defaults = this.session.Defaults;
            // Captures every input that changes how a hatch looks: pattern, stored style,
            // effective style, resolved origin, and colour, background, transparency and layer
            // joined into one string.
            var key = (baseline, defaults.HatchStyle, this.Style, this.getBaselineOrigin() ?? defaults.HatchOrigin,
                $"{defaults.HatchColor}:{defaults.HatchBackground}:{defaults.HatchTransparency}:{defaults.HatchLayer}");
            if (!Equals(key, this.previewKey) || this.previewAreaCount != this.Areas.Count)
            {
                // The traced boundary depends on the effective style, so the cached boundary is
                // dropped only when that style changes; other setting changes keep it.
                if (this.previewKey is ValueTuple<HatchPatternSettings, HatchStyle, HatchStyle, Vector3d, string> previous && previous.Item3 != this.Style)
                    this.quickPreviewCache = null;
                this.previewKey = key;
                this.previewAreaCount = this.Areas.Count;
                this.areaHatches = this.Areas.Select(area => Fill(area.Loops, baseline)).ToList();
                this.areaRings = this.Areas.Select(area => HatchFiller.Flatten(area.Loops)).ToList();
                this.previewHatch = null;
                this.previewBoundary = null;
                this.lastPreview = [];
            }

            HatchBoundaryResult? boundary = null;
            // No quick trace when there is no point (the dialog preview) or when the cursor is
            // inside an existing area (an odd crossing count), so a filled area is not traced
            // again.
            if (point is { } p && !this.areaRings.Any(rings => Crossings(rings, p) % 2 == 1))
                boundary = TryBuildQuickPreview(p);

            if (boundary is null)
            {
                this.previewHatch = null;
                this.previewBoundary = null;
            }
            else if (this.previewHatch is null || !ReferenceEquals(this.previewBoundary, boundary))
            {
                this.previewHatch = Fill(boundary.Loops, baseline);
                this.previewBoundary = boundary;
            }

            // For example, two areas plus a preview give a count of 3. The old list is reused when
            // the count matches and its last item is the current preview hatch.
            var count = this.areaHatches.Count + (this.previewHatch is null ? 0 : 1);
            if (this.lastPreview.Count == count &&
                (this.previewHatch is null || ReferenceEquals(this.lastPreview[^1], this.previewHatch)))
                return this.lastPreview;

            this.lastPreview = this.previewHatch is null ? [.. this.areaHatches] : [.. this.areaHatches, this.previewHatch];
            return this.lastPreview;
        }

        /// <summary>
        /// Returns null when quick preview is disabled or has timed out, or when the graph is
        /// missing or too large.
        /// </summary>
        private HatchBoundaryResult? TryBuildQuickPreview(Vector3d point)
        {
            if (!this.session.Defaults.HatchQuickPreview || this.TimedOut)
                return null;
            // Requiring exactly one crossing means a point in a hole of the cached boundary (two
            // crossings) misses the cache and traces again.
            if (this.quickPreviewCache is { } cached && Crossings(cached.Rings, point) == 1)
                return cached.Boundary;

            var graph = this.PrepareQuickGraph();
            if (graph is null || graph.EdgeCount > MaxInteractiveTraceEdges)
                return null;

            var started = Stopwatch.GetTimestamp();
            var boundary = HatchBoundary.Trace(graph, point, this.Style);
            this.TraceCount++;
            // The limit is clamped to 1..300 seconds, so a setting of 0 acts as 1. A trace that
            // runs too long has its result thrown away and turns quick preview off.
            if (Stopwatch.GetElapsedTime(started).TotalSeconds > Math.Clamp(this.session.Defaults.HatchQuickPreviewTimeout, 1, 300))
            {
                this.TimedOut = true;
                this.quickPreviewCache = null;
                return null;
            }

            this.quickPreviewCache = boundary is null ? null : (boundary, HatchFiller.Flatten(boundary.Loops));
            return boundary;
        }

        /// <summary>
        /// Counts how many rings contain the point, using an even-odd test with a ray towards +X.
        /// An edge counts when its ends lie on opposite sides of the point's Y and the crossing
        /// lies right of the point; that side test also keeps the divisor nonzero. Example: for the
        /// square (0,0)-(10,10) and the point (5,5), only the x=10 edge counts, so the point is
        /// inside.
        /// </summary>
        private static int Crossings(IReadOnlyList<IReadOnlyList<Vector3d>> rings, Vector3d point)
        {
            var count = 0;
            foreach (var ring in rings)
            {
                var inside = false;
                for (var i = 0; i < ring.Count; i++)
                {
                    var previous = ring[(i + ring.Count - 1) % ring.Count];
                    var current = ring[i];
                    if (current.Y > point.Y != previous.Y > point.Y && point.X < (previous.X - current.X) * (point.Y - current.Y) / (previous.Y - current.Y) + current.X)
                        inside = !inside;
                }
                count += inside ? 1 : 0;
            }
            return count;
        }

        /// <summary>
        /// Builds a non-associative hatch without seeds for preview, applying pattern and defaults
        /// the same way CreateHatches does.
        /// </summary>
        private Hatch Fill(List<CurvePath> loops, HatchPatternSettings baseline)
        {
            var hatch = new Hatch(this.session.Document.CurrentLayer)
            {
                Style = this.session.Defaults.HatchStyle,
                PatternOrigin = this.getBaselineOrigin() ?? this.session.Defaults.HatchOrigin
            };
            hatch.SetLoops(loops);
            baseline.ApplyToEntity(hatch, this.session.HatchPatterns, HatchCommandSupport.IsMetric(this.session));
            HatchCommandSupport.ApplyDefaults(this.session, hatch);
            return hatch;
        }

        /// <summary>
        /// The messages print on every call. A point inside an existing area is ignored, and
        /// tracing here has no edge limit or timeout. The seed is stored with Z = 0 next to the
        /// traced loops and objects.
        /// </summary>
        public void AddSeed(Vector3d p)
        {
            this.session.WriteLine("Selecione objetos válidos dentro da área delimitada por objetos ABERTOS para gerar limites.");
            this.session.WriteLine("Use Remover Limites ou Desenhar Limite na palheta para outros tratamentos de vãos.");
            this.session.WriteLine("Tentando gerar o contorno delimitado para hachura pucharda no pressionamento do botão esquerdo do Mouse.");
            if (this.Areas.Any(area => Crossings(HatchFiller.Flatten(area.Loops), p) % 2 == 1))
                return;
            var graph = this.PrepareQuickGraph();
            var boundary = graph is null ? null : HatchBoundary.Trace(graph, p, Style);
            if (boundary is null)
            {
                this.session.WriteLine("Não foi possível localizar bordas válidas/fechamento de vãos em \"Seed Points\". Use outros pontos internos próximos às extremidades para delimitar áreas confinadas, use \"Remover Limites\" em perímetros excessivos ou ative a detecção de Ilhas na palheta. Alternativamente, importe para a caixa apenas a geometria desejada e use \"Selecionar objetos\" para uma Área Externa a partir da caixa limitadora.");
                return;
            }

            this.session.WriteLine("Adicionando as linhas de contorno da área delimitada de forma inteligente.");
            this.Areas.Add((boundary.Loops, boundary.Objects, [new Vector3d(p.X, p.Y, 0)]));
        }

        /// <summary>
        /// A null selection counts as a cancel. Objects that form no boundary leave the areas
        /// unchanged but still return true.
        /// </summary>
        public async Task<bool> SelectObjectsAsync()
        {
            var objects = await ObjectSelector.SelectAsync(this.session);
            if (objects is null)
                return false;
            var boundary = HatchBoundary.FromObjects(this.session.Document, objects, this.Style);
            if (boundary is not null)
                this.Areas.Add((boundary.Loops, boundary.Objects, []));
            return true;
        }

        /// <summary>
        /// Returns false only on cancel; an empty selection changes nothing.
        /// </summary>
        public async Task<bool> RemoveBoundariesAsync()
        {
            var outcome = await ObjectSelector.SelectAsync(this.session, new SelectionOptions
            {
                Prompt = "Select objects model:",
                Keywords = RemoveBoundaryKeywords,
                UsePickFirst = false
            });
            if (outcome.IsCancel)
                return false;
            var entities = outcome.Entities;
            if (entities is not null && entities.Count > 0)
                this.RemoveBoundaries(entities);
            return true;
        }

        /// <summary>
        /// Runs backwards so RemoveAt does not shift areas not yet visited. Only selected entities
        /// that belong to an area are checked against it. Loops whose extents fit inside the
        /// entity's extents, widened by 1e-6 of its diagonal (a diagonal of 100 gives 1e-4, with a
        /// minimum of 1e-9), match it. Matching the outer loop drops the whole area; otherwise only
        /// the matching loops are removed from that area's list.
        /// </summary>
        public int RemoveBoundaries(IReadOnlyCollection<Entity> objects)
        {
            var removed = 0;
            for (var i = this.Areas.Count - 1; i >= 0; i--)
            {
                var (loops, areaObjects, _) = this.Areas[i];
                var outer = loops.MaxBy(ExtentsArea);
                foreach (var entity in objects.Where(areaObjects.Contains))
                {
                    var extents = this.session.Document.ComputeExtents([entity], null);
                    if (extents.IsEmpty)
                        continue;
                    var tolerance = Math.Max((extents.Max - extents.Min).Length * 1e-6, 1e-9);
                    var matching = loops.Where(loop => PerimeterMatches(loop.GetExtents(), extents, tolerance)).ToList();
                    if (outer is not null && matching.Contains(outer))
                    {
                        removed += loops.Count;
                        this.Areas.RemoveAt(i);
                        break;
                    }
                    removed += matching.Count;
                    loops.RemoveAll(matching.Contains);
                }
            }
            // Loops can be removed while the area count stays the same, so this forces Preview to
            // rebuild.
            this.previewAreaCount = -1;
            return removed;
        }

        /// <summary>
        /// Bounding-box area rather than true area, used only to pick the outer loop; empty extents
        /// give 0.
        /// </summary>
        private static double ExtentsArea(CurvePath loop)
        {
            var extents = loop.GetExtents();
            return extents.IsEmpty ? 0 : (extents.Max.X - extents.Min.X) * (extents.Max.Y - extents.Min.Y);
        }

        /// <summary>
        /// True when the loop's box lies inside the other box, allowing the tolerance on each side;
        /// an empty loop box never matches.
        /// </summary>
        private static bool PerimeterMatches(BoundingBox3d extents, BoundingBox3d other, double tolerance)
        {
            return !extents.IsEmpty && extents.Min.X >= other.Min.X - tolerance &&
                extents.Min.Y >= other.Min.Y - tolerance && extents.Max.X <= other.Max.X + tolerance && extents.Max.Y <= other.Max.Y + tolerance;
        }
    }
}
