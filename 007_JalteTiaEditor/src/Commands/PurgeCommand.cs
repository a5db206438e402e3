/*
 * Runs an interactive purge that first prints two lines and asks for a mode keyword. Two modes
 * erase entities in the current space: degenerate geometry, or text that is blank. The other modes
 * remove named items whose names match a wildcard pattern: blocks, layers, line types, text styles
 * or groups with no entities. Every change goes through one transaction, opened after the mode
 * prompt and committed only if no later prompt is cancelled. PurgeAsync turns each target into
 * name and removal-action pairs, which the Get* helpers find by scanning every block's entities
 * against a few names that are always kept.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Editor.Input;
using aho;

namespace JalteTia.Editor.Commands;

/// <summary>Implements the <c>PURGE</c> editor command.</summary>
public sealed class PurgeCommand : EditorCommand
{
    private static readonly KeywordList ModeKeywords = KeywordList.Parse(
        aqe.qc(),
        aqe.qD());

    /// <summary>
    /// Keywords for the yes/no prompts; aqe.pg() is the only answer treated as yes.
    /// </summary>
    private static readonly KeywordList YesNoKeywords = KeywordList.Parse(
        aqe.IF(),
        aqe.If());

    /// <summary>
    /// Maps each target keyword to the singular and plural names used in messages. PurgeAsync
    /// indexes this directly, so a target keyword that is not a key here throws
    /// KeyNotFoundException.
    /// </summary>
    private static readonly Dictionary<string, TargetName> TargetNames = new Dictionary<string, TargetName>()
    {
        [aqe.qd()] = new TargetName(aqe.qE(), aqe.qe()),
        [aqe.qF()] = new TargetName(aqe.qf(), aqe.qG()),
        [aqe.qg()] = new TargetName(aqe.qH(), aqe.qh()),
        [aqe.qI()] = new TargetName(aqe.qi(), aqe.qJ()),
        [aqe.qj()] = new TargetName(aqe.qK(), aqe.qk()),
        [aqe.qL()] = new TargetName(aqe.ql(), aqe.qM()),
        [aqe.qm()] = new TargetName(aqe.qN(), aqe.qn()),
        [aqe.qO()] = new TargetName(aqe.qo(), aqe.qP()),
        [aqe.qp()] = new TargetName(aqe.qQ(), aqe.qq()),
        [aqe.qR()] = new TargetName(aqe.qr(), aqe.qS()),
        [aqe.qs()] = new TargetName(aqe.qT(), aqe.qt()),
        [aqe.qU()] = new TargetName(aqe.qu(), aqe.qV()),
        [aqe.qv()] = new TargetName(aqe.qW(), aqe.qw()),
        [aqe.qX()] = new TargetName(aqe.qx(), aqe.qY()),
        [aqe.qy()] = new TargetName(aqe.qZ(), aqe.qz()),
        [aqe.RA()] = new TargetName(aqe.Ra(), aqe.RB()),
        [aqe.Rb()] = new TargetName(aqe.RC(), aqe.Rc()),
    };

    private sealed record TargetName(string Singular, string Plural);

    /// <inheritdoc />
    public override string Name => aqe.qA();

    /// <inheritdoc />
    public override string LocalName => aqe.qa();

    /// <inheritdoc />
    public override IReadOnlyList<string> Aliases => new[] { aqe.qB(), aqe.qb() };

    /// <inheritdoc />
    public override string Description => aqe.qC();

    /// <inheritdoc />
    public override async Task RunAsync(EditorSession session)
    {
        session.WriteLine(aqe.aAv());
        session.WriteLine(aqe.aAW());

        PromptResult mode = await session.GetKeywordAsync(new KeywordPrompt
        {
            Message = aqe.aAw(),
            Keywords = ModeKeywords,
        });

        // A cancel here returns before a transaction exists, so nothing is recorded.
        if (mode.IsCancel)
        {
            return;
        }

        using Transaction transaction = session.StartTransaction(LocalName);

        // The first two mode keywords erase entities through EraseEntities and ask nothing
        // further.
        if (mode.Keyword == aqe.aAX())
        {
            EraseEntities(session, transaction, IsZeroLength, aqe.aAY());
        }
        else if (mode.Keyword == aqe.aAx())
        {
            EraseEntities(session, transaction, IsEmptyText, aqe.aAy());
        }
        else
        {
            // The default pattern is used for the aqe.Rb() target, and also when the user enters
            // an empty reply.
            string pattern = aqe.RR();
            bool confirmEach = false;

            // For aqe.Rb() both the pattern prompt and the confirmation prompt are skipped, so
            // confirmEach stays false and every match is removed.
            if (mode.Keyword != aqe.Rb())
            {
                PromptResult patternResult = await session.GetStringAsync(aqe.aAZ(), false);

                if (patternResult.IsCancel)
                {
                    return;
                }

                if (patternResult.Text.Length > 0)
                {
                    pattern = patternResult.Text;
                }

                PromptResult confirmResult = await session.GetKeywordAsync(new KeywordPrompt
                {
                    Message = aqe.aAz(),
                    Keywords = YesNoKeywords,
                    Default = aqe.pg(),
                });

                if (confirmResult.IsCancel)
                {
                    return;
                }

                // Per-item confirmation is on only when the answer equals aqe.pg(); any other
                // keyword turns it off.
                confirmEach = confirmResult.Keyword == aqe.pg();
            }

            // aqe.Xd() expands to the first five keys of TargetNames, in order, and these five are
            // the targets PurgeAsync builds candidates for. Each call recomputes its candidates
            // from the document as the previous target left it. In this combined mode reportEmpty
            // is false, so a target with nothing to purge prints nothing.
            string[] targets = mode.Keyword == aqe.Xd()
                ? new[] { aqe.qd(), aqe.qF(), aqe.qg(), aqe.qI(), aqe.qj() }
                : new[] { mode.Keyword };

            for (int i = 0; i < targets.Length; i++)
            {
                // False means a per-item prompt was cancelled; returning here also skips Commit
                // for the targets already processed.
                var failed = !await PurgeAsync(session, transaction, targets[i], pattern, confirmEach, mode.Keyword != aqe.Xd());

                if (failed)
                {
                    return;
                }
            }
        }

        // Reached only when no prompt was cancelled.
        transaction.Commit();
    }

    /// <summary>
    /// Returns false only when a confirmation prompt is cancelled, and true otherwise, including
    /// when nothing matches.
    /// </summary>
    private async Task<bool> PurgeAsync(EditorSession session, Transaction transaction, string target, string pattern, bool confirmEach, bool reportEmpty)
    {
        Document document = session.Document;
        TargetName names = TargetNames[target];

        // Each candidate pairs a display name with a deferred removal that captures the
        // transaction and document, so nothing changes until its action is invoked. ToList takes a
        // snapshot of the list before any removal runs. A target with no case here yields an empty
        // list.
        List<(string Name, Action Commit)> candidates = target switch
        {
            _ when target == aqe.qd() => GetUnreferencedBlocks(document).Select(block => (Name: block.Name, Commit: new Action(() => BlockSupport.RemoveRecorded<BlockDefinition>(transaction, document.Blocks, block)))).ToList(),
            _ when target == aqe.qF() => GetUnusedLayers(document).Select(layer => (Name: layer.Name, Commit: new Action(() => BlockSupport.RemoveRecorded<Layer>(transaction, document.Layers, layer)))).ToList(),
            _ when target == aqe.qg() => GetUnusedLineTypes(document).Select(lineType => (Name: lineType.Name, Commit: new Action(() => BlockSupport.RemoveRecorded<LineType>(transaction, document.LineTypes, lineType)))).ToList(),
            _ when target == aqe.qI() => GetUnusedTextStyles(document).Select(style => (Name: style.Name, Commit: new Action(() => BlockSupport.RemoveRecorded<TextStyle>(transaction, document.TextStyles, style)))).ToList(),
            _ when target == aqe.qj() => document.Groups.Where(group => group.Entities.Count == 0).Select(group => (Name: group.Name, Commit: new Action(() => RemoveGroup(transaction, document, group)))).ToList(),
            _ => new List<(string Name, Action Commit)>()
        };

        List<(string Name, Action Commit)> matches = candidates;
        matches = matches.Where(c => WildcardPattern.IsMatch(c.Name, pattern)).ToList();

        // With nothing left after the pattern filter, the message is written only when reportEmpty
        // is true.
        if (matches.Count == 0)
        {
            if (reportEmpty)
            {
                session.WriteLine(aqe.aAS() + names.Plural + aqe.aAs());
            }

            return true;
        }

        int purged = 0;

        foreach (var (name, commit) in matches)
        {
            if (confirmEach)
            {
                // The default here is aqe.pG(), not aqe.pg(). An answer other than aqe.pg() skips
                // the item, and a skipped item is not counted.
                PromptResult answer = await session.GetKeywordAsync(new KeywordPrompt
                {
                    Message = aqe.aAT() + names.Singular + aqe.aAt() + name + aqe.aAU(),
                    Keywords = YesNoKeywords,
                    Default = aqe.pG(),
                });

                if (answer.IsCancel)
                {
                    return false;
                }

                if (answer.Keyword != aqe.pg())
                {
                    continue;
                }

                commit();
            }
            else
            {
                // Without confirmation, each removal is announced before it runs.
                session.WriteLine(aqe.aAu() + names.Singular + aqe.aAt() + name + aqe.Ln());
                commit();
            }

            purged++;
        }

        // The summary is written only in unconfirmed mode; for example, three matches print a
        // count of 3 followed by the singular name.
        if (!confirmEach)
        {
            session.WriteLine($"{purged}{aqe.bn()}{names.Singular}{aqe.aAV()}");
        }

        return true;
    }

    /// <summary>
    /// Removes a group and records undo and redo actions for it. The index is taken before removal
    /// so that undo reinserts the group at its original position.
    /// </summary>
    private static void RemoveGroup(Transaction transaction, Document document, EntityGroup group)
    {
        int index = document.Groups.IndexOf(group);

        document.Groups.RemoveAt(index);

        transaction.Record(() => document.Groups.Insert(index, group), () => document.Groups.Remove(group), false);
    }

    /// <summary>
    /// Only the current space is scanned. Matches are collected into a list first, so the
    /// collection is not enumerated while it changes. The count is printed even when it is zero.
    /// </summary>
    private static void EraseEntities(EditorSession session, Transaction transaction, Func<Entity, bool> predicate, string label)
    {
        List<Entity> entities = session.Document.CurrentSpace.Entities.Where(predicate).ToList();

        if (entities.Count > 0)
        {
            transaction.Erase(entities, null);
        }

        session.WriteLine($"{entities.Count}{aqe.bn()}{label}");
    }

    /// <summary>
    /// Comparisons use exact equality with no tolerance. A line from (1,2,0) to (1,2,0) matches,
    /// but one ending at (1,2,1e-12) does not. A polyline matches when it has fewer than two
    /// vertices, in which case the short circuit avoids reading Vertices[0], or when every vertex
    /// coincides with the first.
    /// </summary>
    private static bool IsZeroLength(Entity entity)
    {
        switch (entity)
        {
            case Line line:
                return Vector3d.Distance(line.Start, line.End) == 0;
            case Arc arc:
                return arc.Radius == 0;
            case Circle circle:
                return circle.Radius == 0;
            case Polyline polyline:
                return polyline.Vertices.Count < 2 || polyline.Vertices.All(vertex => Vector3d.Distance(vertex.Location, polyline.Vertices[0].Location) == 0);
            default:
                return false;
        }
    }

    /// <summary>
    /// AttributeDefinition is tested first, so it is never reported even if a later case would also
    /// match it. Text that is only whitespace counts as empty.
    /// </summary>
    private static bool IsEmptyText(Entity entity)
    {
        return entity switch
        {
            AttributeDefinition => false,
            Text text => string.IsNullOrWhiteSpace(text.Value),
            MText mtext => string.IsNullOrWhiteSpace(mtext.PlainText),
            _ => false,
        };
    }

    /// <summary>
    /// Lazily yields every entity of every block, and follows each insert with its attribute
    /// references. Each caller runs a fresh enumeration.
    /// </summary>
    private static IEnumerable<Entity> EnumerateBlockEntities(Document document)
    {
        foreach (BlockDefinition block in document.Blocks)
        {
            foreach (Entity entity in block.Entities)
            {
                yield return entity;

                if (entity is Insert insert)
                {
                    foreach (AttributeReference attribute in insert.Attributes)
                    {
                        yield return attribute;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Collects definitions that entities inside any block refer to, by identity rather than by
    /// name. A block's reference to itself is ignored, so a block that refers only to itself still
    /// counts as unreferenced. Xrefs are never returned.
    /// </summary>
    internal static IEnumerable<BlockDefinition> GetUnreferencedBlocks(Document document)
    {
        HashSet<BlockDefinition> referenced = new HashSet<BlockDefinition>(ReferenceEqualityComparer.Instance);

        foreach (BlockDefinition block in document.Blocks)
        {
            foreach (Entity entity in block.Entities)
            {
                foreach (BlockDefinition nested in BlockSupport.ReferencedDefinitions(entity))
                {
                    if (!ReferenceEquals(nested, block))
                    {
                        referenced.Add(nested);
                    }
                }
            }
        }

        return document.Blocks.Where(block => !block.IsXref && !referenced.Contains(block)).ToList();
    }

    internal static IEnumerable<Layer> GetUnusedLayers(Document document)
    {
        // Used layer names come from block entities, two fixed names and the current layer,
        // compared case-insensitively. Names containing '|' are never returned.
        HashSet<string> used = new HashSet<string>(EnumerateBlockEntities(document).Select(entity => entity.Layer.Name), StringComparer.OrdinalIgnoreCase)
        {
            aqe.D(),
            aqe.IM(),
            document.Settings.CurrentLayerName,
        };

        return document.Layers.Where(layer => !used.Contains(layer.Name) && !layer.Name.Contains('|')).ToList();
    }

    internal static IEnumerable<LineType> GetUnusedLineTypes(Document document)
    {
        // Line types count as used when a block entity uses them, when they are one of three fixed
        // names, or when they are the line type of any layer. UnionWith keeps the set's
        // case-insensitive comparer.
        HashSet<string> used = new HashSet<string>(EnumerateBlockEntities(document).Select(entity => entity.LineTypeName), StringComparer.OrdinalIgnoreCase)
        {
            aqe.Bo(),
            aqe.BR(),
            aqe.J(),
        };

        used.UnionWith(document.Layers.Select(layer => layer.LineTypeName));

        return document.LineTypes.Where(lineType => !used.Contains(lineType.Name) && !lineType.Name.Contains('|')).ToList();
    }

    internal static IEnumerable<TextStyle> GetUnusedTextStyles(Document document)
    {
        // Only Text and MText entities contribute styles, and entities with a null style are
        // skipped. A style with an empty name is never returned.
        HashSet<string> used = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            aqe.H(),
            document.Settings.CurrentTextStyleName,
        };

        foreach (Entity entity in EnumerateBlockEntities(document))
        {
            TextStyle? style = entity switch
            {
                Text text => text.Style,
                MText mtext => mtext.Style,
                _ => null,
            };

            if (style is not null)
            {
                used.Add(style.Name);
            }
        }

        return document.TextStyles.Where(style => style.Name.Length > 0 && !used.Contains(style.Name) && !style.Name.Contains('|')).ToList();
    }
}
