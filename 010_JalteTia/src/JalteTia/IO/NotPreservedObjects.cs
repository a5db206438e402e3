/*
 * Builds and reports the CAD data that a save cannot keep. FromDocument scans a loaded CadDocument
 * four ways: its class table, a set of text entries matched by a regex, the entities of every
 * block record, and the object tree under the root dictionary. It merges the per-type counts into
 * NotPreservedItem records marked either always lost or lost only in DXF. The resulting report
 * does not change once built and is queried per save format. LostIn filters the items, CountLostIn
 * totals them, Describe and ToDetail render text, and AfterSave gives the report that remains once
 * the lost items are dropped.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using ACadSharp;
using Resources;

namespace JalteTia.IO
{
    /// <summary>
    /// Objects, entities, classes and data sections that are read from a CAD file but cannot be
    /// preserved by the target format when the document is saved — in other words, the data that
    /// will be dropped on conversion.
    /// </summary>
    public sealed class NotPreservedObjects
    {
        /// <summary>
        /// Returned by Empty and by FromDocument when nothing is found, so separate empty reports
        /// may be the same object.
        /// </summary>
        private static readonly NotPreservedObjects EmptyInstance = new NotPreservedObjects(new List<NotPreservedItem>());

        /// <summary>
        /// Takes the list as given without copying. Nothing in the class changes it afterwards,
        /// which keeps Items stable for the report's lifetime.
        /// </summary>
        private NotPreservedObjects(List<NotPreservedItem> items)
        {
            this.items = items;
        }

        /// <summary>
        /// An instance with no not-preserved items.
        /// </summary>
        public static NotPreservedObjects Empty => EmptyInstance;

        /// <summary>
        /// Visual style entry names that are not reported.
        /// </summary>
        internal static readonly HashSet<string> VisualStyleNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { StringTable.GetString540(), StringTable.GetString541(), StringTable.GetString542(), StringTable.GetString543(), StringTable.GetString544(), StringTable.GetString545(), StringTable.GetString546(), StringTable.GetString547(), StringTable.GetString548(), StringTable.GetString549(), StringTable.GetString550(), StringTable.GetString551(), StringTable.GetString552(), StringTable.GetString553(), StringTable.GetString554(), StringTable.GetString555(), StringTable.GetString556(), StringTable.GetString557(), StringTable.GetString558(), StringTable.GetString559(), StringTable.GetString560(), StringTable.GetString561(), StringTable.GetString562(), StringTable.GetString563() };

        /// <summary>Material entry names that are not counted.</summary>
        internal static readonly HashSet<string> MaterialNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { StringTable.GetString13(), StringTable.GetString12(), StringTable.GetString564() };
        /// <summary>
        /// FromDocument reads group 1 of a match as the type name. Entries that do not match are
        /// ignored.
        /// </summary>
        private static readonly Regex TypeNamePattern = new Regex(StringTable.GetString565(), RegexOptions.CultureInvariant);
        /// <summary>
        /// Subtracted from the counts of two particular class names, in both the class-table pass
        /// and the entry pass. A count of 2 or less for those names therefore records nothing,
        /// because RaiseCount ignores non-positive values.
        /// </summary>
        private const int DefaultInstanceCount = 2;
        private readonly List<NotPreservedItem> items;

        /// <summary>
        /// The not-preserved items, sorted by type. Never null, possibly empty.
        /// </summary>
        public IReadOnlyList<NotPreservedItem> Items => items;

        /// <summary>True when the document would save with nothing not-preserved.</summary>
        public bool IsEmpty => items.Count == 0;

        /// <summary>The not-preserved items that <paramref name="format"/> cannot hold.</summary>
        public IReadOnlyList<NotPreservedItem> LostIn(CadSaveFormat format)
        {
            // Keeps the type-sorted order of items and builds a new list on each call.
            return items.Where(f => f.IsLostIn(format)).ToList();
        }

        /// <summary>This report after a save in <paramref name="format"/>: the items lost in that format drop out.</summary>
        public NotPreservedObjects AfterSave(CadSaveFormat format)
        {
            // When the format loses nothing, the same instance is returned rather than a copy.
            if (!items.Any(f => f.IsLostIn(format)))
                return this;
            // Where keeps the existing order, so the new report stays sorted by type. If every
            // item is lost, the result is a new empty report, not the shared Empty instance.
            return new NotPreservedObjects(items.Where(f => !f.IsLostIn(format)).ToList());
        }

        /// <summary>
        /// The object-model category for an entity, object or class DXF type name, by prefix or exact name.
        /// </summary>
        public static string CategoryOf(string type)
        {
            // The name is upper-cased with the invariant culture before any comparison. A null
            // type throws here.
            string upper = type.ToUpperInvariant();
            // Arms are tried in order, so the prefix test wins over every exact-name test below
            // it. Anything unmatched falls to the final default category.
            return upper switch
            {
                _ when upper.StartsWith(StringTable.GetString526(), StringComparison.Ordinal) => StringTable.GetString527(),
                _ when upper == StringTable.GetString514()
                    || upper == StringTable.GetString515() => StringTable.GetString528(),
                _ when upper == StringTable.GetString516() => StringTable.GetString529(),
                _ when upper == StringTable.GetString517() => StringTable.GetString530(),
                _ when upper == StringTable.GetString518()
                    || upper == StringTable.GetString519() => StringTable.GetString531(),
                _ when upper == StringTable.GetString520() => StringTable.GetString532(),
                _ when upper == StringTable.GetString521()
                    || upper == StringTable.GetString522()
                    || upper == StringTable.GetString523() => StringTable.GetString533(),
                _ when upper == StringTable.GetString524() => StringTable.GetString534(),
                _ when upper == StringTable.GetString525() => StringTable.GetString535(),
                _ => StringTable.GetString536(),
            };
        }

        /// <summary>
        /// A printable multi-line summary of what <paramref name="format"/> cannot preserve, or null when nothing would be lost.
        /// </summary>
        /// <param name="format">The format the document would be saved in.</param>
        public string Describe(CadSaveFormat format)
        {
            IReadOnlyList<NotPreservedItem> list = LostIn(format);
            // Null, not an empty string, is the signal that nothing would be lost.
            if (list.Count == 0)
                return null;

            StringBuilder sb = new();
            // Categories are listed with the largest total count first. OrderByDescending is
            // stable, so ties keep GroupBy's first-seen order, which follows the type-sorted item
            // list.
            foreach (IGrouping<string, NotPreservedItem> category in list.GroupBy(f => f.Category).OrderByDescending(g => g.Sum(f => f.Count)))
            {
                int num = category.Sum(f => f.Count);
                // Within a category, higher counts come first and equal counts sort by type
                // ordinally.
                List<NotPreservedItem> source = category.OrderByDescending(f => f.Count).ThenBy(f => f.Type, StringComparer.Ordinal).ToList();
                sb.Append(CultureInfo.InvariantCulture, $"{StringTable.GetString537()}{category.Key}{StringTable.GetString484()}{num}");
                // The detail depends on how many types share the category. Two to four types are
                // listed with their counts in parentheses, and more than four are summarized by
                // the number of types. A lone type is appended in parentheses only when the
                // category name does not already contain it, compared case-insensitively.
                if (source.Count > 1 && source.Count <= 4)
                    sb.Append(StringTable.GetString122()).Append(string.Join(StringTable.GetString38(), source.Select(f => $"{f.Type}{StringTable.GetString119()}{f.Count}"))).Append(')');
                else if (source.Count > 4)
                    sb.Append(CultureInfo.InvariantCulture, $"{StringTable.GetString538()}{source.Count}{StringTable.GetString539()}");
                else if (!category.Key.Contains(source[0].Type, StringComparison.OrdinalIgnoreCase))
                    sb.Append(StringTable.GetString122()).Append(source[0].Type).Append(')');
                // Every line ends in a newline; the trailing one is trimmed at the end.
                sb.Append('\n');
            }
            return sb.ToString().TrimEnd('\n');
        }

        /// <summary>
        /// The number of not-preserved items lost in <paramref name="format"/>.
        /// </summary>
        public int CountLostIn(CadSaveFormat format)
        {
            // Sums the Count values, not the number of items. Two items with counts 3 and 5 give
            // 8.
            return LostIn(format).Sum(f => f.Count);
        }

        /// <summary>
        /// A printable multi-line listing of the not-preserved items, sorted by type.
        /// </summary>
        public string ToDetail()
        {
            // Lists every item whatever the format, adding a suffix to DXF-only ones. An empty
            // report gives an empty string.
            return string.Join('\n', items.OrderBy(f => f.Type, StringComparer.Ordinal)
                .Select(f => $"{StringTable.GetString500()}{f.Type}{StringTable.GetString484()}{f.Count}{(f.Scope == LossScope.DxfOnly ? StringTable.GetString790() : string.Empty)}"));
        }

        /// <summary>
        /// Counts are keyed by upper-cased type name in two case-insensitive maps: counts for
        /// always-lost data and dxfOnly for data lost only in DXF. Every pass merges through
        /// RaiseCount, so a type seen by several passes keeps the largest count, not the sum. For
        /// example, a class instance count of 4 and three matching entries for the same type record
        /// 4.
        /// </summary>
        internal static NotPreservedObjects FromDocument(CadDocument document, IEnumerable<string> entries)
        {
            Dictionary<string, int> counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, int> dxfOnly = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (ACadSharp.Classes.DxfClass item in document.Classes)
            {
                // A missing DxfName is treated as an empty string instead of throwing.
                string text = item.DxfName?.ToUpperInvariant() ?? string.Empty;
                // Classes that report no instances are skipped.
                if (item.InstanceCount <= 0)
                    continue;
                // The prefix match and three exact names are counted as they are. Two other names
                // are reduced by DefaultInstanceCount, and any other class is ignored.
                if (text.StartsWith(StringTable.GetString526(), StringComparison.Ordinal) || text == StringTable.GetString514() || text == StringTable.GetString515() || text == StringTable.GetString516())
                    RaiseCount(counts, text, item.InstanceCount);
                else if (text == StringTable.GetString518() || text == StringTable.GetString519())
                    RaiseCount(counts, text, item.InstanceCount - DefaultInstanceCount);
            }
            Dictionary<string, int> matchedCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (string item3 in entries)
            {
                // Each matching entry adds one to its captured type.
                Match match = TypeNamePattern.Match(item3);
                if (match.Success)
                {
                    IncrementCount(matchedCounts, match.Groups[1].Value.ToUpperInvariant());
                }
            }
            foreach (KeyValuePair<string, int> item4 in matchedCounts)
            {
                item4.Deconstruct(out string key, out int value);
                string text2 = key;
                int num = value;
                // Applies the same reduction as the class pass. Five matching entries for one of
                // those two names record 3.
                RaiseCount(counts, text2, text2 == StringTable.GetString518() || text2 == StringTable.GetString519() ? num - DefaultInstanceCount : num);
            }
            Dictionary<string, int> entityCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, int> tableCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (ACadSharp.Entities.Entity item5 in document.BlockRecords.SelectMany(record => record.Entities))
            {
                switch (item5)
                {
                    // Proxy entities are grouped under one fixed key whatever their ObjectName.
                    // Because this case comes first, a proxy never reaches the type test below.
                    case ACadSharp.Entities.ProxyEntity:
                        IncrementCount(entityCounts, StringTable.GetString514());
                        break;
                    default:
                        // These types are keyed by their own ObjectName, so each distinct object
                        // name gets its own entry.
                        if (item5 is ACadSharp.Entities.UnknownEntity or ACadSharp.Entities.Solid3D or ACadSharp.Entities.CadBody or ACadSharp.Entities.Region or ACadSharp.Entities.Shape or ACadSharp.Entities.AecEntities.Wall or ACadSharp.Entities.Mechanical.MechanicalEntity)
                        {
                            IncrementCount(entityCounts, item5.ObjectName.ToUpperInvariant());
                        }
                        else
                        {
                            // Tables are counted separately because their totals go to the
                            // DXF-only map.
                            if (item5 is ACadSharp.Entities.TableEntity)
                            {
                                IncrementCount(tableCounts, StringTable.GetString524());
                            }
                        }
                        break;
                }
            }
            foreach (KeyValuePair<string, int> item4 in entityCounts)
            {
                item4.Deconstruct(out string key, out int value);
                string text3 = key;
                int num2 = value;
                RaiseCount(counts, text3, num2);
            }
            foreach (KeyValuePair<string, int> item6 in tableCounts)
            {
                item6.Deconstruct(out string key, out int value);
                string text4 = key;
                int num3 = value;
                RaiseCount(dxfOnly, text4, num3);
            }
            Dictionary<string, int> dictionaryCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            int materialCount = 0;
            // Reference equality means each object is handled once, even when it is reached from
            // several dictionaries or through a loop of extension dictionaries. This stops endless
            // recursion and double counting.
            HashSet<CadObject> visited = new HashSet<CadObject>(ReferenceEqualityComparer.Instance);

            // entryName is the key the object sits under in its parent dictionary. It is null for
            // the root and for extension dictionaries, so visual styles and materials reached that
            // way are always counted.
            void CollectLosses(CadObject cadObject, string entryName)
            {
                if (!visited.Add(cadObject))
                    return;
                switch (cadObject)
                {
                    case ACadSharp.Objects.ProxyObject:
                        IncrementCount(dictionaryCounts, StringTable.GetString515());
                        break;
                    default:
                        if (cadObject is ACadSharp.Objects.UnknownNonGraphicalObject or ACadSharp.Objects.AecWallStyle or ACadSharp.Objects.AecCleanupGroup or ACadSharp.Objects.AEC.AecBinRecord)
                        {
                            IncrementCount(dictionaryCounts, cadObject.ObjectName.ToUpperInvariant());
                        }
                        else if (cadObject is ACadSharp.Objects.VisualStyle)
                        {
                            // Visual styles whose entry name is in VisualStyleNames are not
                            // reported.
                            if (entryName == null || !VisualStyleNames.Contains(entryName))
                                IncrementCount(dictionaryCounts, StringTable.GetString517());
                        }
                        else if (cadObject is ACadSharp.Objects.Material && (entryName == null || !MaterialNames.Contains(entryName)))
                        {
                            // All materials share one running total, recorded later under a single
                            // key.
                            materialCount++;
                        }

                        break;
                }
                // Recursion first descends into this dictionary's entries, then into the object's
                // own extension dictionary.
                if (cadObject is ACadSharp.Objects.CadDictionary cadDictionary)
                {
                    // ToList snapshots the names before recursing.
                    foreach (string name in cadDictionary.EntryNames.ToList())
                    {
                        // Entries that are null or not non-graphical objects are skipped.
                        if (cadDictionary.TryGetEntry<ACadSharp.Objects.NonGraphicalObject>(name, out var entry) && entry != null)
                        {
                            CollectLosses(entry, name);
                        }
                    }
                }
                ACadSharp.Objects.CadDictionary xDictionary = cadObject.XDictionary;
                if (xDictionary != null)
                {
                    CollectLosses(xDictionary, null);
                }
            }

            if (document.RootDictionary != null)
            {
                CollectLosses(document.RootDictionary, null);
            }
            foreach (KeyValuePair<string, int> item7 in dictionaryCounts)
            {
                item7.Deconstruct(out string key, out int value);
                string text5 = key;
                int num4 = value;
                RaiseCount(counts, text5, num4);
            }
            // The material total is DXF-only. A total of zero adds nothing.
            RaiseCount(dxfOnly, StringTable.GetString520(), materialCount);
            // Always-lost entries come from counts. A DXF-only key that also appears in counts is
            // dropped, so the always scope wins. The combined list is sorted by type ordinally.
            List<NotPreservedItem> list = counts.Select(pair => new NotPreservedItem(pair.Key, pair.Value, LossScope.Always))
                .Concat(dxfOnly.Where(pair => !counts.ContainsKey(pair.Key))
                    .Select(pair => new NotPreservedItem(pair.Key, pair.Value, LossScope.DxfOnly)))
                .OrderBy(item => item.Type, StringComparer.Ordinal)
                .ToList();
            if (list.Count != 0)
            {
                return new NotPreservedObjects(list);
            }
            return Empty;
        }
        /// <summary>
        /// Keeps the larger of the stored and new counts and ignores zero or negative values. With
        /// 4 stored, a new 3 leaves 4 and a new 6 stores 6.
        /// </summary>
        internal static void RaiseCount(Dictionary<string, int> counts, string key, int count)
        {
            if (count > 0 && count > counts.GetValueOrDefault(key))
                counts[key] = count;
        }
        /// <summary>
        /// A missing key starts from zero, so the first call stores 1.
        /// </summary>
        internal static void IncrementCount(Dictionary<string, int> counts, string key)
        {
            counts[key] = counts.GetValueOrDefault(key) + 1;
        }
    }
}
