/*
 * Small matcher objects whose instance methods serve as predicates or factories in queries over an
 * Open XML Wordprocessing document. Each class keeps the values it compares against in public
 * fields, which the caller sets before passing a method on as a delegate. FooterCloner and
 * AnchorTableMatcher also cache their own predicate delegate the first time it is needed.
 */
namespace JalteTia.Assistant.Engineering;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using DW = DocumentFormat.OpenXml.Drawing.Wordprocessing;
public static partial class DocxFill
{
    private sealed partial class FooterCloner
    {
        public DocumentContext HolderContent = null!;
        public FooterPart? CurrentFooter;
        /// <summary>
        /// Built from MatchesFooterPartId on the first HasLgpdFooterReference call and reused after
        /// that.
        /// </summary>
        private Func<FooterReference, bool>? FooterReferenceFilter;

        internal bool HasLgpdFooter(FooterPart part)
        {
            Footer footer = part.Footer;
            // A part whose Footer is null counts as a non-match without checking
            // HolderContent.LgpdFooters.
            return footer != null && HolderContent.LgpdFooters.Contains(footer);
        }

        internal bool HasLgpdFooterReference(SectionProperties section)
        {
            return section.Elements<FooterReference>().Any(FooterReferenceFilter ??= MatchesFooterPartId);
        }

        internal bool MatchesFooterPartId(FooterReference reference)
        {
            // The relationship id of CurrentFooter is looked up again on every call, so
            // CurrentFooter must be set before the query runs.
            return reference.Id?.Value == HolderContent.Main.GetIdOfPart(CurrentFooter);
        }
    }

    private sealed class ImageRelation
    {
        public IdPartPair RelationshipPair;

        internal bool MatchesEmbed(DocumentFormat.OpenXml.Drawing.Blip blip)
        {
            return blip.Embed?.Value == RelationshipPair.RelationshipId;
        }
    }

    private sealed class HeaderRowMatcher
    {
        public Table Table;

        internal bool IsHeaderOrFirstRow(TableRow row)
        {
            // A row matches if it has a table-header marker or if it is the same object as the
            // table's first row.
            return row.TableRowProperties?.GetFirstChild<TableHeader>() != null
                || ReferenceEquals(row, Table.Elements<TableRow>().First());
        }
    }

    private sealed class SectionPropertiesExclusion
    {
        public SectionProperties TargetSectionProperties;

        internal bool IsNotTarget(OpenXmlElement element)
        {
            return !ReferenceEquals(element, TargetSectionProperties);
        }
    }

    private sealed class SketchContext
    {
        public DocxSketch Sketch;

        internal bool MatchesTitle(Paragraph paragraph)
        {
            // Surrounding whitespace and letter case are ignored, so "  Plan " matches a
            // TitleModel of "PLAN".
            return TextOf(paragraph).Trim().Equals(Sketch.TitleModel, StringComparison.OrdinalIgnoreCase);
        }
    }

    private sealed class AnchorTableMatcher
    {
        public DocxSketch Sketch;
        public Func<Text, bool> TextPredicate;

        internal bool ContainsAnchorText(Table table)
        {
            return table.Descendants<Text>().Any(TextPredicate ??= ContainsAnchor);
        }

        internal bool ContainsAnchor(Text text)
        {
            // This is an ordinal, case-sensitive substring test, unlike the title match.
            return text.Text.Contains(Sketch.AnchorHeader, StringComparison.Ordinal);
        }
    }

    private sealed class ParagraphTextMatcher
    {
        public string ExpectedText;

        internal bool MatchesText(Paragraph paragraph)
        {
            // Only the paragraph side is normalized, so ExpectedText must already be normalized to
            // match.
            return NormalizeText(TextOf(paragraph)) == ExpectedText;
        }
    }

    private sealed class GridColumnFactory
    {
        public int Width;

        internal GridColumn CreateColumn(int index)
        {
            // The index is ignored and every column gets the same width: a Width of 1500 yields
            // "1500" whatever the current culture.
            return new GridColumn { Width = Width.ToString(CultureInfo.InvariantCulture) };
        }
    }

    private static class TextBoxHelpers
    {
        public static Func<TextBoxContent, IEnumerable<Paragraph>> ParagraphsOf;
    }

    [StructLayout(LayoutKind.Auto)]
    private struct BlankParagraphBuffer
    {
        public List<Paragraph> Paragraphs;
    }
}
