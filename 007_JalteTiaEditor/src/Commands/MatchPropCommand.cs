/*
 * Implements a command that copies selected properties from one source entity onto target
 * entities. The source is the single pick-first object when exactly one is preselected; otherwise
 * the user is asked to pick one. A loop then asks for targets. A keyword opens the settings,
 * either as a dialog or as a command-line toggle loop. A non-empty selection is applied in its own
 * transaction. An empty selection ends the command. The chosen flags live in the session's
 * MatchProperties, so `Apply`, `Describe` and the settings code all read and change the same
 * value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using JalteTia.Core.Commands;
using JalteTia.Core.Entities;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Editor.Input;

namespace JalteTia.Editor.Commands;

/// <summary>
/// <c>MATCHPROP</c> — copia as propriedades escolhidas (<see cref="MatchProperties"/>)
/// de um objeto de origem para um ou mais alvos.
/// </summary>
public sealed class MatchPropCommand : EditorCommand
{
    public override string Name => "MATCHPROP";
    public override string LocalName => Res.mpCommandName;
    public override IReadOnlyList<string> Aliases => [Res.mpAliasMA, Res.mpAliasMatchProp];
    public override string Description => Res.mpDescription;

    public const string SourcePrompt = "Selecionar objeto de origem:";
    public const string TargetPrompt = "Selecionar objeto(s) de destino ou [Configurações]:";
    public const string SettingsPrompt = "Ligar ou desligar [Cor/CAmada/TIpolinha/escalaTL/ESplinha/COta/TExto/Hachura/POlilinha/Viewport/Todas/Nenhuma] <sair>:";

    /// <summary>
    /// Parsed once and shared by every run. The target loop only checks whether some keyword came
    /// back, not which one, so any of these keywords leads to the settings.
    /// </summary>
    private static readonly KeywordList TargetKeywords = KeywordList.Parse(Res.mpTargetKeywords, Res.mpTargetKeywordsLocal);
    private static readonly KeywordList SettingsKeywords =
        KeywordList.Parse(Res.mpSettingsKeywords, Res.mpSettingsKeywordsLocal);

    public override Task RunAsync(EditorSession s) => Core(s);

    private async Task Core(EditorSession s)
    {
        Entity? source = null;
        // Only a pick-first set of exactly one object becomes the source. With zero or several
        // preselected objects the user is asked to pick the source instead.
        var preSel = s.Ui.TakePickFirstSelection();
        if (preSel.Count == 1)
            source = preSel[0];
        else
        {
            var src = await ObjectSelector.PickOneAsync(s, PickFilters.Any, Res.mpSelectSource);
            if (src is { } picked)
                source = picked.Entity;
        }
        // A cancelled or empty source pick ends the command before any settings are printed or
        // anything is modified.
        if (source is null)
            return; // cancelado / nada
        s.WriteLine(Res.mpSettingsCurrent + Describe(s.MatchProperties));
        while (true)
        {
            // Pick-first is turned off here, so targets always come from a fresh selection rather
            // than from objects preselected before the command started.
            var r = await ObjectSelector.SelectAsync(s, new SelectionOptions
            {
                Prompt = Res.mpSelectTargets,
                Keywords = TargetKeywords,
                UsePickFirst = false,
            });
            if (r.Keyword is not null)
            {
                // The dialog is used only when the session allows dialogs and the UI provides this
                // one. Otherwise the command-line toggle loop below runs.
                if (s.UseDialogs && s.Ui.HasMatchPropDialog)
                {
                    var chosen = await s.Ui.ShowMatchPropSettingsAsync(source, s.MatchProperties);
                    // A null result from the dialog leaves the previous flags unchanged.
                    if (chosen is { } m) s.MatchProperties = m;
                }
                else
                    await ShowSettingsAsync(s);
                s.WriteLine(Res.mpSettingsCurrent + Describe(s.MatchProperties));
                // After changing settings the loop goes back to asking for targets, still using
                // the same source.
                continue;
            }
            // The source is removed by reference so it is never its own target. If the selection
            // held only the source, the list is empty and `Apply` returns without a transaction.
            // Each batch of targets becomes a separate transaction.
            if (r.Entities is { Count: > 0 } list)
                Apply(s, source, list.Where(e => !ReferenceEquals(e, source)).ToList(), s.MatchProperties);
            else
                return;
        }
    }

    /// <summary>Aplica o subconjunto <paramref name="what"/> de <paramref name="source"/> nos alvos, numa transação (Ação única).</summary>
    public static void Apply(EditorSession s, Entity source, IReadOnlyList<Entity> targets, MatchProperties what)
    {
        // Returns before a transaction is opened, so an empty target list or no flags produces no
        // action.
        if (targets.Count == 0 || what == MatchProperties.None) return;
        using var t = s.StartTransaction(Res.mpCommandName);
        foreach (var target in targets)
        {
            // Each target is registered with the transaction before any of its properties are
            // changed.
            t.Modify(target);
            if (what.HasFlag(MatchProperties.Color)) target.Color = source.Color;
            if (what.HasFlag(MatchProperties.Layer)) target.Layer = source.Layer;
            if (what.HasFlag(MatchProperties.LineType)) target.LineTypeName = source.LineTypeName;
            if (what.HasFlag(MatchProperties.LineTypeScale)) target.LineTypeScale = source.LineTypeScale;
            if (what.HasFlag(MatchProperties.LineWeight)) target.LineWeight = source.LineWeight;
            if (what.HasFlag(MatchProperties.Transparency)) target.Transparency = source.Transparency;
            // Type-specific copies come after the common ones. They only take effect when source
            // and target are of matching kinds.
            ApplyTyped(source, target, what);
        }
        // cópia de cota marca o bloco obsoleto; regenera-o antes do commit
        DimensionTools.RegenerateStale(t, s);
        t.Commit();
    }

    /// <summary>
    /// Each block checks its flag and the runtime types of both entities. Pairs that don't match
    /// are skipped silently. For example, with Color|Hatch, a Line source and a Hatch target, only
    /// the colour is copied.
    /// </summary>
    private static void ApplyTyped(Entity source, Entity target, MatchProperties what)
    {
        if (what.HasFlag(MatchProperties.Dimension) && source is Dimension sd && target is Dimension td)
        {
            td.StyleName = sd.StyleName;
            // Clearing first means the target ends up with exactly the source's overrides, and
            // none of its own survive.
            td.Overrides.Clear();
            foreach (var (k, v) in sd.Overrides) td.Overrides[k] = v;
            td.IsBlockStale = true;
        }
        // Attribute definitions and references are excluded on either side, so they never take
        // text properties, even when the Text flag is on.
        if (what.HasFlag(MatchProperties.Text) && source is not AttributeDefinition && source is not AttributeReference
            && target is not AttributeDefinition && target is not AttributeReference)
        {
            switch (source)
            {
                // Text to Text copies four values. Every pairing that involves MText copies only
                // Style and Height.
                case Text src when target is Text dst:
                    dst.Style = src.Style; dst.Height = src.Height; dst.WidthFactor = src.WidthFactor; dst.ObliqueAngle = src.ObliqueAngle;
                    break;
                case MText src when target is MText dst:
                    dst.Style = src.Style; dst.Height = src.Height;
                    break;
                case Text src when target is MText dst:
                    dst.Style = src.Style; dst.Height = src.Height;
                    break;
                case MText src when target is Text dst:
                    dst.Style = src.Style; dst.Height = src.Height;
                    break;
            }
        }
        if (what.HasFlag(MatchProperties.Hatch) && source is Hatch sh && target is Hatch th)
        {
            th.PatternName = sh.PatternName;
            th.PatternType = sh.PatternType;
            th.PatternAngle = sh.PatternAngle;
            th.PatternScale = sh.PatternScale;
            th.IsDouble = sh.IsDouble;
            th.IsSolid = sh.IsSolid;
            th.Style = sh.Style;
            th.Gradient = sh.Gradient;
            th.BackgroundColor = sh.BackgroundColor;
            // The pattern lines are replaced, not merged, so the target holds the same entries as
            // the source.
            th.PatternLines.Clear();
            th.PatternLines.AddRange(sh.PatternLines);
        }
        if (what.HasFlag(MatchProperties.Polyline) && source is Polyline sp && target is Polyline tp)
        {
            tp.ConstantWidth = sp.ConstantWidth;
            tp.LineTypeGeneration = sp.LineTypeGeneration;
        }
        // Both viewports must be ones whose `IsPaperView` is false. A viewport with `IsPaperView`
        // set is skipped whether it is the source or the target.
        if (what.HasFlag(MatchProperties.Viewport) && source is PaperViewport spv && target is PaperViewport tpv
            && !spv.IsPaperView && !tpv.IsPaperView)
        {
            // A source scale of zero or less leaves the target's scale unchanged. `IsOn` and
            // `DisplayLocked` are still copied.
            if (spv.Scale > 0) tpv.Scale = spv.Scale;
            tpv.IsOn = spv.IsOn;
            tpv.DisplayLocked = spv.DisplayLocked;
        }
    }

    /// <summary>Resumo canónico "Cor Camada ..." dos componentes com knob ligado (vazio ⇒ <see cref="Res.mpKnobNone"/>).</summary>
    public static string Describe(MatchProperties what)
    {
        // Labels are added in the fixed order below and joined with single spaces. For example,
        // Color|Hatch gives the colour label, a space, then the hatch label, whatever order the
        // flags were set in.
        var parts = new List<string>();
        void Add(MatchProperties f, string label) { if (what.HasFlag(f)) parts.Add(label); }
        Add(MatchProperties.Color, Res.mpColor);
        Add(MatchProperties.Layer, Res.mpLayer);
        Add(MatchProperties.LineType, Res.mpLinetype);
        Add(MatchProperties.LineTypeScale, Res.mpLinetypeScale);
        Add(MatchProperties.LineWeight, Res.mpLineweight);
        Add(MatchProperties.Transparency, Res.mpTransparency);
        Add(MatchProperties.Thickness, Res.mpThickness);
        Add(MatchProperties.PlotStyle, Res.mpPlotStyle);
        Add(MatchProperties.Dimension, Res.mpDimension);
        Add(MatchProperties.Text, Res.mpText);
        Add(MatchProperties.Hatch, Res.mpHatch);
        Add(MatchProperties.Polyline, Res.mpPolyline);
        Add(MatchProperties.Viewport, Res.mpViewport);
        Add(MatchProperties.Table, Res.mpTable);
        Add(MatchProperties.Material, Res.mpMaterial);
        Add(MatchProperties.MultiLeader, Res.mpMultiLeader);
        Add(MatchProperties.ShadowDisplay, Res.mpShadow);
        Add(MatchProperties.CenterObject, Res.mpCenterObject);
        return parts.Count == 0 ? Res.mpKnobNone : string.Join(' ', parts);
    }

    /// <summary>
    /// Reprints the current flags before each prompt. A keyword either sets all flags, toggles one
    /// flag, or clears all of them.
    /// </summary>
    private static async Task ShowSettingsAsync(EditorSession s)
    {
        while (true)
        {
            s.WriteLine(Res.mpSettingsCurrent + Describe(s.MatchProperties));
            var r = await s.GetKeywordAsync(new KeywordPrompt
            {
                Message = SettingsPrompt, Keywords = SettingsKeywords, AllowNone = true,
            });
            // `AllowNone` lets Enter end the loop. Any status other than Keyword, including
            // cancel, returns and keeps the flags set so far.
            if (r.Status != PromptStatus.Keyword) return;
            // XOR flips a single flag, so choosing Color twice turns it on and then off. Any
            // keyword not matched above, including the None keyword, clears every flag.
            s.MatchProperties = r.Keyword switch
            {
                var k when k == Res.mpKwAll => MatchProperties.All,
                var k when k == Res.mpKwColor => s.MatchProperties ^ MatchProperties.Color,
                var k when k == Res.mpKwLayer => s.MatchProperties ^ MatchProperties.Layer,
                var k when k == Res.mpKwLinetype => s.MatchProperties ^ MatchProperties.LineType,
                var k when k == Res.mpKwLtscale => s.MatchProperties ^ MatchProperties.LineTypeScale,
                var k when k == Res.mpKwLineweight => s.MatchProperties ^ MatchProperties.LineWeight,
                var k when k == Res.mpKwDimension => s.MatchProperties ^ MatchProperties.Dimension,
                var k when k == Res.mpKwTtext => s.MatchProperties ^ MatchProperties.Text,
                var k when k == Res.mpKwHatch => s.MatchProperties ^ MatchProperties.Hatch,
                var k when k == Res.mpKwPolyline => s.MatchProperties ^ MatchProperties.Polyline,
                var k when k == Res.mpKwViewport => s.MatchProperties ^ MatchProperties.Viewport,
                _ => MatchProperties.None, // Res.mpKwNone
            };
        }
    }
}
