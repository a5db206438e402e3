
/*
 * Small enums classifying preview rows, check findings by severity and kind, duplicate handling,
 * limit types and perimeter start.
 */
namespace JalteTia.Geo.Points;

/// <summary>
/// Invalid shares Error's value.
/// </summary>
public enum PreviewRowKind { Data, Header, Comment, Blank, Discarded, Error, Invalid = Error }

public enum CheckSeverity { Warning, Error }
/// <summary>
/// HorizontalMisfit shares Outlier's value.
/// </summary>
public enum CheckKind { InvalidLine, Duplicate, OutOfZone, Absurd, Outlier, Precision, Solution, BadNumber, DuplicateName, UntypedCode, Stray, Numbering, Detected, HorizontalMisfit = Outlier }

public enum DuplicatePolicy { Rename, Skip, Replace }
public enum LimitType { Artificial, Natural, Inaccessible }
public enum PerimeterStart { North, First }
