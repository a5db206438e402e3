/*
 * Scans text-like entities (texts, multiline texts, inserts with visible attributes, dimensions)
 * for characters their rendering style cannot draw, and turns the findings into readable notes.
 * Candidates are checked first: a text or multiline text whose content the priority style fully
 * covers is switched to that style inside one lazily started transaction, which is committed once
 * after the loop. Every other affected candidate is listed as unfixable. Additional entities are
 * only checked, never modified. One cache keyed by style name and text serves every glyph lookup
 * in a call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Localization;
using Subdivision2;
using JalteTia.Assistant.Mcp;
using JalteTia.Core.Entities;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Core.Text;

namespace Schemas
{
    /// <summary>
    /// Detects text entities whose font lacks the glyphs their content needs - they
    /// render as boxes - and retargets plain texts to a style that has them.
    /// </summary>
    internal static class GlyphReportBuilder
    {
        /// <summary>
        /// Caps how many handles a note lists; past this count a suffix string is appended instead.
        /// </summary>
        private const int MaxIssueLines = 5;

        public static IReadOnlyList<string> BuildGlyphReport(
            ToolContext context,
            IEnumerable<Entity> candidates,
            IEnumerable<Entity> additional)
        {
            List<Entity> texts = candidates.Where(IsTextLike).ToList();
            // Additional entities already among the candidates are dropped, so each entity is
            // reported at most once.
            List<Entity> extra = additional.Where(entity => IsTextLike(entity) && !texts.Contains(entity)).ToList();
            if (texts.Count == 0 && extra.Count == 0)
                return Array.Empty<string>();

            Document document = context.Document;
            ITextMeasurer measurer = context
                .Session(new JalteTia.Editor.Scripting.ScriptEditorUi())
                .TextMeasurer;
            // Shared by the candidate loop, the additional loop and the later lookup for fixable
            // notes, so each style and text pair is measured only once per call.
            Dictionary<(string Style, string Text), IReadOnlyList<string>> cache = new();

            List<string> notes = new();
            List<(Entity Entity, string Style)> fixable = new();
            List<(Entity Entity, string Style, IReadOnlyList<string> Missing)> unfixable = new();

            // May be null; it is then created on demand, but only when the first text or multiline
            // text with missing glyphs is found.
            TextStyle? priority = document.TextStyles[StringTable.GetString888()];
            // Started only when the first change is needed, so a run with nothing to fix opens no
            // transaction.
            Transaction? transaction = null;
            try
            {
                foreach (Entity entity in texts)
                {
                    (string raw, TextStyle? style) = ContentTo(document, entity);
                    IReadOnlyList<string> missing = MissingGlyphs(measurer, cache, raw, style);
                    if (missing.Count == 0)
                        continue;

                    // Only these two types can be retargeted, because ApplyStyle handles no
                    // others; inserts and dimensions go straight to the unfixable list.
                    bool directText = entity is Text or MText;
                    if (directText)
                    {
                        if (priority == null)
                        {
                            transaction ??= document.StartTransaction(context.UndoName);
                            priority = DrawingToolSet.EnsureTextStyle(context, transaction);
                        }
                        // Retargets only if the entity is not already on the priority style and
                        // that style covers every character; otherwise the entity keeps its style
                        // and is reported with its original missing list.
                        if (!ReferenceEquals(style, priority) && MissingGlyphs(measurer, cache, raw, priority).Count == 0)
                        {
                            transaction ??= document.StartTransaction(context.UndoName);
                            // Registers the entity with the transaction before its style is
                            // changed.
                            transaction.Modify(entity);
                            ApplyStyle(entity, priority);
                            // Records the old style name, or the fallback name when the entity had
                            // no style, for grouping in the note.
                            fixable.Add((entity, style?.Name ?? StringTable.GetString889()));
                            continue;
                        }
                    }

                    unfixable.Add((entity, style?.Name ?? StringTable.GetString889(), missing));
                }
                // Reached only if the loop finishes; an exception skips Commit, and the finally
                // block disposes the transaction either way.
                transaction?.Commit();
            }
            finally
            {
                transaction?.Dispose();
            }

            foreach (Entity entity in extra)
            {
                (string raw, TextStyle? style) = ContentTo(document, entity);
                IReadOnlyList<string> missing = MissingGlyphs(measurer, cache, raw, style);
                if (missing.Count > 0)
                    unfixable.Add((entity, style?.Name ?? StringTable.GetString889(), missing));
            }

            if (fixable.Count > 0)
            {
                string fontList = string.Join(StringTable.GetString205(), fixable.Select(static item => item.Style).Distinct(StringComparer.OrdinalIgnoreCase));
                // Recomputes the missing characters against the old style, looked up by its
                // recorded name; when that style has the same name, the cache returns the stored
                // list.
                string missingList = ListMissing(fixable.SelectMany(item =>
                    MissingGlyphs(measurer, cache, ContentTo(document, item.Entity).Text, document.TextStyles[item.Style])));
                notes.Add(
                    $"{fixable.Count}{StringTable.GetString890()}{fontList}{StringTable.GetString891()}{StringTable.GetString888()}" +
                    $"{StringTable.GetString892()}{fontList}{StringTable.GetString893()}{missingList}{StringTable.GetString894()}" +
                    SampleHandles(fixable.Select(static item => item.Entity).ToList()) +
                    StringTable.GetString165());
            }

            // Groups by style name ignoring case, so "Standard" and "standard" share one note.
            foreach (IGrouping<string, (Entity Entity, string Style, IReadOnlyList<string> Missing)> group in
                     unfixable.GroupBy(static item => item.Style, StringComparer.OrdinalIgnoreCase))
            {
                List<(Entity Entity, string Style, IReadOnlyList<string> Missing)> items = group.ToList();
                notes.Add(
                    $"{StringTable.GetString896()}{group.Key}{StringTable.GetString893()}" +
                    $"{ListMissing(items.SelectMany(static item => item.Missing))}{StringTable.GetString208()}{items.Count}{StringTable.GetString897()}" +
                    $"{StringTable.GetString898()}{SampleHandles(items.Select(static item => item.Entity).ToList())}{StringTable.GetString899()}" +
                    $"{StringTable.GetString900()}{StringTable.GetString888()}{StringTable.GetString901()}");
            }
            return notes;
        }

        private static bool IsTextLike(Entity entity)
        {
            // An insert qualifies when at least one attribute is visible, even if every visible
            // attribute is blank.
            return entity is Text or MText
                || (entity is Insert insert && insert.Attributes.Any(static a => !a.IsHidden))
                || entity is Dimension;
        }

        private static bool HasDisplayText(AttributeReference attribute)
        {
            return !string.IsNullOrWhiteSpace(attribute.DisplayText);
        }

        /// <summary>The literal displayed content of a text entity, and the style it renders with.</summary>
        private static (string Text, TextStyle? Style) ContentTo(Document document, Entity entity)
        {
            switch (entity)
            {
                case Text text:
                    return (text.DisplayText, text.Style ?? document.TextStyles[StringTable.GetString889()]);
                case MText mtext:
                    return (mtext.PlainText, mtext.Style ?? document.TextStyles[StringTable.GetString889()]);
                case Insert insert:
                    // The first visible, non-blank attribute supplies the style, while the text is
                    // the concatenation of all visible attributes. With no such attribute the
                    // result is empty text and a null style, which yields no missing glyphs.
                    AttributeReference? attribute = insert.Attributes.FirstOrDefault(static a => !a.IsHidden && HasDisplayText(a));
                    return attribute == null
                        ? (string.Empty, null)
                        : (string.Concat(insert.Attributes.Where(static a => !a.IsHidden).Select(static a => a.DisplayText)), attribute.Style
                            ?? document.TextStyles[StringTable.GetString889()]);
                case Dimension dimension:
                    // The label is the first multiline text in the dimension's block; its style
                    // falls back to the style named by the dimension's effective style.
                    MText? label = dimension.Block?.Entities.OfType<MText>().FirstOrDefault();
                    return label != null
                        ? (label.PlainText, label.Style ?? document.TextStyles[dimension.EffectiveStyle(document).TextStyleName])
                        : (string.Empty, null);
                default:
                    return (string.Empty, null);
            }
        }

        private static IReadOnlyList<string> MissingGlyphs(
            ITextMeasurer measurer,
            Dictionary<(string Style, string Text), IReadOnlyList<string>> cache,
            string text,
            TextStyle? style)
        {
            (string Style, string Text) key = (style?.Name ?? string.Empty, text);
            // A null style is keyed by the empty name, so a null style and the text "abc" use the
            // key ("", "abc").
            if (!cache.TryGetValue(key, out IReadOnlyList<string>? missing))
            {
                // Blank text is never measured, and a null answer from the measurer is stored as
                // an empty list.
                missing = string.IsNullOrWhiteSpace(text)
                    ? Array.Empty<string>()
                    : measurer.MissingGlyphs(text, style) ?? Array.Empty<string>();
                cache[key] = missing;
            }
            return missing;
        }

        private static void ApplyStyle(Entity entity, TextStyle style)
        {
            // Any other entity type is left unchanged.
            switch (entity)
            {
                case Text text:
                    text.Style = style;
                    break;
                case MText mtext:
                    mtext.Style = style;
                    break;
            }
        }

        private static string SampleHandles(IReadOnlyCollection<Entity> entities)
        {
            // With seven entities, the first five handles are joined and the suffix string is
            // appended.
            return string.Join(StringTable.GetString205(), entities.Take(MaxIssueLines).Select(static entity => entity.HandleHex))
                + (entities.Count > MaxIssueLines ? StringTable.GetString895() : string.Empty);
        }

        private static string ListMissing(IEnumerable<string> chars)
        {
            // Characters are deduplicated by ordinal comparison, and each one is wrapped on both
            // sides by the same string.
            return string.Join(StringTable.GetString170(), chars.Distinct(StringComparer.Ordinal).Select(static c => StringTable.GetString103() + c + StringTable.GetString103()));
        }
    }
}
