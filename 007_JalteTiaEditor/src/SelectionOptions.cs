using JalteTia.Core.Geometry;
using JalteTia.Editor.Input;

namespace JalteTia.Editor;

/// <summary>
/// How an object selection prompts and what it accepts.
/// </summary>
public sealed partial class SelectionOptions {
  /// <summary>The first prompt shown.</summary>
  public string Prompt { get; init; } = Strings.SpecifyFirstCornerPromptNoPreSel;

  /// <summary>The prompt shown for subsequent picks.</summary>
  public string? NextPrompt { get; init; }

  /// <summary>The keywords offered at the prompt.</summary>
  public KeywordList Keywords { get; init; } = KeywordList.None;

  /// <summary>Whether a pick-first selection is used.</summary>
  public bool UsePickFirst { get; init; } = true;

  /// <summary>
  /// Defaults to false, like every init property here with no initialiser.
  /// </summary>
  public bool FirstFoundOnNextPrompt { get; init; }

  /// <summary>Whether objects on locked layers may be selected.</summary>
  public bool AllowLockedLayers { get; init; }

  /// <summary>The filter applied to picked objects.</summary>
  public PickFilter? Pick { get; init; }
}
