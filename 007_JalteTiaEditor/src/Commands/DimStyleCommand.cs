/*
 * Runs an interactive dimension-style menu. It first lists the styles and any non-default
 * dimension variables, then prompts for a keyword. The keyword is dispatched to save, restore,
 * status, apply-to-selection or list handlers. SaveAsync, RestoreAsync and ApplyToSelectionAsync
 * make their changes inside a Transaction named by LocalName, and both save and restore end by
 * calling DimStyleHelpers.Record to set the current style name and overrides.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using JalteTia.Core.Dimensioning;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Editor.Input;

namespace JalteTia.Editor.Commands;

/// <summary>
/// Manages named dimension styles: saves the current dimension settings as a style, restores or
/// lists a style, compares a style with the current settings, shows the current status, and
/// applies the current style to selected dimensions and leaders.
/// </summary>
public sealed partial class DimStyleCommand : EditorCommand
{
  public override string Name => "DIM";
  public override string LocalName => E10;
  public override IReadOnlyList<string> Aliases => [E11, E12, E13, E48];
  public override string Description => E14;

  /// <summary>
  /// ChoiceKeywords is shared by the prompt in the E21 menu branch and by the overwrite
  /// confirmation in SaveAsync.
  /// </summary>
  private static readonly KeywordList MenuKeywords = KeywordList.Parse(E15, E16);
  private static readonly KeywordList ChoiceKeywords = KeywordList.Parse(E49, E50);

  public override async Task RunAsync(EditorSession s)
  {
    Document document = s.Document;
    DimStyleHelpers.List(s);
    // Materialized once so that the count check and the printed rows come from the same snapshot.
    List<DimensionVariable> variables = [.. DimStyleHelpers.NonDefaultVariables(document)];
    if (variables.Count > 0)
    {
      s.WriteLine(E39);
      foreach (DimensionVariable v in variables)
        s.WriteLine(DimStyleHelpers.Row(s, v, document.Settings.DimensionOverrides[v.Name], null));
    }
    while (true)
    {
      PromptResult result = await s.GetStringAsync(E17 + MenuKeywords.Display + E18, false);
      if (result.IsCancel) return;
      // Empty input selects E19, which ModalSettingsCommand routes to RestoreAsync with
      // makeCurrent set. Text that matches no keyword prints E20 and prompts again.
      string? keyword = result.Text.Length == 0 ? E19 : MenuKeywords.Match(result.Text);
      if (keyword is null)
      {
        s.WriteLine(E20);
        continue;
      }
      if (keyword == E21)
      {
        PromptResult choice = await s.GetKeywordAsync(new KeywordPrompt
        {
          Message = E22 + ChoiceKeywords.Display + E23,
          Keywords = ChoiceKeywords,
          Default = E24,
        });
        if (choice.IsCancel) return;
        // The answer here only decides whether E26 is printed; the save runs either way.
        if (choice.IsKeyword(E24)) s.WriteLine(E26);
        // A successful save returns to the menu, while a cancelled or declined save ends the
        // command.
        if (await SaveAsync(s)) continue;
        return;
      }
      // Every other keyword runs once through the switch, and the command then ends.
      await ModalSettingsCommand(s, keyword);
      return;
    }
  }

  private async Task ModalSettingsCommand(EditorSession s, string setting)
  {
    Document d = s.Document;
    switch (setting)
    {
      case E27:
        if (!await SaveAsync(s)) return;
        break;
      case E19:
        await RestoreAsync(s, true);
        break;
      case E29:
        await RestoreAsync(s, false);
        break;
      case E30:
        // The fixed widths of 12 and 21 line up the status columns; an associativity value of
        // exactly 1 prints E32, and any other value prints E33.
        s.WriteLine(DimStyleHelpers.Row(E31, 12)
          + DimStyleHelpers.Row(d.Settings.DimensionAssociativity == 1 ? E32 : E33, 21)
          + E34);
        s.WriteLine(DimStyleHelpers.Row(Name, 12)
          + DimStyleHelpers.Row(d.CurrentDimensionStyle.Name, 21)
          + E36);
        DimStyleHelpers.Listing(s, d.CurrentDimensionValues());
        break;
      case E37:
        await ApplyToSelectionAsync(s);
        break;
      case E38:
        await DimStyleHelpers.ListAsync(s);
        break;
    }
  }

  /// <summary>
  /// Returns true only after a commit; it returns false on cancel, an empty name, a failed listing
  /// or a declined overwrite.
  /// </summary>
  private async Task<bool> SaveAsync(EditorSession s)
  {
    Document d = s.Document;
    while (true)
    {
      PromptResult result = await s.GetStringAsync(E40, true);
      if (result.IsCancel || result.Text.Length == 0) return false;
      if (result.Text == E38)
      {
        if (!await DimStyleHelpers.ListAsync(s)) return false;
        continue;
      }
      string name = result.Text;
      // A name containing any of these characters is rejected, and the user is asked again instead
      // of the command aborting.
      if (name.IndexOfAny(['<', '>', '/', '\\', '"', ':', ';', '?', '*', '|', ',', '=', '`']) >= 0)
      {
        s.WriteLine(E44);
        continue;
      }
      DimensionStyle currentValues = d.CurrentDimensionValues();
      DimensionStyle? previousStyle = d.DimensionStyles[name];
      if (previousStyle is not null)
      {
        PromptResult choice = await s.GetKeywordAsync(new KeywordPrompt
        {
          Message = E45,
          Keywords = ChoiceKeywords,
          Default = E46,
        });
        // Overwriting goes ahead only when the answer is E24; the default E46 or any other keyword
        // abandons the save.
        if (choice.IsCancel || !choice.IsKeyword(E24)) return false;
      }

      using Transaction transaction = s.StartTransaction(LocalName);
      DimensionStyle savedStyle;
      if (previousStyle is null)
      {
        // A new style is a named clone of the current values, added through
        // BlockSupport.AddRecorded so the addition is part of the transaction.
        savedStyle = currentValues.Clone(name);
        BlockSupport.AddRecorded(transaction, d.DimensionStyles, savedStyle);
      }
      else
      {
        savedStyle = previousStyle;
        // An existing style keeps its object identity: its old values are snapshotted, the current
        // values are copied in, and the undo and redo lambdas copy one set or the other back.
        DimensionStyle previousValues = previousStyle.Clone(null);
        previousStyle.CopyFrom(currentValues);
        transaction.Record(
          () => previousStyle.CopyFrom(previousValues),
          () => previousStyle.CopyFrom(currentValues),
          false);
      }
      // Makes the saved style current with an empty override set.
      DimStyleHelpers.Record(transaction, d, savedStyle.Name, new Dictionary<string, object>());

      // Runs only on overwrite: model-space dimensions whose style name matches case-insensitively
      // and that DimensionBuilder supports are regenerated, and ToList fixes the set before
      // modification.
      if (previousStyle is not null)
        foreach (Dimension dimension in d.ModelSpace.Entities.OfType<Dimension>().Where(dim => string.Equals(dim.StyleName, savedStyle.Name, StringComparison.OrdinalIgnoreCase) && DimensionBuilder.Supports(dim)).ToList())
        {
          transaction.Modify(dimension);
          DimensionTools.Regenerate(s, dimension, transaction);
        }
      transaction.Commit();
      return true;
    }
  }

  /// <summary>
  /// With makeCurrent false the chosen style is only listed; input of the form "~name" compares
  /// that style with the current settings and prompts again.
  /// </summary>
  private async Task RestoreAsync(EditorSession s, bool makeCurrent)
  {
    Document d = s.Document;
    while (true)
    {
      PromptResult result = await s.GetStringAsync(E51, true);
      if (result.IsCancel) return;
      string text = result.Text;
      if (text == E38)
      {
        if (await DimStyleHelpers.ListAsync(s)) continue;
        return;
      }
      if (text.StartsWith('~'))
      {
        // Substring(1) drops the tilde, so "~Arch" compares against the style "Arch".
        DimensionStyle? compared = d.DimensionStyles[text.Substring(1)];
        if (compared is not null)
          DimStyleHelpers.Compare(s, compared);
        else
          s.WriteLine(E52);
        continue;
      }

      DimensionStyle style;
      IReadOnlyDictionary<string, object> overrides;
      // Empty input means picking a dimension; non-dimension picks repeat the prompt, and
      // cancelling the pick ends the command.
      if (text.Length == 0)
      {
        Dimension? picked = null;
        while (picked is null)
        {
          (Entity, Vector3d)? pick = await ObjectSelector.PickOneAsync(s, PickFilters.Any, E53, false);
          if (!pick.HasValue) return;
          picked = pick.Value.Item1 as Dimension;
        }
        // If the dimension's style name is not found, the current style is used, still paired with
        // the dimension's own overrides.
        style = d.DimensionStyles[picked.StyleName] ?? d.CurrentDimensionStyle;
        overrides = picked.Overrides;
      }
      else
      {
        DimensionStyle? named = d.DimensionStyles[text];
        if (named is null)
        {
          s.WriteLine(E52);
          // An unknown name ends the command instead of retrying; the style list is shown only
          // when restoring.
          if (makeCurrent) DimStyleHelpers.List(s);
          return;
        }
        style = named;
        overrides = new Dictionary<string, object>();
      }

      if (!makeCurrent)
      {
        // Shows the style merged with the overrides without changing the document.
        DimStyleHelpers.Listing(s, style.With(overrides));
        return;
      }
      using Transaction transaction = s.StartTransaction(LocalName);
      DimStyleHelpers.Record(transaction, d, style.Name, overrides);
      transaction.Commit();
      DimStyleHelpers.List(s);
      return;
    }
  }

  /// <summary>
  /// Copies the current style name and overrides onto the selected dimensions, while leaders
  /// receive only the style name.
  /// </summary>
  private async Task ApplyToSelectionAsync(EditorSession s)
  {
    List<Entity>? selection = await ObjectSelector.SelectAsync(s);
    if (selection is not null)
    {
      Document document = s.Document;
      string previousDimensionStyle = document.CurrentDimensionStyle.Name;
      // The overrides are copied before any edits so that every dimension receives the same fixed
      // set.
      Dictionary<string, object> previousOverrides = new(document.Settings.DimensionOverrides, StringComparer.OrdinalIgnoreCase);
      List<Dimension> dimensions = [.. selection.OfType<Dimension>()];
      List<Leader> leaders = [.. selection.OfType<Leader>()];
      // No transaction is started when the selection holds no dimensions or leaders.
      if (dimensions.Count > 0 || leaders.Count > 0)
      {
        using Transaction transaction = s.StartTransaction(LocalName);
        foreach (Dimension dimension in dimensions)
        {
          transaction.Modify(dimension);
          dimension.StyleName = previousDimensionStyle;
          // Clearing first makes each dimension's overrides exactly match the current ones, with
          // no stale keys left behind.
          dimension.Overrides.Clear();
          foreach (KeyValuePair<string, object> entry in previousOverrides)
            dimension.Overrides[entry.Key] = entry.Value;
          if (DimensionBuilder.Supports(dimension))
            DimensionTools.Regenerate(s, dimension, transaction);
        }
        foreach (Leader leader in leaders)
        {
          transaction.Modify(leader);
          leader.StyleName = previousDimensionStyle;
        }
        transaction.Commit();
      }
    }
  }
}
