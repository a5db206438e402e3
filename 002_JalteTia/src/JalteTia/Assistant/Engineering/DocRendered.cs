/*
 * Holds a text together with two read-only lists of strings, named Missing and Unknown.
 */
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using WpTable = DocumentFormat.OpenXml.Wordprocessing.Table;

namespace JalteTia.Assistant.Engineering;

/// <summary>
/// Record equality compares the two lists by reference, not by their contents.
/// </summary>
public sealed record DocRendered(
    string Text,
    IReadOnlyList<string> Missing,
    IReadOnlyList<string> Unknown);
