using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using JalteTia.Core.Entities;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Editor;
using JalteTia.Geo.Points;

namespace JalteTia.Assistant.Engineering
{
    /// <summary>
    /// Texts linked to parcel geometry.
    ///
    /// - Vertex insert: an <c>ID</c> attribute carrying the point's SigEF code.
    /// - Parcel card: a <c>CONFRONTANTE</c> attribute carrying the neighbor(s).
    ///
    /// An edit made to one of these texts is pulled back into the geometry
    /// (<see cref="Follow"/>).
    /// </summary>
    public static class LinkedTexts
    {
        public const string VertexTag = "ID";
        public const string ConfrontanteTag = "CONFRONTANTE";

        /// <summary>
        /// Keyed weakly by transaction, so a transaction's notice list lives only as long as the
        /// transaction itself and needs no clearing.
        /// </summary>
        static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Transaction, List<string>> Notices = new();

        /// <summary>
        /// The messages <see cref="Follow"/> has written during this transaction.
        ///
        /// <see cref="Follow"/> runs while the transaction is still open, so these
        /// notices are collected per transaction.
        /// </summary>
        public static IReadOnlyList<string> NoticesOf(Transaction tr) =>
            Notices.TryGetValue(tr, out var written) ? written : new List<string>();

        public static void Follow(Transaction tr, EditorSession s)
        {
            // Compared by reference, not by value, so two inserts that look alike are still told
            // apart when the glebas' vertices are matched against them.
            var inserts = new HashSet<Insert>(ReferenceEqualityComparer.Instance);

            // Copied first because the edits made below touch more entities while the loop is
            // still running.
            foreach (var entity in tr.TouchedEntities.ToList())
            {
                if (entity is not Insert insert)
                    continue;

                // Before the edit.
                if (tr.Before(insert) is not Insert before)
                    continue;

                // An insert carrying survey-point app data is treated only as a vertex and is
                // never also read as a card.
                if (insert.GetAppData(Localization.StringTable.GetString6651()) is not null)
                {
                    if (FollowVertex(tr, s, insert, before))
                        inserts.Add(insert);

                    continue;
                }

                // Only a card with no free lines is followed; a card with free text is left as
                // written.
                if (GeoConfrontanteCard.Read(insert) is GeoConfrontanteCard.CardData { Free: null or { Count: 0 } } card)
                    FollowCard(tr, s, insert, before, card);
            }

            if (inserts.Count == 0)
                return;

            // Each gleba that has a renumbered vertex has its polyline marked as modified, so the
            // parcel is refreshed in the same transaction.
            foreach (var gleba in GeoGlebas.All(s.Document).Where(g => g.State.Vertices.Any(v => v.Insert is { } i && inserts.Contains(i))))
                tr.Modify(gleba.Polyline);
        }

        /// <summary>
        /// The editable properties of a vertex insert: its code, renamed through
        /// <see cref="Rename"/>.
        /// </summary>
        public static IEnumerable<EditableProperty> Properties(EditorSession s, Entity e)
        {
            if (e is not Insert insert
                || SurveyPoint.Parse(insert.GetAppData(Localization.StringTable.GetString6651())) is not { } survey
                || FindAttribute(insert, Localization.StringTable.GetString561()) is null)
            {
                return [];
            }

            return [new EditableProperty(Localization.StringTable.GetString4488(), Localization.StringTable.GetString247(), survey.Name,
                text => Rename(s, insert, text, Localization.StringTable.GetString6447()))];
        }

        /// <summary>
        /// Follows an edit of one vertex's ID into its survey point — true when the
        /// code was changed.
        /// </summary>
        static bool FollowVertex(Transaction tr, EditorSession s, Insert insert, Insert before)
        {
            var id = FindAttribute(insert, Localization.StringTable.GetString561());
            var old = FindAttribute(before, Localization.StringTable.GetString561());
            if (id != null
                && id.Value != old?.Value
                && SurveyPoint.Parse(insert.GetAppData(Localization.StringTable.GetString6651())) is { } survey
                && id.Value != survey.Name)
            {
                // A refused code puts the old name back on the attribute and writes the reason, so
                // the drawing never shows a code the point does not have.
                if (VertexNameError(s.Document, insert, survey.Name, id.Value, out var code) is { } refusal)
                {
                    id.Value = survey.Name;
                    id.UpdateInsertPointFromAlignment(s.TextMeasurer);
                    WriteLine(tr, s, refusal);
                    return false;
                }

                // The typed text may only differ in blanks or case, for example " m-v-0001 " on a
                // gleba vertex; the canonical name is written back and nothing is renumbered.
                if (code == survey.Name)
                {
                    id.Value = survey.Name;
                    id.UpdateInsertPointFromAlignment(s.TextMeasurer);
                    return false;
                }

                PointSurvey.Update(s, tr, [new PointEdit(insert, code)], false);
                id.UpdateInsertPointFromAlignment(s.TextMeasurer);
                WriteLine(tr, s, $"ID {survey.Name} → {code}.");
                return true;
            }

            return false;
        }

        /// <summary>
        /// Follows an edit of one card's text into the geometry it draws.
        ///
        /// <list type="bullet">
        /// <item>
        /// <description>
        /// The name changed → the parcel is renamed (see
        /// <see cref="GeoPerimeter.Rename"/>); a name emptied is put back.
        /// </description>
        /// </item>
        /// <item>
        /// <description>
        /// Another attribute written over is put back, unless it now says what the
        /// parcel says.
        /// </description>
        /// </item>
        /// </list>
        /// </summary>
        static void FollowCard(Transaction tr, EditorSession s, Insert card, Insert before, GeoConfrontanteCard.CardData data)
        {
            var state = GeoConfrontanteCard.StateOf(s.Document, data);
            if (state is null || GeoConfrontanteCard.GroupOf(state, data) is not { } neighbor)
                return;

            // Only an edit of the card's own text: a changed boundary or changed app
            // data is not acted on here.
            if (tr.TouchedEntities.Contains(state.Polyline)
                || card.GetAppData(Localization.StringTable.GetString6441()) != before.GetAppData(Localization.StringTable.GetString6441()))
                return;

            var name = Name(card);
            var confrontante = FindAttribute(card, Localization.StringTable.GetString645());

            // A name that only matches the parcel after blanks are collapsed counts as unchanged,
            // so re-spacing the text never triggers a rename.
            if (confrontante is not null && name != Name(before) && name != NameOf(neighbor.Name))
            {
                // An emptied name restores each key attribute from its value before the edit, or
                // the parcel name when there was no such value.
                if (name.Length == 0)
                {
                    foreach (var attr in card.Attributes.Where(a => IsKeyTag(a.Tag)))
                    {
                        attr.Value = FindAttribute(before, attr.Tag)?.Value ?? neighbor.Name;
                        attr.UpdateInsertPointFromAlignment(s.TextMeasurer);
                    }

                    WriteLine(tr, s, $"CONFRONTANTE vazia — {neighbor.Name}.");
                    return;
                }

                var written = name;
                GeoPerimeter.Rename(s, tr, state, neighbor.Name, neighbor.Data with { Name = written });
                WriteLine(tr, s, $"Parcela {neighbor.Name} → {written} (CONFRONTANTE).");
                return;
            }

            // When a tag appears more than once, the first value is kept, so the lookup below sees
            // one text per tag.
            var common = GeoConfrontanteCard.Attributes(neighbor.Data, GeoCardStyles.Resolve(state, data.Style))
                .GroupBy(kv => kv.Item1, StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => g.First().Item2, StringComparer.Ordinal);

            var changed = false;
            foreach (var attr in card.Attributes.Where(a => !IsKeyTag(a.Tag)))
            {
                // A value is put back only when it was written over, the card draws this tag, and
                // the new text differs from what the parcel would show.
                if (FindAttribute(before, attr.Tag)?.Value is not { } value || value == attr.Value
                    || !common.TryGetValue(attr.Tag, out var text) || attr.Value == text)
                    continue;

                attr.Value = value;
                attr.UpdateInsertPointFromAlignment(s.TextMeasurer);
                changed = true;
            }

            if (changed)
                WriteLine(tr, s, Localization.StringTable.GetString7931());
        }

        static bool IsKeyTag(string tag) =>
            tag == Localization.StringTable.GetString645() || tag == Localization.StringTable.GetString6440();

        /// <summary>
        /// A card's parcel name as written — leading and trailing blanks do not
        /// distinguish a name.
        /// </summary>
        static string Name(Insert card) =>
            NameOf(FindAttribute(card, Localization.StringTable.GetString645())?.Value + ' ' + FindAttribute(card, Localization.StringTable.GetString6440())?.Value);

        static string NameOf(string? header) =>
            string.Join(' ', (header ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));

        /// <summary>
        /// Tags are matched ignoring case, so a differently cased tag still finds its attribute.
        /// </summary>
        static AttributeReference? FindAttribute(Insert insert, string tag) =>
            insert.Attributes.FirstOrDefault(a => string.Equals(a.Tag, tag, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Sets a vertex's SigEF code.
        /// </summary>
        public static string? Rename(EditorSession s, Insert insert, string text, string undoName)
        {
            if (SurveyPoint.Parse(insert.GetAppData(Localization.StringTable.GetString6651())) is not { } survey
                || FindAttribute(insert, Localization.StringTable.GetString561()) is not { } id)
            {
                // A message is returned rather than thrown; null means the code was accepted or
                // was already in place.
                return "Não é um vértice topográfico.";
            }

            if (VertexNameError(s.Document, insert, survey.Name, text, out var code) is { } refusal)
                return refusal;

            // An unchanged code opens no transaction, so nothing is left to undo.
            if (code == survey.Name)
                return null;

            using var tr = s.StartTransaction(undoName);
            tr.Modify(insert);
            id.Value = code;
            tr.Commit();
            return null;
        }

        /// <summary>
        /// Whether a written vertex code may be used, and the code to use.
        ///
        /// The code is trimmed; a vertex of a gleba takes only a valid SIGEF code,
        /// in upper case; and no other point may already carry it.
        /// </summary>
        public static string? VertexNameError(Document d, Insert insert, string current, string typed, out string name)
        {
            name = typed.Trim();
            if (name.Length == 0)
                return "A designação está vazia — fica " + current + ".";

            // The SIGEF rule applies only when the insert is a vertex of some gleba; a loose
            // survey point accepts any non-empty code.
            var system = GeoGlebas.All(d).Any(g => g.State.Vertices.Any(v => ReferenceEquals(v.Insert, insert)));
            if (system)
            {
                var token = SigefCatalog.ParseCode(name);
                if (token is null)
                    return $"Designação {name} inválida por enquanto, a designação continua {current}.";

                // Upper-cased only after it parses, so the stored form is the same whatever case
                // was typed.
                name = name.ToUpperInvariant();
            }

            var refreshed = name;
            // The check for duplicates ignores case and leaves this insert out, so retyping a
            // point's own code in another case is not refused.
            if (PointSurvey.Points(d).Any(v => !ReferenceEquals(v.Item1, insert) && string.Equals(v.Item2.Name, refreshed, StringComparison.OrdinalIgnoreCase)))
                return $"A desigação {name} já existe, a designação continua {current}.";

            return null;
        }

        static void WriteLine(Transaction tr, EditorSession s, string message)
        {
            Notices.GetOrCreateValue(tr).Add(message);
            s.WriteLine(message);
        }
    }
}
