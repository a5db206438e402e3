using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Editor;
using JalteTia.Editor.Input;

namespace JalteTia.Editor.Commands;

/// <summary>Shared block helpers: name validation, block listing, undoable
/// collection and definition edits, and attribute picking.</summary>
internal static class BlockSupport
{
    public const string CurrentSettingsMessage = "Configurações atuais: Conversão de objetos=Excluir";

    public const string ListBlocksPrompt = "Inserir bloco(s) a relacionar <*>:";

    public const string InvalidBlockNameMessage = "Nome de bloco inválido.";

    private static readonly char[] s_invalid = { '<', '>', '/', '\\', '"', ':', ';', '?', '*', '|', ',', '=', '`' };

    /// <summary>Whether a block name has 1 to 255 characters, none of the
    /// reserved ones, and no leading or trailing white space.</summary>
    public static bool Valid(string name)
    {
        int length = name.Length;
        // Trimming equal to the original length rejects leading or trailing white space; a name of
        // only spaces fails here too.
        return length > 0
            && length <= 255
            && name.IndexOfAny(s_invalid) < 0
            && name.Trim().Length == name.Length;
    }

    public static IEnumerable<BlockDefinition> UserBlocks(Document document) =>
        document.Blocks.Where(block => !block.IsLayout && !block.IsAnonymous);

    /// <summary>
    /// Lists the drawing's blocks matching a wildcard pattern, sorted by
    /// name, followed by counts of named blocks, xrefs, xref-dependent
    /// blocks and anonymous blocks.
    /// </summary>
    public static async Task<bool> ListAsync(EditorSession session)
    {
        PromptResult prompt = await session.GetStringAsync(Strings.BlockBrowsingInputPrompt);
        if (prompt.IsCancel)
        {
            return false;
        }

        // An empty entry falls back to the default pattern.
        string pattern = prompt.Text.Length == 0 ? Strings.BlockBrowsingDefaultInput : prompt.Text;

        session.WriteLine(Strings.BlockBrowsingListHeader);
        foreach (BlockDefinition block in UserBlocks(session.Document).Where(block => WildcardPattern.IsMatch(block.Name, pattern)).OrderBy(block => block.Name, StringComparer.OrdinalIgnoreCase))
        {
            session.WriteLine(Strings.BlockListEntryIndent + block.Name + Strings.BlockListEntrySuffix);
        }

        // The counts cover all user blocks, not just those matching the pattern.
        List<BlockDefinition> blocks = UserBlocks(session.Document).ToList();
        // A '|' in the name marks an xref-dependent block, so such names count apart from plain
        // named blocks.
        int named = blocks.Count(block => !block.IsXref && !block.Name.Contains('|'));
        int xrefs = blocks.Count(block => block.IsXref);
        int xrefDependent = blocks.Count(block => !block.IsXref && block.Name.Contains('|'));
        // Anonymous blocks are counted over the whole block table, including layout blocks that
        // UserBlocks leaves out.
        int anonymous = session.Document.Blocks.Count(block => block.IsAnonymous);

        session.WriteLine(string.Empty);
        session.WriteLine(Strings.BlockBrowsingStatisticsHeader);
        session.WriteLine(Strings.BlockBrowsingStatisticsColumns);
        // The field widths 5, 12, 14 and 14 line the numbers up under the statistics column
        // headings.
        session.WriteLine($"{named,5}{xrefs,12}{xrefDependent,14}{anonymous,14}");
        session.WriteLine(string.Empty);
        return true;
    }

    /// <summary>Adds an item to a collection and records the addition.</summary>
    public static void AddRecorded<T>(Transaction transaction, NamedCollection<T> collection, T item) where T : class
    {
        collection.Add(item);
        // The add happens before recording, so if Add throws, no undo entry is left behind.
        transaction.Record(() => collection.Remove(item), () => collection.Add(item), false);
    }

    /// <summary>Removes an item from a collection and, if it was there,
    /// records the removal so undo puts it back at its old index.</summary>
    public static void RemoveRecorded<T>(Transaction transaction, NamedCollection<T> collection, T item) where T : class
    {
        // A negative index means the item was absent, and nothing is recorded for it.
        int index = collection.Remove(item);
        if (index >= 0)
        {
            // Undo inserts at the captured index, so the item regains its old position rather than
            // being appended.
            transaction.Record(() => collection.Insert(index, item), () => collection.Remove(item), false);
        }
    }

    /// <summary>Runs an action and records the layers, text styles, line
    /// types and blocks it added to the document.</summary>
    public static T RecordTableAdditions<T>(Transaction transaction, Document document, Func<T> action)
    {
        // Snapshots taken before the action; anything present afterwards but absent here counts as
        // added by it.
        HashSet<Layer> layers = document.Layers.ToHashSet();
        HashSet<TextStyle> textStyles = document.TextStyles.ToHashSet();
        HashSet<LineType> lineTypes = document.LineTypes.ToHashSet();
        HashSet<BlockDefinition> blocks = document.Blocks.ToHashSet();

        T result = action();

        List<Layer> addedLayers = document.Layers.Where(layer => !layers.Contains(layer)).ToList();
        List<TextStyle> addedTextStyles = document.TextStyles.Where(style => !textStyles.Contains(style)).ToList();
        List<LineType> addedLineTypes = document.LineTypes.Where(lineType => !lineTypes.Contains(lineType)).ToList();
        List<BlockDefinition> addedBlocks = document.Blocks.Where(block => !blocks.Contains(block)).ToList();

        // Undo removes and redo re-adds only the tables' new members; changes the action made to
        // existing members are not recorded here.
        transaction.Record(
            () =>
            {
                addedLayers.ForEach(layer => document.Layers.Remove(layer));
                addedTextStyles.ForEach(style => document.TextStyles.Remove(style));
                addedLineTypes.ForEach(lineType => document.LineTypes.Remove(lineType));
                addedBlocks.ForEach(block => document.Blocks.Remove(block));
            },
            () =>
            {
                addedLayers.ForEach(layer => document.Layers.Add(layer));
                addedTextStyles.ForEach(style => document.TextStyles.Add(style));
                addedLineTypes.ForEach(lineType => document.LineTypes.Add(lineType));
                addedBlocks.ForEach(block => document.Blocks.Add(block));
            },
            false);
        return result;
    }

    /// <summary>
    /// Swaps the definition's entities and base point within the transaction,
    /// clearing its sort keys and marking its content modified; undo restores
    /// the previous entities and base point.
    /// </summary>
    public static void Replace(Transaction transaction, BlockDefinition definition, Vector3d basePoint, IReadOnlyList<Entity> entities)
    {
        // The old entities are snapshotted before Apply clears the live list, so undo can restore
        // them.
        List<Entity> previousEntities = definition.Entities.ToList();
        Vector3d previousBasePoint = definition.BasePoint;
        // The caller's list is copied so that later changes to it do not alter what redo
        // re-applies.
        List<Entity> stored = entities.ToList();

        void Apply(Vector3d basePoint, List<Entity> entities)
        {
            definition.Entities.Clear();
            definition.Entities.AddRange(entities);
            definition.SortKeys.Clear();
            definition.BasePoint = basePoint;
        }

        // Sort keys are cleared on every apply, including undo and redo, so they are not restored
        // with the old entities.
        Apply(basePoint, stored);
        definition.IsContentModified = true;
        // The trailing true marks this record differently from the collection records, which pass
        // false.
        transaction.Record(() => Apply(previousBasePoint, previousEntities), () => Apply(basePoint, stored), true);
    }

    /// <summary>The block definitions an entity refers to: an insert's block,
    /// or a dimension's block when it has one.</summary>
    public static IEnumerable<BlockDefinition> ReferencedDefinitions(Entity entity) => entity switch
    {
        Insert insert => [insert.Block],
        Dimension dimension when dimension.Block is { } definition => [definition],
        _ => []
    };

    /// <summary>
    /// Whether the entities refer to <paramref name="definition"/>, directly
    /// or through nested blocks.
    /// </summary>
    public static bool Nests(IEnumerable<Entity> entities, BlockDefinition definition)
    {
        // Reference equality tracks definitions by identity, so two definitions that compare equal
        // still each get walked.
        HashSet<BlockDefinition> visited = new(ReferenceEqualityComparer.Instance);
        Stack<BlockDefinition> pending = new(entities.SelectMany(ReferencedDefinitions));
        while (pending.Count > 0)
        {
            BlockDefinition current = pending.Pop();
            if (ReferenceEquals(current, definition))
            {
                return true;
            }

            // Each definition's entities are expanded at most once, so cyclic or shared nesting
            // cannot loop forever; the target check runs before this, so revisits still match.
            if (visited.Add(current))
            {
                foreach (BlockDefinition nested in current.Entities.SelectMany(ReferencedDefinitions))
                {
                    pending.Push(nested);
                }
            }
        }

        // Reached only when no chain of inserts or dimension blocks leads to the definition; an
        // empty entity list also ends here with false.
        return false;
    }

    /// <summary>The attributes of the model space inserts; with
    /// <paramref name="presenceOnly"/> only those shown on selectable
    /// inserts.</summary>
    public static IEnumerable<(Insert Insert, AttributeReference Attribute)> Attributes(Document document, bool presenceOnly)
    {
        BlockWalker walker = BlockWalker.For(document);
        foreach (Entity entity in document.ModelSpace.Entities)
        {
            if (entity is not Insert insert)
            {
                continue;
            }

            foreach (AttributeReference attribute in insert.Attributes)
            {
                // With presenceOnly, attributes are skipped when their modes hide them or their
                // insert cannot be selected.
                if (presenceOnly && (!walker.ShowsAttribute(attribute.Modes) || !EditorSession.IsSelectable(insert)))
                {
                    continue;
                }

                yield return (insert, attribute);
            }
        }
    }

    /// <summary>The attribute a world point lands on, if any, within the
    /// session's pick tolerance.</summary>
    public static (Insert Insert, AttributeReference Attribute)? PickAttribute(EditorSession session, Vector3d world)
    {
        double tolerance = session.Ui.PickTolerance;
        foreach ((Insert insert, AttributeReference attribute) in Attributes(session.Document, presenceOnly: true))
        {
            // The width is at least the text height, so short or empty text still has a box the
            // size of one character cell.
            double width = Math.Max(session.TextMeasurer.MeasureWidth(attribute.DisplayText, attribute.Style, attribute.Height, attribute.WidthFactor), attribute.Height);
            // The point is rotated by the negative rotation into the attribute's own frame, so the
            // box test below is axis-aligned.
            Vector3d local = Matrix3d.RotationZ(-attribute.Rotation).TransformVector(world - attribute.InsertPoint);
            // The box runs from 0.35 of the height below the insert point to 1.2 of the height
            // above, widened on every side by the tolerance; for a height of 10 and a tolerance of
            // 2, Y spans -5.5 to 14.
            if (local.X >= -tolerance && local.X <= width + tolerance
                && local.Y >= -(attribute.Height * 0.35) - tolerance
                && local.Y <= attribute.Height * 1.2 + tolerance)
            {
                // The first hit in model space order wins when boxes overlap.
                return (insert, attribute);
            }
        }

        return null;
    }

    private static PickFilter AttributeFilter(EditorSession session) => new()
    {
        Name = Strings.BlockEditAttributePickFilterName,
        Finder = (world, _) => PickAttribute(session, world) is (var insert, var attribute)
            ? [new PickHit(Strings.BlockEditAttributeHitPrefix + attribute.Tag + Strings.BlockEditAttributeHitSeparator + insert.Block.Name) { Entity = insert }]
            : [],
        Rejected = Strings.BlockEditAttributePickRejected
    };

    /// <summary>Lets the user pick attributes by point until an empty
    /// entry; only attributes that <paramref name="admits"/> accepts are
    /// added, each once.</summary>
    /// <returns>The chosen attributes, in pick order, or <c>null</c> when
    /// no input was returned.</returns>
    public static async Task<List<(Insert Insert, AttributeReference Attribute)>?> CollectAttributesAsync(EditorSession session, Func<Insert, AttributeReference, bool> admits)
    {
        List<(Insert Insert, AttributeReference Attribute)> chosen = new();
        while (true)
        {
            UserInput input = await session.Ui.GetInputAsync(new InputRequest
            {
                Prompt = Strings.BlockEditAttributeSelectionPrompt,
                Kind = InputKind.Selection,
                Pick = AttributeFilter(session)
            });

            Vector3d world;
            switch (input)
            {
                // A null input means the user gave no answer, and the whole collection is dropped
                // by returning null.
                case null:
                    return null;

                case PointInput point:
                    world = point.Point;
                    break;

                // An empty or white-space entry ends picking and keeps what was gathered.
                case TextInput text when text.Text.Trim().Length == 0:
                    return chosen;

                // An object snap override is accepted and the prompt repeats without a pick.
                case TextInput text when EditorSession.TryParseOsnapOverride(text.Text.Trim(), out _):
                    continue;

                // Typed coordinates are resolved against the last point and the session's angle
                // settings.
                case TextInput text when InputParser.TryParsePoint(text.Text.Trim(), session.LastPoint, session.Angles, out Vector3d parsed):
                    world = parsed;
                    break;

                default:
                    session.WriteLine(Strings.BlockEditAttributeBadInput);
                    continue;
            }

            // The same attribute is never added twice; a duplicate pick gets the same unavailable
            // message as a miss or a rejected pick.
            if (PickAttribute(session, world) is (var insert, var attribute)
                && admits(insert, attribute)
                && !chosen.Exists(entry => ReferenceEquals(entry.Attribute, attribute)))
            {
                chosen.Add((insert, attribute));
                session.WriteLine(Strings.BlockEditAttributeAdded);
            }
            else
            {
                session.WriteLine(Strings.BlockEditAttributeUnavailable);
            }
        }
    }

    public static string UnitName(int code) => DrawingUnits.Name(code);

    /// <summary>The factor turning a value from one drawing unit into
    /// another, 1 where either unit has no length in metres.</summary>
    public static double UnitFactor(int from, int to)
    {
        double? fromScale = DrawingUnits.Meters(from);
        double? toScale = DrawingUnits.Meters(to);
        // When either unit has no length in metres the factor is 1; otherwise, for metres to
        // millimetres it is 1 / 0.001 = 1000.
        return fromScale is { } fromMetres && toScale is { } toMetres ? fromMetres / toMetres : 1;
    }
}
