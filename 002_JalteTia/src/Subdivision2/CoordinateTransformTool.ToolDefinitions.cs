/*
 * Supplies sixteen tool definitions one at a time through an enumerator driven by an integer
 * state. MoveNext builds each ToolDefinition only when asked. Its name, description and
 * input-schema text come from StringTable. Its JSON schema is assembled by
 * SchemaHelpers.BuildObject from (name, schema, flag) tuples, and its handler is bound as a method
 * group. GetEnumerator hands back this same instance on first use from the creating thread and a
 * new one otherwise, so each enumeration starts from the first definition. The fields state and
 * current carry progress between calls, and Reset is not supported.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Localization;
using Schemas;
using JalteTia.Assistant.Mcp;

namespace Subdivision2;

internal static partial class CoordinateTransformTool
{
    private sealed partial class ToolDefinitionEnumerator : IEnumerable<ToolDefinition>, IEnumerable, IEnumerator<ToolDefinition>, IEnumerator, IDisposable
    {
        /// <summary>
        /// Walks a fixed sequence in which state N, from 0 to 15, builds definition N, stores it in
        /// current, moves state to N+1 and returns true. Every ToolKind.Read entry passes null as
        /// the last constructor argument. Every ToolKind.Write entry passes a delegate from
        /// DelegateCache.Instance instead.
        /// </summary>
        bool IEnumerator.MoveNext()
        {
            int num = state;
            switch (num)
            {
                // Any state outside 0 to 16 ends enumeration without changing current. This
                // includes -1 after the list has finished or after a build threw, and -2 before
                // GetEnumerator has been called.
                default:
                    return false;
                case 0:
                    // State is cleared to -1 before the definition is built. If a StringTable or
                    // SchemaHelpers call throws, later MoveNext calls fall to default and return
                    // false rather than retrying this entry.
                    state = -1;
                    // The first entry has three properties, all flagged false: a point array and
                    // two object properties. It is handled by BuildLegReport.
                    current = new ToolDefinition(StringTable.GetString13871(), StringTable.GetString13872(), StringTable.GetString13873(), SchemaHelpers.BuildObject([(StringTable.GetString224(), SchemaHelpers.PointArraySchema(StringTable.GetString13874()), false), (StringTable.GetString1046(), SchemaHelpers.ObjectProperty(StringTable.GetString13875()), false), (StringTable.GetString2160(), SchemaHelpers.ObjectProperty(StringTable.GetString13876()), false)]), ToolKind.Read, BuildLegReport, null);
                    state = 1;
                    return true;
                case 1:
                    state = -1;
                    // This entry mixes schema sources: a point from SchemaHelpers, two coordinate
                    // entries from TraverseTools and the shared Legs schema. Only the point is
                    // flagged true.
                    current = new ToolDefinition(StringTable.GetString13877(), StringTable.GetString13878(), StringTable.GetString13879(), SchemaHelpers.BuildObject([(StringTable.GetString254(), SchemaHelpers.PointSchema(StringTable.GetString13880()), true), (StringTable.GetString1606(), TraverseTools.CreateCoordinateEntry(StringTable.GetString13881()), false), (StringTable.GetString2151(), TraverseTools.CreateCoordinateEntry(StringTable.GetString13882()), false), (StringTable.GetString2178(), Legs, false)]), ToolKind.Read, BuildBearingWalk, null);
                    state = 2;
                    return true;
                case 2:
                    state = -1;
                    // Pairs a required-flagged object array with a boolean flagged false. The same
                    // object-array key recurs in several later entries.
                    current = new ToolDefinition(StringTable.GetString13883(), StringTable.GetString13884(), StringTable.GetString13885(), SchemaHelpers.BuildObject([(StringTable.GetString244(), SchemaHelpers.ObjectArraySchema(StringTable.GetString13886()), true), (StringTable.GetString2187(), SchemaHelpers.BooleanProperty(StringTable.GetString13887()), false)]), ToolKind.Read, FindCurveIntersections, null);
                    state = 3;
                    return true;
                case 3:
                    state = -1;
                    // MeasureStation gets two properties flagged true, a point and an object,
                    // followed by a boolean and a string flagged false.
                    current = new ToolDefinition(StringTable.GetString13888(), StringTable.GetString13889(), StringTable.GetString13890(), SchemaHelpers.BuildObject([(StringTable.GetString1923(), SchemaHelpers.PointSchema(StringTable.GetString13891()), true), (StringTable.GetString1046(), SchemaHelpers.ObjectProperty(StringTable.GetString13892()), true), (StringTable.GetString2187(), SchemaHelpers.BooleanProperty(StringTable.GetString13893()), false), (StringTable.GetString2194(), SchemaHelpers.StringProperty(StringTable.GetString13894()), false)]), ToolKind.Read, MeasureStation, null);
                    state = 4;
                    return true;
                case 4:
                    {
                        state = -1;
                        string name = StringTable.GetString13895();
                        string description = StringTable.GetString13896();
                        string inputSchema = StringTable.GetString13897();
                        // The PolygonArgs tuples are spread into the array literal between the
                        // point array and the trailing string property. They land in that position
                        // in the tuple array BuildObject receives.
                        current = new ToolDefinition(name, description, inputSchema, SchemaHelpers.BuildObject([(StringTable.GetString224(), SchemaHelpers.PointArraySchema(StringTable.GetString13898()), true), .. PolygonArgs, (StringTable.GetString1349(), SchemaHelpers.StringProperty(StringTable.GetString13899()), false)]), ToolKind.Read, ClassifySidesOfCurve, null);
                        state = 5;
                        return true;
                    }
                case 5:
                    state = -1;
                    // NearestPointBetween flags its object array true and its point false.
                    current = new ToolDefinition(StringTable.GetString13900(), StringTable.GetString13901(), StringTable.GetString13902(), SchemaHelpers.BuildObject([(StringTable.GetString244(), SchemaHelpers.ObjectArraySchema(StringTable.GetString13903()), true), (StringTable.GetString1923(), SchemaHelpers.PointSchema(StringTable.GetString13904()), false)]), ToolKind.Read, NearestPointBetween, null);
                    state = 6;
                    return true;
                case 6:
                    {
                        state = -1;
                        string name2 = StringTable.GetString13905();
                        string description2 = StringTable.GetString13858();
                        string inputSchema2 = StringTable.GetString13906();
                        // Write tools collect their properties in a List so that
                        // SchemaHelpers.Common can be appended after the tool-specific ones.
                        // ToArray then gives BuildObject the same tuple-array shape that the
                        // inline literals provide.
                        List<(string, JsonObject, bool)> list = new List<(string, JsonObject, bool)>();
                        // The enum property offers four fixed choices. Both it and the object
                        // array on the next line are flagged true.
                        list.Add((StringTable.GetString1789(), SchemaHelpers.EnumProperty(StringTable.GetString13907(), [StringTable.GetString2219(), StringTable.GetString2221(), StringTable.GetString2222(), StringTable.GetString2223()]), true));
                        list.Add((StringTable.GetString2218(), SchemaHelpers.ObjectArraySchema(StringTable.GetString13908()), true));
                        list.Add((StringTable.GetString1435(), SchemaHelpers.ObjectArraySchema(StringTable.GetString13909()), false));
                        list.Add((StringTable.GetString2228(), SchemaHelpers.BooleanProperty(StringTable.GetString13910()), false));
                        list.AddRange(SchemaHelpers.Common);
                        // This is the first ToolKind.Write entry in the sequence, paired with
                        // DescribeSelectMode from DelegateCache.
                        current = new ToolDefinition(name2, description2, inputSchema2, SchemaHelpers.BuildObject(list.ToArray()), ToolKind.Write, OverlayRegions, DelegateCache.Instance.DescribeSelectMode);
                        state = 7;
                        return true;
                    }
                case 7:
                    {
                        state = -1;
                        string name3 = StringTable.GetString13911();
                        string description3 = StringTable.GetString13912();
                        string inputSchema3 = StringTable.GetString13913();
                        List<(string, JsonObject, bool)> list2 = new List<(string, JsonObject, bool)>();
                        list2.Add((StringTable.GetString244(), SchemaHelpers.ObjectArraySchema(StringTable.GetString13914()), true));
                        list2.Add((StringTable.GetString2151(), SchemaHelpers.StringProperty(StringTable.GetString13915()), true));
                        // The enum here has three fixed choices and is flagged false, while the
                        // object array and string above it are flagged true.
                        list2.Add((StringTable.GetString2233(), SchemaHelpers.EnumProperty(StringTable.GetString13916(), [StringTable.GetString2234(), StringTable.GetString2235(), StringTable.GetString2236()]), false));
                        list2.AddRange(SchemaHelpers.Common);
                        current = new ToolDefinition(name3, description3, inputSchema3, SchemaHelpers.BuildObject(list2.ToArray()), ToolKind.Write, BufferEntities, DelegateCache.Instance.DescribeTolerance);
                        state = 8;
                        return true;
                    }
                case 8:
                    state = -1;
                    // Entries 8 and 9 build the same property shape: an object array flagged true,
                    // a boolean flagged false, then Common spread in. They differ only in texts,
                    // handler and DelegateCache delegate.
                    current = new ToolDefinition(StringTable.GetString13917(), StringTable.GetString13861(), StringTable.GetString13918(), SchemaHelpers.BuildObject([(StringTable.GetString244(), SchemaHelpers.ObjectArraySchema(StringTable.GetString245()), true), (StringTable.GetString2244(), SchemaHelpers.BooleanProperty(StringTable.GetString13919()), false), .. SchemaHelpers.Common]), ToolKind.Write, MinimumBoundingRectangle, DelegateCache.Instance.DescribeEnabledState);
                    state = 9;
                    return true;
                case 9:
                    state = -1;
                    current = new ToolDefinition(StringTable.GetString13920(), StringTable.GetString13863(), StringTable.GetString13921(), SchemaHelpers.BuildObject([(StringTable.GetString244(), SchemaHelpers.ObjectArraySchema(StringTable.GetString245()), true), (StringTable.GetString2244(), SchemaHelpers.BooleanProperty(StringTable.GetString13922()), false), .. SchemaHelpers.Common]), ToolKind.Write, ExecuteHullRegion, DelegateCache.Instance.DescribeEnabledStateAlt);
                    state = 10;
                    return true;
                case 10:
                    state = -1;
                    // ListRegions takes its whole schema from AreaLabelTools.TargetArgs, copied to
                    // an array because BuildObject takes the tuples as an array here.
                    current = new ToolDefinition(StringTable.GetString13923(), StringTable.GetString13924(), StringTable.GetString13925(), SchemaHelpers.BuildObject(AreaLabelTools.TargetArgs.ToArray()), ToolKind.Read, ListRegions, null);
                    state = 11;
                    return true;
                case 11:
                    {
                        state = -1;
                        string name4 = StringTable.GetString13926();
                        string description4 = StringTable.GetString13927();
                        string inputSchema4 = StringTable.GetString13928();
                        List<(string, JsonObject, bool)> list3 = new List<(string, JsonObject, bool)>();
                        // SplitRegion has the longest tool-specific list in this sequence: eight
                        // properties, with only this first object flagged true, followed by
                        // Common.
                        list3.Add((StringTable.GetString1046(), SchemaHelpers.ObjectProperty(StringTable.GetString13929()), true));
                        list3.Add((StringTable.GetString32(), TraverseTools.CreateCoordinateEntry(StringTable.GetString13930()), false));
                        // This array schema is written directly as a JsonObject, with keys taken
                        // from StringTable rather than produced by a SchemaHelpers builder. Its
                        // item schema is a TraverseTools coordinate entry.
                        list3.Add((StringTable.GetString2254(), new JsonObject { [StringTable.GetString991()] = StringTable.GetString1001(), [StringTable.GetString1003()] = TraverseTools.CreateCoordinateEntry(StringTable.GetString13931()), [StringTable.GetString1000()] = StringTable.GetString13932() }, false));
                        list3.Add((StringTable.GetString176(), SchemaHelpers.NumberProperty(StringTable.GetString13933()), false));
                        // One of this enum's three choices reuses the same StringTable entry as
                        // the point property key used by MeasureStation and NearestPointBetween.
                        list3.Add((StringTable.GetString2262(), SchemaHelpers.EnumProperty(StringTable.GetString13934(), [StringTable.GetString2263(), StringTable.GetString2265(), StringTable.GetString1923()]), false));
                        list3.Add((StringTable.GetString2260(), SchemaHelpers.NumberProperty(StringTable.GetString13935()), false));
                        list3.Add((StringTable.GetString2264(), SchemaHelpers.PointSchema(StringTable.GetString13936()), false));
                        list3.Add((StringTable.GetString2276(), SchemaHelpers.BooleanProperty(StringTable.GetString13937()), false));
                        list3.AddRange(SchemaHelpers.Common);
                        current = new ToolDefinition(name4, description4, inputSchema4, SchemaHelpers.BuildObject(list3.ToArray()), ToolKind.Write, SplitRegion, DelegateCache.Instance.FixedNoteText);
                        state = 12;
                        return true;
                    }
                case 12:
                    state = -1;
                    // RunBoundaryTool is ToolKind.Write but, unlike entries 6 to 9 and 11, does
                    // not append SchemaHelpers.Common. It is paired with DescribeCount.
                    current = new ToolDefinition(StringTable.GetString861(), StringTable.GetString13938(), StringTable.GetString13939(), SchemaHelpers.BuildObject([(StringTable.GetString244(), SchemaHelpers.ObjectArraySchema(StringTable.GetString13940()), true), (StringTable.GetString2288(), SchemaHelpers.EnumProperty(StringTable.GetString13941(), [StringTable.GetString2289(), StringTable.GetString2290(), StringTable.GetString492()]), false), (StringTable.GetString2291(), SchemaHelpers.BooleanProperty(StringTable.GetString13942()), false)]), ToolKind.Write, RunBoundaryTool, DelegateCache.Instance.DescribeCount);
                    state = 13;
                    return true;
                case 13:
                    state = -1;
                    // All nine properties of RunReplaceText are flagged false, including the
                    // object array that most other entries flag true. The enum offers five
                    // choices.
                    current = new ToolDefinition(StringTable.GetString13943(), StringTable.GetString13944(), StringTable.GetString13945(), SchemaHelpers.BuildObject([(StringTable.GetString244(), SchemaHelpers.ObjectArraySchema(StringTable.GetString13946()), false), (StringTable.GetString238(), SchemaHelpers.ObjectProperty(StringTable.GetString13947()), false), (StringTable.GetString2304(), SchemaHelpers.EnumProperty(StringTable.GetString13948(), [StringTable.GetString1072(), StringTable.GetString1516(), StringTable.GetString2305(), StringTable.GetString1770(), StringTable.GetString2306()]), false), (StringTable.GetString2307(), SchemaHelpers.ObjectProperty(StringTable.GetString13949()), false), (StringTable.GetString1565(), SchemaHelpers.NumberProperty(StringTable.GetString13950()), false), (StringTable.GetString2311(), SchemaHelpers.NumberProperty(StringTable.GetString13951()), false), (StringTable.GetString2312(), SchemaHelpers.ObjectProperty(StringTable.GetString13952()), false), (StringTable.GetString1482(), SchemaHelpers.ObjectProperty(StringTable.GetString13953()), false), (StringTable.GetString2303(), SchemaHelpers.StringProperty(StringTable.GetString13954()), false)]), ToolKind.Write, RunReplaceText, DelegateCache.Instance.FixedTitleText);
                    state = 14;
                    return true;
                case 14:
                    state = -1;
                    // ListArcSegments flags its object property true and its number property
                    // false.
                    current = new ToolDefinition(StringTable.GetString13955(), StringTable.GetString13956(), StringTable.GetString13957(), SchemaHelpers.BuildObject([(StringTable.GetString1046(), SchemaHelpers.ObjectProperty(StringTable.GetString13958()), true), (StringTable.GetString1090(), SchemaHelpers.NumberProperty(StringTable.GetString13959()), false)]), ToolKind.Read, ListArcSegments, null);
                    state = 15;
                    return true;
                case 15:
                    state = -1;
                    // The first property is a nested array schema whose items are themselves
                    // arrays of coordinate entries. The inner array sets two keys to the integer
                    // 2. The two enum properties share the same three choices, and the handler is
                    // ConvertCoordinatesAsync.
                    current = new ToolDefinition(StringTable.GetString13960(), StringTable.GetString13961(), StringTable.GetString13962(), SchemaHelpers.BuildObject([(StringTable.GetString224(), new JsonObject { [StringTable.GetString991()] = StringTable.GetString1001(), [StringTable.GetString1000()] = StringTable.GetString13963(), [StringTable.GetString1003()] = new JsonObject { [StringTable.GetString991()] = StringTable.GetString1001(), [StringTable.GetString1003()] = TraverseTools.CreateCoordinateEntry(StringTable.GetString13964()), [StringTable.GetString1004()] = 2, [StringTable.GetString1005()] = 2 } }, true), (StringTable.GetString254(), SchemaHelpers.EnumProperty(StringTable.GetString13965(), [StringTable.GetString2344(), StringTable.GetString2343(), StringTable.GetString2342()]), true), (StringTable.GetString256(), SchemaHelpers.EnumProperty(StringTable.GetString13966(), [StringTable.GetString2344(), StringTable.GetString2343(), StringTable.GetString2342()]), true), (StringTable.GetString2339(), SchemaHelpers.ObjectProperty(StringTable.GetString13967()), false)]), ToolKind.Read, ConvertCoordinatesAsync, null);
                    state = 16;
                    return true;
                case 16:
                    // The seventeenth call, after all sixteen definitions, reports the end here.
                    // Setting state to -1 sends any further call to default.
                    state = -1;
                    return false;
            }
        }

        /// <summary>
        /// Returns whatever MoveNext last stored in current. Before the first successful MoveNext,
        /// it returns current's initial value.
        /// </summary>
        ToolDefinition IEnumerator<ToolDefinition>.Current
        {
            [System.Diagnostics.DebuggerHidden]
            get
            {
                return current;
            }
        }

        [System.Diagnostics.DebuggerHidden]
        void IEnumerator.Reset()
        {
            // Restarting is not possible on this instance. Call GetEnumerator again instead, which
            // returns an enumerator starting at state 0 unless this one is still unused.
            throw new NotSupportedException();
        }

        /// <summary>
        /// Exposes the same current value as the generic property, for callers that use the
        /// non-generic interface.
        /// </summary>
        object IEnumerator.Current
        {
            [System.Diagnostics.DebuggerHidden]
            get
            {
                return current;
            }
        }

        [System.Diagnostics.DebuggerHidden]
        IEnumerator<ToolDefinition> IEnumerable<ToolDefinition>.GetEnumerator()
        {
            ToolDefinitionEnumerator enumerator;
            // This instance is reused only while it is still unused (state -2) and on the thread
            // recorded in threadId. For example, a second foreach over the same object finds state
            // already moved off -2 and receives a new instance, so two loops never share progress.
            if (state == -2 && threadId == Environment.CurrentManagedThreadId)
            {
                state = 0;
                enumerator = this;
            }
            else
            {
                // A separate instance leaves this one's state and current untouched.
                enumerator = new ToolDefinitionEnumerator(0);
            }
            return enumerator;
        }

        [System.Diagnostics.DebuggerHidden]
        IEnumerator IEnumerable.GetEnumerator()
        {
            // Routes through the generic method, so both interfaces follow the same reuse rule.
            return ((IEnumerable<ToolDefinition>)this).GetEnumerator();
        }
    }
}
