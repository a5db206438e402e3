/*
 * Defines a set of assistant editing tools and the handlers that carry them out.
 * GetToolDefinitions yields one ToolDefinition per tool, with its names and descriptions, a JSON
 * argument schema, a read or write kind, the handler, and a function that builds a short text from
 * the arguments. Move, array, rotate, scale, mirror and the selection command resolve their
 * entities and pass a generated script to RunEntityScriptAsync, which rejects locked layers, runs
 * the script and reports newly created entities. The other handlers change the document directly
 * inside a transaction started with the context's undo name, and commit only after every argument
 * check and edit has succeeded.
 */
using System.Linq;

namespace Subdivision2
{
    /// <summary>
    /// Stateless static class. Its handlers are private, so they are reached only through the
    /// delegates stored in the definitions that GetToolDefinitions yields.
    /// </summary>
    internal static class ToolHandlers2
    {
        /// <summary>
        /// Iterator method: every enumeration builds new ToolDefinition and schema objects, so
        /// callers that enumerate twice get separate instances. In each schema tuple the third
        /// element is true exactly for the arguments that the matching handler reads without a
        /// default value.
        /// </summary>
        public static System.Collections.Generic.IEnumerable<JalteTia.Assistant.Mcp.ToolDefinition> GetToolDefinitions()
        {
            // Move tool: the entity list and the displacement point are both required. The last
            // lambda joins a prefix, the number of ids submitted and a suffix, so three ids give
            // prefix + "3" + suffix.
            yield return new JalteTia.Assistant.Mcp.ToolDefinition(Localization.StringTable.eP(), Localization.StringTable.caL(), Localization.StringTable.cal(), Schemas.SchemaHelpers.BuildObject(new System.ValueTuple<string, System.Text.Json.Nodes.JsonObject, bool>(Localization.StringTable.GetString244(), Schemas.SchemaHelpers.ObjectArraySchema(Localization.StringTable.GetString245()), true), new System.ValueTuple<string, System.Text.Json.Nodes.JsonObject, bool>(Localization.StringTable.SB(), Schemas.SchemaHelpers.PointSchema(Localization.StringTable.caM()), true)), JalteTia.Assistant.Mcp.ToolKind.Write, MoveEntities, (JalteTia.Assistant.Mcp.ToolArgs args) => Localization.StringTable.caE() + CountEntities(args) + Localization.StringTable.GetString320());
            // Array tool: same required arguments as move, plus an optional number that
            // ArrayEntities reads with a default of 1 when it is absent.
            yield return new JalteTia.Assistant.Mcp.ToolDefinition(Localization.StringTable.ep(), Localization.StringTable.cam(), Localization.StringTable.caN(), Schemas.SchemaHelpers.BuildObject(new System.ValueTuple<string, System.Text.Json.Nodes.JsonObject, bool>(Localization.StringTable.GetString244(), Schemas.SchemaHelpers.ObjectArraySchema(Localization.StringTable.GetString245()), true), new System.ValueTuple<string, System.Text.Json.Nodes.JsonObject, bool>(Localization.StringTable.SB(), Schemas.SchemaHelpers.PointSchema(Localization.StringTable.caM()), true), new System.ValueTuple<string, System.Text.Json.Nodes.JsonObject, bool>(Localization.StringTable.GetString176(), Schemas.SchemaHelpers.NumberProperty(Localization.StringTable.can()), false)), JalteTia.Assistant.Mcp.ToolKind.Write, ArrayEntities, (JalteTia.Assistant.Mcp.ToolArgs args) => Localization.StringTable.cae() + CountEntities(args) + Localization.StringTable.GetString320());
            // Rotate tool: the entity list, a base point and the angle are all required. The angle
            // is declared with a string schema, but RotateEntities reads it through Double.
            yield return new JalteTia.Assistant.Mcp.ToolDefinition(Localization.StringTable.eQ(), Localization.StringTable.caO(), Localization.StringTable.cao(), Schemas.SchemaHelpers.BuildObject(new System.ValueTuple<string, System.Text.Json.Nodes.JsonObject, bool>(Localization.StringTable.GetString244(), Schemas.SchemaHelpers.ObjectArraySchema(Localization.StringTable.GetString245()), true), new System.ValueTuple<string, System.Text.Json.Nodes.JsonObject, bool>(Localization.StringTable.GetString250(), Schemas.SchemaHelpers.PointSchema(Localization.StringTable.GetString251()), true), new System.ValueTuple<string, System.Text.Json.Nodes.JsonObject, bool>(Localization.StringTable.GetString258(), Schemas.SchemaHelpers.StringProperty(Localization.StringTable.caP()), true)), JalteTia.Assistant.Mcp.ToolKind.Write, RotateEntities, (JalteTia.Assistant.Mcp.ToolArgs args) => Localization.StringTable.caF() + CountEntities(args) + Localization.StringTable.GetString320());
            // Scale tool: same shape as rotate. The factor is required, and ScaleEntities also
            // requires it to be greater than zero.
            yield return new JalteTia.Assistant.Mcp.ToolDefinition(Localization.StringTable.GetString236(), Localization.StringTable.cap(), Localization.StringTable.caQ(), Schemas.SchemaHelpers.BuildObject(new System.ValueTuple<string, System.Text.Json.Nodes.JsonObject, bool>(Localization.StringTable.GetString244(), Schemas.SchemaHelpers.ObjectArraySchema(Localization.StringTable.GetString245()), true), new System.ValueTuple<string, System.Text.Json.Nodes.JsonObject, bool>(Localization.StringTable.GetString250(), Schemas.SchemaHelpers.PointSchema(Localization.StringTable.GetString251()), true), new System.ValueTuple<string, System.Text.Json.Nodes.JsonObject, bool>(Localization.StringTable.GetString260(), Schemas.SchemaHelpers.StringProperty(Localization.StringTable.caq()), true)), JalteTia.Assistant.Mcp.ToolKind.Write, ScaleEntities, (JalteTia.Assistant.Mcp.ToolArgs args) => Localization.StringTable.caf() + CountEntities(args) + Localization.StringTable.GetString320());
            // Mirror tool: two required points define the axis. The optional boolean is read by
            // MirrorEntities with a default of false.
            yield return new JalteTia.Assistant.Mcp.ToolDefinition(Localization.StringTable.eq(), Localization.StringTable.caR(), Localization.StringTable.car(), Schemas.SchemaHelpers.BuildObject(new System.ValueTuple<string, System.Text.Json.Nodes.JsonObject, bool>(Localization.StringTable.GetString244(), Schemas.SchemaHelpers.ObjectArraySchema(Localization.StringTable.GetString245()), true), new System.ValueTuple<string, System.Text.Json.Nodes.JsonObject, bool>(Localization.StringTable.Si(), Schemas.SchemaHelpers.PointSchema(Localization.StringTable.caS()), true), new System.ValueTuple<string, System.Text.Json.Nodes.JsonObject, bool>(Localization.StringTable.SJ(), Schemas.SchemaHelpers.PointSchema(Localization.StringTable.cas()), true), new System.ValueTuple<string, System.Text.Json.Nodes.JsonObject, bool>(Localization.StringTable.SK(), Schemas.SchemaHelpers.BooleanProperty(Localization.StringTable.caT()), false)), JalteTia.Assistant.Mcp.ToolKind.Write, MirrorEntities, (JalteTia.Assistant.Mcp.ToolArgs args) => Localization.StringTable.caG() + CountEntities(args) + Localization.StringTable.GetString320());
            // Selection-command tool: takes only the entity list. The script it runs is a fixed
            // string-table entry and does not depend on the arguments.
            yield return new JalteTia.Assistant.Mcp.ToolDefinition(Localization.StringTable.eM(), Localization.StringTable.cat(), Localization.StringTable.caU(), Schemas.SchemaHelpers.BuildObject(new System.ValueTuple<string, System.Text.Json.Nodes.JsonObject, bool>(Localization.StringTable.GetString244(), Schemas.SchemaHelpers.ObjectArraySchema(Localization.StringTable.GetString245()), true)), JalteTia.Assistant.Mcp.ToolKind.Write, ApplySelectionCommand, (JalteTia.Assistant.Mcp.ToolArgs args) => Localization.StringTable.cag() + CountEntities(args) + Localization.StringTable.GetString320());
            // Property tool: all four property arguments are optional in the schema, but
            // SetEntityProperties refuses a call that supplies none of them.
            yield return new JalteTia.Assistant.Mcp.ToolDefinition(Localization.StringTable.eR(), Localization.StringTable.cau(), Localization.StringTable.caV(), Schemas.SchemaHelpers.BuildObject(new System.ValueTuple<string, System.Text.Json.Nodes.JsonObject, bool>(Localization.StringTable.GetString244(), Schemas.SchemaHelpers.ObjectArraySchema(Localization.StringTable.GetString245()), true), new System.ValueTuple<string, System.Text.Json.Nodes.JsonObject, bool>(Localization.StringTable.GetString238(), Schemas.SchemaHelpers.ObjectProperty(Localization.StringTable.cav()), false), new System.ValueTuple<string, System.Text.Json.Nodes.JsonObject, bool>(Localization.StringTable.GetString240(), Schemas.SchemaHelpers.ObjectProperty(Localization.StringTable.caW()), false), new System.ValueTuple<string, System.Text.Json.Nodes.JsonObject, bool>(Localization.StringTable.GetString242(), Schemas.SchemaHelpers.ObjectProperty(Localization.StringTable.caw()), false), new System.ValueTuple<string, System.Text.Json.Nodes.JsonObject, bool>(Localization.StringTable.Sn(), Schemas.SchemaHelpers.StringProperty(Localization.StringTable.caX()), false)), JalteTia.Assistant.Mcp.ToolKind.Write, SetEntityProperties, (JalteTia.Assistant.Mcp.ToolArgs args) => Localization.StringTable.caH() + CountEntities(args) + Localization.StringTable.GetString320());
            // Text-editing tool: it takes one entity id rather than a list, plus the new text and
            // an optional height. Its summary function ignores the arguments.
            yield return new JalteTia.Assistant.Mcp.ToolDefinition(Localization.StringTable.er(), Localization.StringTable.cah(), Localization.StringTable.cax(), Schemas.SchemaHelpers.BuildObject(new System.ValueTuple<string, System.Text.Json.Nodes.JsonObject, bool>(Localization.StringTable.GetString1046(), Schemas.SchemaHelpers.ObjectProperty(Localization.StringTable.caY()), true), new System.ValueTuple<string, System.Text.Json.Nodes.JsonObject, bool>(Localization.StringTable.GetString228(), Schemas.SchemaHelpers.ObjectProperty(Localization.StringTable.cay()), true), new System.ValueTuple<string, System.Text.Json.Nodes.JsonObject, bool>(Localization.StringTable.GetString230(), Schemas.SchemaHelpers.StringProperty(Localization.StringTable.caZ()), false)), JalteTia.Assistant.Mcp.ToolKind.Write, EditText, (JalteTia.Assistant.Mcp.ToolArgs args) => Localization.StringTable.cah());
            // The only Read-kind tool here, and its entity list is optional. The summary function
            // is a null cast to the delegate type, so this definition has no summary function.
            yield return new JalteTia.Assistant.Mcp.ToolDefinition(Localization.StringTable.fa(), Localization.StringTable.caz(), Localization.StringTable.cBA(), Schemas.SchemaHelpers.BuildObject(new System.ValueTuple<string, System.Text.Json.Nodes.JsonObject, bool>(Localization.StringTable.GetString244(), Schemas.SchemaHelpers.ObjectArraySchema(Localization.StringTable.cBa()), false)), JalteTia.Assistant.Mcp.ToolKind.Read, CheckSpelling, (System.Func<JalteTia.Assistant.Mcp.ToolArgs, string>)null);
            // The attribute-values schema is written out as a literal JsonObject with a nested
            // object under one key, not built by a SchemaHelpers call. Both the single id and the
            // values object are required.
            yield return new JalteTia.Assistant.Mcp.ToolDefinition(Localization.StringTable.eS(), Localization.StringTable.caI(), Localization.StringTable.cBB(), Schemas.SchemaHelpers.BuildObject(new System.ValueTuple<string, System.Text.Json.Nodes.JsonObject, bool>(Localization.StringTable.GetString1046(), Schemas.SchemaHelpers.ObjectProperty(Localization.StringTable.cBb()), true), new System.ValueTuple<string, System.Text.Json.Nodes.JsonObject, bool>(Localization.StringTable.le(), new System.Text.Json.Nodes.JsonObject { [Localization.StringTable.GetString991()] = Localization.StringTable.GetString992(), [Localization.StringTable.GetString1000()] = Localization.StringTable.CwV(), [Localization.StringTable.GetString993()] = new System.Text.Json.Nodes.JsonObject { [Localization.StringTable.GetString991()] = Localization.StringTable.GetString998() } }, true)), JalteTia.Assistant.Mcp.ToolKind.Write, UpdateBlockAttributes, (JalteTia.Assistant.Mcp.ToolArgs args) => Localization.StringTable.caI());
            // Layer tool: only the layer name is required. The summary appends the raw layer-name
            // argument as sent, before UpdateLayer trims it.
            yield return new JalteTia.Assistant.Mcp.ToolDefinition(Localization.StringTable.dU(), Localization.StringTable.GetString239(), Localization.StringTable.cBC(), Schemas.SchemaHelpers.BuildObject(new System.ValueTuple<string, System.Text.Json.Nodes.JsonObject, bool>(Localization.StringTable.GetString246(), Schemas.SchemaHelpers.ObjectProperty(Localization.StringTable.cBc()), true), new System.ValueTuple<string, System.Text.Json.Nodes.JsonObject, bool>(Localization.StringTable.GetString240(), Schemas.SchemaHelpers.ObjectProperty(Localization.StringTable.cBD()), false), new System.ValueTuple<string, System.Text.Json.Nodes.JsonObject, bool>(Localization.StringTable.GetString242(), Schemas.SchemaHelpers.ObjectProperty(Localization.StringTable.cBd()), false), new System.ValueTuple<string, System.Text.Json.Nodes.JsonObject, bool>(Localization.StringTable.SX(), Schemas.SchemaHelpers.BooleanProperty(Localization.StringTable.cBE()), false), new System.ValueTuple<string, System.Text.Json.Nodes.JsonObject, bool>(Localization.StringTable.SW(), Schemas.SchemaHelpers.BooleanProperty(Localization.StringTable.cBe()), false), new System.ValueTuple<string, System.Text.Json.Nodes.JsonObject, bool>(Localization.StringTable.Sx(), Schemas.SchemaHelpers.BooleanProperty(Localization.StringTable.cBF()), false), new System.ValueTuple<string, System.Text.Json.Nodes.JsonObject, bool>(Localization.StringTable.GetString283(), Schemas.SchemaHelpers.BooleanProperty(Localization.StringTable.cBf()), false)), JalteTia.Assistant.Mcp.ToolKind.Write, UpdateLayer, (JalteTia.Assistant.Mcp.ToolArgs args) => Localization.StringTable.SY() + args.String(Localization.StringTable.GetString246()));
            // Vertex tool: the six enum values correspond one-to-one to the branches in
            // EditPolylineVertex; the last three are the segment operations. The summary reads the
            // index with a default of 0, while the handler uses -1.
            yield return new JalteTia.Assistant.Mcp.ToolDefinition(Localization.StringTable.eT(), Localization.StringTable.cBG(), Localization.StringTable.cBg(), Schemas.SchemaHelpers.BuildObject(new System.ValueTuple<string, System.Text.Json.Nodes.JsonObject, bool>(Localization.StringTable.GetString1046(), Schemas.SchemaHelpers.ObjectProperty(Localization.StringTable.cBH()), true), new System.ValueTuple<string, System.Text.Json.Nodes.JsonObject, bool>(Localization.StringTable.FN(), Schemas.SchemaHelpers.EnumProperty(Localization.StringTable.cBh(), new string[6]
            {
                Localization.StringTable.ry(),
                Localization.StringTable.rZ(),
                Localization.StringTable.rx(),
                Localization.StringTable.rU(),
                Localization.StringTable.ru(),
                Localization.StringTable.rV()
            }), true), new System.ValueTuple<string, System.Text.Json.Nodes.JsonObject, bool>(Localization.StringTable.rt(), Schemas.SchemaHelpers.NumberProperty(Localization.StringTable.cBI()), true), new System.ValueTuple<string, System.Text.Json.Nodes.JsonObject, bool>(Localization.StringTable.Sz(), Schemas.SchemaHelpers.PointSchema(Localization.StringTable.cBi()), false)), JalteTia.Assistant.Mcp.ToolKind.Write, EditPolylineVertex, (JalteTia.Assistant.Mcp.ToolArgs args) => Localization.StringTable.cai() + args.Int(Localization.StringTable.rt(), 0) + Localization.StringTable.caJ());
        }

        /// <summary>
        /// Applies one vertex or segment operation to a single 2D polyline. All argument checks
        /// that need no transaction run first, then one transaction holds the edit, and the result
        /// lists the polyline's vertices after the change.
        /// </summary>
        private static System.Threading.Tasks.Task<JalteTia.Assistant.Mcp.ToolOutcome> EditPolylineVertex(JalteTia.Assistant.Mcp.ToolContext context)
        {
            JalteTia.Assistant.Mcp.ToolArgs args = context.Args;
            // The single id is wrapped in a one-element array under the entity-list key so that
            // ToolArgs.Entities can resolve it with a limit of 1; element 0 is the resolved
            // entity.
            System.Text.Json.Nodes.JsonObject j = new System.Text.Json.Nodes.JsonObject();
            j[Localization.StringTable.GetString244()] = new System.Text.Json.Nodes.JsonArray(args.String(Localization.StringTable.GetString1046()));
            JalteTia.Core.Entities.Entity entity = new JalteTia.Assistant.Mcp.ToolArgs(j).Entities(context.Document, Localization.StringTable.GetString244(), 1)[0];
            JalteTia.Core.Entities.Polyline polyline;
            // Refuses any entity that is not a Polyline, any 3D polyline, and any polyline for
            // which PolylineGrips.MenuFor at index 0 returns an empty list.
            if ((polyline = entity as JalteTia.Core.Entities.Polyline) == null || polyline.Is3D || JalteTia.Editor.Commands.PolylineGrips.MenuFor(polyline, 0).Count == 0)
                throw new JalteTia.Assistant.Mcp.ToolArgumentException(Localization.StringTable.rS());

            // A locked layer is refused before any transaction is opened. The message includes the
            // layer name.
            if (entity.Layer.IsLocked)
                throw new JalteTia.Assistant.Mcp.ToolArgumentException(Localization.StringTable.rs() + entity.Layer.Name + Localization.StringTable.rT());

            // An unknown operation is a refusal, not a coercion.
            string operation = args.String(Localization.StringTable.FN());

            // Segment operations index segments: one fewer than the vertices of an open polyline,
            // the same count on a closed one.
            int index = args.Int(Localization.StringTable.rt(), -1);
            // True for the three segment operations, which index segments instead of vertices.
            // Both the bounds check and the error wording depend on it.
            bool flag = operation == Localization.StringTable.rU() || operation == Localization.StringTable.ru() || operation == Localization.StringTable.rV();

            // For example, a vertex operation on a polyline with 4 vertices accepts indices 0 to
            // 3. The error message reports max - 1, so it shows 3 as the highest index.
            int max = flag ? polyline.SegmentCount : polyline.Vertices.Count;

            // The index defaults to -1, so a call with no index always fails here rather than
            // editing vertex 0.
            if (index < 0 || index >= max)
                throw new JalteTia.Assistant.Mcp.ToolArgumentException(Localization.StringTable.rv() + (max - 1) + Localization.StringTable.GetString1043() + (flag ? Localization.StringTable.rw() : Localization.StringTable.rW()) + Localization.StringTable.rX());

            // Only removal is limited by vertex count: a polyline with 2 vertices cannot lose one,
            // while one with 3 can.
            if (operation == Localization.StringTable.rx() && polyline.Vertices.Count <= 2)
                throw new JalteTia.Assistant.Mcp.ToolArgumentException(Localization.StringTable.rY());

            // Local function that reads the target point only when a branch asks for it, so
            // removal and convert-to-line work without a point. Its error message starts with the
            // operation name.
            JalteTia.Core.Geometry.Vector3d RequestedPoint()
            {
                if (!args.Has(Localization.StringTable.Sz()))
                    throw new JalteTia.Assistant.Mcp.ToolArgumentException(operation + Localization.StringTable.sA());
                return args.Point(Localization.StringTable.Sz());
            }

            // The transaction starts only after the cheap checks have passed. Every branch below
            // runs inside it, and so does the throw for an unknown operation.
            using (JalteTia.Core.Model.Editing.Transaction transaction = context.Document.StartTransaction(context.UndoName))
            {
                // Registered with the transaction before any branch changes the polyline.
                transaction.Modify(polyline);

                if (operation == Localization.StringTable.ry())
                {
                    JalteTia.Core.Geometry.Vector3d point = RequestedPoint();
                    // PolylineVertex is a struct with no identity of its own; the edited copy must be written back to its slot.
                    System.Collections.Generic.List<JalteTia.Core.Entities.PolylineVertex> vertices = polyline.Vertices;
                    int slot = index;
                    JalteTia.Core.Entities.PolylineVertex polylineVertex = polyline.Vertices[index];
                    // Only X and Y are taken from the requested point; Z is forced to 0.0. A
                    // request of (5, 7, 3) stores (5, 7, 0).
                    polylineVertex = polylineVertex with { Location = new JalteTia.Core.Geometry.Vector3d(point.X, point.Y, 0.0) };
                    vertices[slot] = polylineVertex;
                }
                else if (operation == Localization.StringTable.rZ())
                {
                    // Adding a vertex and taking the target point are handed to PolylineGrips
                    // together with the index.
                    JalteTia.Editor.Commands.PolylineGrips.AddVertex(polyline, index, RequestedPoint());
                }
                else if (operation == Localization.StringTable.rx())
                {
                    JalteTia.Editor.Commands.PolylineGrips.RemoveVertex(polyline, index);
                }
                else if (operation == Localization.StringTable.rU())
                {
                    // The grip index is Vertices.Count + index, so segment grips are numbered
                    // after the vertex grips: with 4 vertices, segment 1 is grip 5. No editor
                    // session is passed.
                    JalteTia.Core.Entities.Polyline stretched = (JalteTia.Core.Entities.Polyline)JalteTia.Editor.Commands.GripEdit.Stretched(polyline, polyline.Vertices.Count + index,
                        RequestedPoint(), (JalteTia.Editor.EditorSession)null);
                    // The stretched copy's vertices are copied into the existing list, so the
                    // object registered with Modify is the one that changes and keeps its handle.
                    polyline.Vertices.Clear();
                    polyline.Vertices.AddRange(stretched.Vertices);
                }
                else if (operation == Localization.StringTable.ru())
                {
                    // Arc-through also needs the requested point; convert-to-line below does not.
                    JalteTia.Editor.Commands.PolylineGrips.ArcThrough(polyline, index, RequestedPoint());
                }
                else if (operation == Localization.StringTable.rV())
                {
                    JalteTia.Editor.Commands.PolylineGrips.ConvertToLine(polyline, index);
                }
                else
                {
                    // An unrecognised operation is reported from inside the open transaction,
                    // before Commit.
                    throw new JalteTia.Assistant.Mcp.ToolArgumentException(Localization.StringTable.rz());
                }

                // Reached only when one of the six branches has completed without throwing.
                transaction.Commit();
            }

            System.Text.Json.Nodes.JsonObject result = new System.Text.Json.Nodes.JsonObject();
            // The summary combines the polyline handle, formatted through ToInvariantString, with
            // the operation name as it was sent.
            result[Localization.StringTable.GetString181()] = Localization.StringTable.SA() + Schemas.JsonExtensions.ToInvariantString(polyline.Handle) + Localization.StringTable.Sa() + operation + Localization.StringTable.kR();
            // Each vertex is reported as a two-element [x, y] array of rounded values. Z and any
            // other per-vertex data are left out.
            result[Localization.StringTable.lX()] = Schemas.JsonExtensions.SelectToJsonArray(polyline.Vertices, (JalteTia.Core.Entities.PolylineVertex vertex) => new System.Text.Json.Nodes.JsonArray(Schemas.JsonExtensions.RoundForJson(vertex.Location.X), Schemas.JsonExtensions.RoundForJson(vertex.Location.Y)));
            return System.Threading.Tasks.Task.FromResult<JalteTia.Assistant.Mcp.ToolOutcome>(JalteTia.Assistant.Mcp.ToolOutcome.Json(result));
        }

        /// <summary>
        /// Counts the ids submitted under the entity-list key in the raw JSON, not the entities
        /// that resolve. A missing or non-array value gives 0, so the summary text still builds.
        /// </summary>
        private static int CountEntities(JalteTia.Assistant.Mcp.ToolArgs args)
        {
            System.Text.Json.Nodes.JsonArray jsonArray = ((System.Text.Json.Nodes.JsonNode)args.Raw)[Localization.StringTable.GetString244()] as System.Text.Json.Nodes.JsonArray;
            if (jsonArray == null)
                return 0;
            return jsonArray.Count;
        }

        /// <summary>
        /// Shared path for the script-based tools. It refuses locked entities, takes a snapshot of
        /// the current space, runs the script on the given entities, maps the refused, over-limit
        /// and incomplete results to outcomes, and otherwise returns the summary plus the handles
        /// of any new entities.
        /// </summary>
        private static async System.Threading.Tasks.Task<JalteTia.Assistant.Mcp.ToolOutcome> RunEntityScriptAsync(JalteTia.Assistant.Mcp.ToolContext context, System.Collections.Generic.List<JalteTia.Core.Entities.Entity> entities, string script, string summary)
        {
            // Collects the handles of every entity whose layer is locked. Any one of them refuses
            // the whole call before the script runs.
            System.Collections.Generic.List<string> lockedHandles = entities.Where<JalteTia.Core.Entities.Entity>((System.Func<JalteTia.Core.Entities.Entity, bool>)(k => k.Layer.IsLocked)).Select<JalteTia.Core.Entities.Entity, string>((System.Func<JalteTia.Core.Entities.Entity, string>)(l => Schemas.JsonExtensions.ToInvariantString(l.Handle))).ToList<string>();

            if (lockedHandles.Count > 0)
            {
                // At most 20 handles are listed: if 25 entities are locked, the first 20 appear in
                // the message.
                throw new JalteTia.Assistant.Mcp.ToolArgumentException(Localization.StringTable.cBJ() + string.Join(Localization.StringTable.GetString205(), lockedHandles.Take<string>(20)) + Localization.StringTable.cBj());
            }

            // Snapshot of the current space taken before the script runs. Reference equality means
            // an entity counts as existing only if it is the same object, whatever Equals it
            // overrides.
            System.Collections.Generic.HashSet<object> existing = context.Document.CurrentSpace.Entities.ToHashSet<object>((System.Collections.Generic.IEqualityComparer<object>)System.Collections.Generic.ReferenceEqualityComparer.Instance);

            // ConfigureAwait(true) resumes on the captured context, which the document reads that
            // follow run on.
            ScriptRunResult cs = await ScriptTools.RunScriptAsync(context, script, (System.Collections.Generic.IReadOnlyList<JalteTia.Core.Entities.Entity>)entities, null)
                .ConfigureAwait(true);

            // A refusal is checked first and returned as a warning, carrying the guidance and
            // summary from the script result instead of this method's summary.
            if (cs.Refused != null)
            {
                return JalteTia.Assistant.Mcp.ToolOutcome.Warning(cs.Refused.Guidance, cs.Refused.Summary);
            }

            if (cs.OverLimit)
            {
                // The error quotes the current MaxEntitiesPerCall value from the context limits.
                return JalteTia.Assistant.Mcp.ToolOutcome.Error(Localization.StringTable.cBK() + context.Limits.MaxEntitiesPerCall + Localization.StringTable.cBk());
            }

            if (cs.Incomplete)
            {
                // The error ends with the last 6 lines of the script transcript.
                return JalteTia.Assistant.Mcp.ToolOutcome.Error(Localization.StringTable.cBL() + ScriptTools.LastLines(cs.Transcript, 6));
            }

            // New entities are those in the current space now that were not in the snapshot.
            // Entities the script deleted do not appear in either list.
            System.Collections.Generic.List<JalteTia.Core.Entities.Entity> created = context.Document.CurrentSpace.Entities.Where<JalteTia.Core.Entities.Entity>((System.Func<JalteTia.Core.Entities.Entity, bool>)(e => !existing.Contains(e))).ToList<JalteTia.Core.Entities.Entity>();
            System.Text.Json.Nodes.JsonObject jsonObject = new System.Text.Json.Nodes.JsonObject
            {
                [Localization.StringTable.GetString181()] = summary
            };
            // The created-handles key is added only when at least one entity was created, so plain
            // transforms return just the summary.
            if (created.Count > 0)
            {
                jsonObject[Localization.StringTable.cBl()] = Schemas.JsonExtensions.SelectToJsonArray(created, (JalteTia.Core.Entities.Entity e) => Schemas.JsonExtensions.ToInvariantString(e.Handle));
            }

            return JalteTia.Assistant.Mcp.ToolOutcome.Json(jsonObject);
        }

        private static System.Threading.Tasks.Task<JalteTia.Assistant.Mcp.ToolOutcome> MoveEntities(JalteTia.Assistant.Mcp.ToolContext context)
        {
            // Entities are resolved with the per-call limit. Move then adds one formatted
            // displacement to the script.
            System.Collections.Generic.List<JalteTia.Core.Entities.Entity> list = context.Args.Entities(context.Document, Localization.StringTable.GetString244(), context.Limits.MaxEntitiesPerCall);
            JalteTia.Core.Geometry.Vector3d displacement = context.Args.Point(Localization.StringTable.SB());
            return RunEntityScriptAsync(context, list, Localization.StringTable.Sb() + ScriptTools.FormatVector(displacement), list.Count + Localization.StringTable.SC());
        }

        private static System.Threading.Tasks.Task<JalteTia.Assistant.Mcp.ToolOutcome> ArrayEntities(JalteTia.Assistant.Mcp.ToolContext context)
        {
            System.Collections.Generic.List<JalteTia.Core.Entities.Entity> list = context.Args.Entities(context.Document, Localization.StringTable.GetString244(), context.Limits.MaxEntitiesPerCall);
            JalteTia.Core.Geometry.Vector3d offset = context.Args.Point(Localization.StringTable.SB());
            // The copy count defaults to 1 when it is absent.
            int num = context.Args.Int(Localization.StringTable.GetString176(), 1);

            // The product is computed in long so that a huge count cannot overflow int. With a
            // limit of 1000 and 30 entities, 40 copies (1200) are refused and the message suggests
            // 1000 / 30 = 33. The inner Max(1, …) prevents division by zero for an empty list.
            if (num < 1 || (long)num * (long)list.Count > (long)context.Limits.MaxEntitiesPerCall)
                throw new JalteTia.Assistant.Mcp.ToolArgumentException(Localization.StringTable.Sc() + System.Math.Max(1, context.Limits.MaxEntitiesPerCall / System.Math.Max(1, list.Count)) + Localization.StringTable.SD());

            // One formatted vector per copy, offset × n for n = 1 to num, joined with newlines. An
            // offset of (2, 0) with 3 copies gives (2, 0), (4, 0) and (6, 0).
            string steps = string.Join('\n', System.Linq.Enumerable.Range(1, num).Select<int, string>(n => ScriptTools.FormatVector(offset * (double)n)));
            // The extra script text is added only when more than one copy is made.
            string offsetNote = (num > 1 ? Localization.StringTable.Sd() : string.Empty);

            // The summary counts the resulting copies, entities × copies: 30 entities with 3
            // copies report 90.
            return RunEntityScriptAsync(context, list, Localization.StringTable.SE() + offsetNote + Localization.StringTable.Se() + steps + Localization.StringTable.GetString194(), list.Count * num + Localization.StringTable.SF());
        }

        private static System.Threading.Tasks.Task<JalteTia.Assistant.Mcp.ToolOutcome> RotateEntities(JalteTia.Assistant.Mcp.ToolContext context)
        {
            System.Collections.Generic.List<JalteTia.Core.Entities.Entity> list = context.Args.Entities(context.Document, Localization.StringTable.GetString244(), context.Limits.MaxEntitiesPerCall);
            // The angle is passed to the script without any range check; FormatNumber formats it
            // for both the script and the summary.
            double num = context.Args.Double(Localization.StringTable.GetString258());
            return RunEntityScriptAsync(context, list, Localization.StringTable.Sf() + ScriptTools.FormatVector(context.Args.Point(Localization.StringTable.GetString250())) + Localization.StringTable.GetString194() + ScriptTools.FormatNumber(num), list.Count + Localization.StringTable.SG() + ScriptTools.FormatNumber(num) + Localization.StringTable.Sg());
        }

        private static System.Threading.Tasks.Task<JalteTia.Assistant.Mcp.ToolOutcome> ScaleEntities(JalteTia.Assistant.Mcp.ToolContext context)
        {
            System.Collections.Generic.List<JalteTia.Core.Entities.Entity> list = context.Args.Entities(context.Document, Localization.StringTable.GetString244(), context.Limits.MaxEntitiesPerCall);
            // The scale factor must be positive. Zero and negative factors are refused before any
            // script runs.
            double num = context.Args.Double(Localization.StringTable.GetString260());

            if (num <= 0.0)
                throw new JalteTia.Assistant.Mcp.ToolArgumentException(Localization.StringTable.SH());

            return RunEntityScriptAsync(context, list, Localization.StringTable.Sh() + ScriptTools.FormatVector(context.Args.Point(Localization.StringTable.GetString250())) + Localization.StringTable.GetString194() + ScriptTools.FormatNumber(num), list.Count + Localization.StringTable.SI() + ScriptTools.FormatNumber(num) + Localization.StringTable.GetString165());
        }

        private static System.Threading.Tasks.Task<JalteTia.Assistant.Mcp.ToolOutcome> MirrorEntities(JalteTia.Assistant.Mcp.ToolContext context)
        {
            System.Collections.Generic.List<JalteTia.Core.Entities.Entity> list = context.Args.Entities(context.Document, Localization.StringTable.GetString244(), context.Limits.MaxEntitiesPerCall);
            JalteTia.Core.Geometry.Vector3d first = context.Args.Point(Localization.StringTable.Si());
            JalteTia.Core.Geometry.Vector3d second = context.Args.Point(Localization.StringTable.SJ());
            // The mirror axis runs from the first point to the second.
            JalteTia.Core.Geometry.Vector3d axis = second - first;

            // Points closer together than 1e-12 give no usable axis and are refused.
            if (axis.Length < 1e-12)
                throw new JalteTia.Assistant.Mcp.ToolArgumentException(Localization.StringTable.Sj());

            // The copy flag defaults to false and selects one of two script endings.
            bool copy = context.Args.Bool(Localization.StringTable.SK(), false);

            return RunEntityScriptAsync(context, list, Localization.StringTable.Sk() + ScriptTools.FormatVector(first) + Localization.StringTable.GetString194() + ScriptTools.FormatVector(second) + Localization.StringTable.GetString194() + (copy
                ? Localization.StringTable.Sl()
                : Localization.StringTable.SL()), list.Count + Localization.StringTable.SM());
        }

        private static System.Threading.Tasks.Task<JalteTia.Assistant.Mcp.ToolOutcome> ApplySelectionCommand(JalteTia.Assistant.Mcp.ToolContext context)
        {
            System.Collections.Generic.List<JalteTia.Core.Entities.Entity> list = context.Args.Entities(context.Document, Localization.StringTable.GetString244(), context.Limits.MaxEntitiesPerCall);
            // Groups entities by runtime class name and layer name for the summary text. Two
            // entities of one class on one layer plus one on another layer give two group entries,
            // each starting with its count.
            string groups = string.Join(Localization.StringTable.GetString205(), list.GroupBy<JalteTia.Core.Entities.Entity, (string Kind, string Layer)>((System.Func<JalteTia.Core.Entities.Entity, (string Kind, string Layer)>)(e => (e.GetType().Name, e.Layer.Name))).Select<System.Linq.IGrouping<(string Kind, string Layer), JalteTia.Core.Entities.Entity>, string>((System.Func<System.Linq.IGrouping<(string Kind, string Layer), JalteTia.Core.Entities.Entity>, string>)(group => group.Count() + Localization.StringTable.GetString170() + group.Key.Kind + Localization.StringTable.aAP() + group.Key.Layer)));
            // The script is a fixed string-table entry. Only the summary depends on the entities.
            return RunEntityScriptAsync(context, list, Localization.StringTable.Sm(), list.Count + Localization.StringTable.SN() + groups + Localization.StringTable.GetString165());
        }

        /// <summary>
        /// Sets properties on a list of entities directly, without a script, inside one
        /// transaction. At least one of the four property arguments must be present, and a
        /// line-type scale, if given, must be positive.
        /// </summary>
        private static System.Threading.Tasks.Task<JalteTia.Assistant.Mcp.ToolOutcome> SetEntityProperties(JalteTia.Assistant.Mcp.ToolContext context)
        {
            JalteTia.Assistant.Mcp.ToolArgs args = context.Args;
            System.Collections.Generic.List<JalteTia.Core.Entities.Entity> list = args.Entities(context.Document, Localization.StringTable.GetString244(), context.Limits.MaxEntitiesPerCall);

            if (!args.Has(Localization.StringTable.GetString238()) && !args.Has(Localization.StringTable.GetString240()) && !args.Has(Localization.StringTable.GetString242()) && !args.Has(Localization.StringTable.Sn()))
                throw new JalteTia.Assistant.Mcp.ToolArgumentException(Localization.StringTable.SO());

            // Null when the argument is absent, so the check and assignment below are skipped.
            double? num = args.OptionalDouble(Localization.StringTable.Sn());

            if (num.HasValue && num.GetValueOrDefault() <= 0.0)
                throw new JalteTia.Assistant.Mcp.ToolArgumentException(Localization.StringTable.So());

            using (JalteTia.Core.Model.Editing.Transaction transaction = context.Document.StartTransaction(context.UndoName))
            {
                foreach (JalteTia.Core.Entities.Entity entity in list)
                {
                    // Each entity is registered with the transaction before
                    // ToolCatalog3.ApplyEntityProperties edits it.
                    transaction.Modify(entity);
                    ToolCatalog3.ApplyEntityProperties(context, transaction, entity);

                    if (num.HasValue)
                    {
                        double valueOrDefault = num.GetValueOrDefault();
                        // The line-type scale is assigned after ApplyEntityProperties, so this
                        // value is the one the entity keeps.
                        entity.LineTypeScale = valueOrDefault;
                    }
                }

                transaction.Commit();
            }

            System.Text.Json.Nodes.JsonObject result = new System.Text.Json.Nodes.JsonObject();
            // The count reported is the number of resolved entities.
            result[Localization.StringTable.GetString181()] = Localization.StringTable.SP() + list.Count + Localization.StringTable.Sp();
            return System.Threading.Tasks.Task.FromResult<JalteTia.Assistant.Mcp.ToolOutcome>(JalteTia.Assistant.Mcp.ToolOutcome.Json(result));
        }

        /// <summary>
        /// Resolves the single id argument by wrapping it in a one-element array under the
        /// entity-list key and calling Entities with a limit of 1. EditText and
        /// UpdateBlockAttributes use it.
        /// </summary>
        private static JalteTia.Core.Entities.Entity ResolveSingleEntity(JalteTia.Assistant.Mcp.ToolContext context)
        {
            System.Text.Json.Nodes.JsonObject j = new System.Text.Json.Nodes.JsonObject();
            j[Localization.StringTable.GetString244()] = new System.Text.Json.Nodes.JsonArray(context.Args.String(Localization.StringTable.GetString1046()));
            return new JalteTia.Assistant.Mcp.ToolArgs(j).Entities(context.Document, Localization.StringTable.GetString244(), 1)[0];
        }

        private static System.Threading.Tasks.Task<JalteTia.Assistant.Mcp.ToolOutcome> EditText(JalteTia.Assistant.Mcp.ToolContext context)
        {
            // Changes the content of one Text, MText or Dimension entity. The height is checked
            // and a locked layer refused before the transaction starts.
            JalteTia.Core.Entities.Entity entity = ResolveSingleEntity(context);
            string newText = context.Args.String(Localization.StringTable.GetString228());
            double? height = context.Args.OptionalDouble(Localization.StringTable.GetString230());

            if (height.HasValue && height.GetValueOrDefault() <= 0.0)
                throw new JalteTia.Assistant.Mcp.ToolArgumentException(Localization.StringTable.SQ());

            if (entity.Layer.IsLocked)
                throw new JalteTia.Assistant.Mcp.ToolArgumentException(Localization.StringTable.Sq());

            using (JalteTia.Core.Model.Editing.Transaction transaction = context.Document.StartTransaction(context.UndoName))
            {
                transaction.Modify(entity);

                switch (entity)
                {
                    // The guarded Text case must stay above the unguarded one; otherwise text
                    // containing a newline would be stored in a single-line Text.
                    case JalteTia.Core.Entities.Text text when newText.Contains('\n', System.StringComparison.Ordinal):
                        throw new JalteTia.Assistant.Mcp.ToolArgumentException(Localization.StringTable.SR());

                    case JalteTia.Core.Entities.Text text:
                        text.Value = newText;
                        // A null height keeps the current height.
                        text.Height = height ?? text.Height;
                        // Once the value and height have changed, the insert point is recomputed
                        // from the alignment with the session's text measurer.
                        text.UpdateInsertPointFromAlignment(context.Session(new JalteTia.Editor.Scripting.ScriptEditorUi()).TextMeasurer);
                        break;

                    case JalteTia.Core.Entities.MText mtext:
                        // Two chained replacements: first one string-table sequence is replaced
                        // with a second, then every occurrence of that second sequence with a
                        // third. The order matters because the second pass also rewrites what the
                        // first pass produced.
                        mtext.Value = newText.Replace(Localization.StringTable.Ob(), Localization.StringTable.GetString194()).Replace(Localization.StringTable.GetString194(), Localization.StringTable.Oh());
                        mtext.Height = height ?? mtext.Height;
                        break;

                    case JalteTia.Core.Entities.Dimension dimension:
                        dimension.TextOverride = newText;
                        // Dimensions take the text as an override and are marked stale. Height is
                        // ignored for dimensions.
                        dimension.IsBlockStale = true;
                        break;

                    default:
                        // Any other entity type is refused with its handle and DXF name, inside
                        // the transaction and before Commit.
                        throw new JalteTia.Assistant.Mcp.ToolArgumentException(Localization.StringTable.Sr() + Schemas.JsonExtensions.ToInvariantString(entity.Handle) + Localization.StringTable.GetString1043() + entity.DxfName + Localization.StringTable.SS());
                }

                if (entity is JalteTia.Core.Entities.Dimension dimension1)
                {
                    // Regeneration is passed the open transaction and runs before Commit, so it is
                    // part of the same undo step.
                    JalteTia.Editor.Commands.DimensionTools.Regenerate(context.Session(new JalteTia.Editor.Scripting.ScriptEditorUi()), dimension1, transaction);
                }

                transaction.Commit();
            }

            return System.Threading.Tasks.Task.FromResult<JalteTia.Assistant.Mcp.ToolOutcome>(JalteTia.Assistant.Mcp.ToolOutcome.Json(new System.Text.Json.Nodes.JsonObject()
            {
                [Localization.StringTable.GetString181()] = Localization.StringTable.Ss()
            }));
        }

        /// <summary>
        /// Reports spelling issues without changing the document. If no dictionary is loaded, it
        /// returns an object with a single key and scans nothing.
        /// </summary>
        private static async System.Threading.Tasks.Task<JalteTia.Assistant.Mcp.ToolOutcome> CheckSpelling(JalteTia.Assistant.Mcp.ToolContext context)
        {
            JalteTia.Editor.Spelling.SpellChecker spellChecker = await context.Session(new JalteTia.Editor.Scripting.ScriptEditorUi()).Spelling.LoadAsync();

            if (!spellChecker.HasDictionary)
            {
                return JalteTia.Assistant.Mcp.ToolOutcome.Json(new System.Text.Json.Nodes.JsonObject
                {
                    [Localization.StringTable.GetString201()] = Localization.StringTable.caj()
                });
            }

            // Given ids are resolved with no practical limit (int.MaxValue). Without ids, every
            // entity in the current space that EditorSession.IsSelectable accepts is scanned.
            System.Collections.Generic.List<JalteTia.Core.Entities.Entity> entities =
                context.Args.Has(Localization.StringTable.GetString244())
                    ? context.Args.Entities(context.Document, Localization.StringTable.GetString244(), int.MaxValue)
                    : context.Document.CurrentSpace.Entities.Where<JalteTia.Core.Entities.Entity>(
                        (System.Func<JalteTia.Core.Entities.Entity, bool>)JalteTia.Editor.EditorSession.IsSelectable).ToList<JalteTia.Core.Entities.Entity>();

            System.Collections.Generic.List<JalteTia.Editor.Spelling.SpellingIssue> issues = JalteTia.Editor.Spelling.SpellingScan.Find(spellChecker, (System.Collections.Generic.IEnumerable<JalteTia.Core.Entities.Entity>)entities);
            System.Text.Json.Nodes.JsonArray issueArray = new System.Text.Json.Nodes.JsonArray();

            // At most 100 issues are listed, each with up to 5 suggestions. The count key below
            // reports the full total, so 250 issues give a count of 250 and an array of 100.
            foreach (JalteTia.Editor.Spelling.SpellingIssue issue in issues.Take<JalteTia.Editor.Spelling.SpellingIssue>(100))
            {
                System.Text.Json.Nodes.JsonObject item = new System.Text.Json.Nodes.JsonObject
                {
                    [Localization.StringTable.GetString1046()] = Schemas.JsonExtensions.ToInvariantString(issue.Owner.Handle),
                    [Localization.StringTable.caK()] = issue.Word,
                    [Localization.StringTable.QN()] = new System.Text.Json.Nodes.JsonArray(spellChecker.Suggest(issue.Word, 5).Select(value => (System.Text.Json.Nodes.JsonNode)value).ToArray())
                };

                // An extra key holding the tag is added only when the misspelled text belongs to
                // an AttributeReference.
                if (issue.Text is JalteTia.Core.Entities.AttributeReference attributeReference)
                {
                    item[Localization.StringTable.mM()] = attributeReference.Tag;
                }

                issueArray.Add((System.Text.Json.Nodes.JsonNode)item);
            }

            return JalteTia.Assistant.Mcp.ToolOutcome.Json(new System.Text.Json.Nodes.JsonObject
            {
                [Localization.StringTable.TK()] = issues.Count,
                [Localization.StringTable.cak()] = issueArray
            });
        }

        /// <summary>
        /// Sets attribute values on one block Insert from a tag-to-value object, in one
        /// transaction. Unknown tags are reported, and the call fails only when none of the given
        /// tags match.
        /// </summary>
        private static System.Threading.Tasks.Task<JalteTia.Assistant.Mcp.ToolOutcome> UpdateBlockAttributes(JalteTia.Assistant.Mcp.ToolContext context)
        {
            JalteTia.Core.Entities.Entity entity = ResolveSingleEntity(context);

            if (entity is not JalteTia.Core.Entities.Insert insert)
                throw new JalteTia.Assistant.Mcp.ToolArgumentException(Localization.StringTable.ST());

            // A missing value, a value that is not an object, and an empty object are all refused.
            if (context.Args.Required(Localization.StringTable.le()) is not System.Text.Json.Nodes.JsonObject values || values.Count == 0)
                throw new JalteTia.Assistant.Mcp.ToolArgumentException(Localization.StringTable.St());

            JalteTia.Core.Text.ITextMeasurer measurer = context.Session(new JalteTia.Editor.Scripting.ScriptEditorUi()).TextMeasurer;

            using JalteTia.Core.Model.Editing.Transaction transaction = context.Document.StartTransaction(context.UndoName);
            // The transaction is a using declaration, so it stays in scope until the method
            // returns, including the NoticesOf call after Commit.
            transaction.Modify((JalteTia.Core.Entities.Entity)insert);
            System.Collections.Generic.List<string> list = new System.Collections.Generic.List<string>();

            foreach ((string key, System.Text.Json.Nodes.JsonNode value) in values)
            {
                // Tags are compared case-insensitively, and when an insert has duplicate tags the
                // first match wins.
                JalteTia.Core.Entities.AttributeReference attributeReference = insert.Attributes.FirstOrDefault<JalteTia.Core.Entities.AttributeReference>((System.Func<JalteTia.Core.Entities.AttributeReference, bool>)(attribute => string.Equals(attribute.Tag, key, System.StringComparison.OrdinalIgnoreCase)));

                if (attributeReference == null)
                    list.Add(key);
                else
                {
                    System.Text.Json.Nodes.JsonNode jn = value;
                    System.Text.Json.Nodes.JsonValue jsonValue = jn as System.Text.Json.Nodes.JsonValue;
                    string text4;
                    // String values are used as-is. Other JSON values are stored as their JSON
                    // text, so 12 becomes "12" and true becomes "true"; a null node becomes an
                    // empty string.
                    string newValue = (jsonValue != null && jsonValue.TryGetValue<string>(out text4)
                        ? text4
                        : jn?.ToJsonString((System.Text.Json.JsonSerializerOptions)null) ?? string.Empty);
                    attributeReference.Value = newValue;
                    // Each changed attribute is realigned with the session measurer.
                    attributeReference.UpdateInsertPointFromAlignment(measurer);
                }
            }

            // When every key is unmatched, the call throws before Commit. With 3 keys and 1
            // unknown, the call commits and the unknown tag is listed in the result instead.
            if (list.Count == values.Count) throw new JalteTia.Assistant.Mcp.ToolArgumentException(Localization.StringTable.SU() + string.Join(Localization.StringTable.GetString205(), list) + Localization.StringTable.GetString165());

            transaction.Commit();

            System.Text.Json.Nodes.JsonObject result = new System.Text.Json.Nodes.JsonObject
            {
                [Localization.StringTable.GetString181()] = Localization.StringTable.Su()
            };

            if (list.Count > 0)
            {
                // Partial matches add a key listing the unmatched tags in the order they were
                // given.
                result[Localization.StringTable.GetString200()] = Localization.StringTable.lh() + string.Join(Localization.StringTable.GetString205(), list) + Localization.StringTable.GetString165();
            }

            // Notices are read from the committed transaction. The key is added only when there is
            // at least one.
            System.Collections.Generic.IReadOnlyList<string> source = JalteTia.Assistant.Engineering.LinkedTexts.NoticesOf(transaction);

            if (source != null && source.Count > 0)
            {
                result[Localization.StringTable.lI()] = new System.Text.Json.Nodes.JsonArray(
                    source
                        .Select(notice => (System.Text.Json.Nodes.JsonNode)notice)
                        .ToArray());
            }

            return System.Threading.Tasks.Task.FromResult<JalteTia.Assistant.Mcp.ToolOutcome>(JalteTia.Assistant.Mcp.ToolOutcome.Json(result));
        }

        /// <summary>
        /// Creates or updates a layer's color, line type and on, frozen and locked states as one
        /// undoable step, and can also make the layer current.
        /// </summary>
        private static System.Threading.Tasks.Task<JalteTia.Assistant.Mcp.ToolOutcome> UpdateLayer(JalteTia.Assistant.Mcp.ToolContext context)
        {
            JalteTia.Assistant.Mcp.ToolArgs args = context.Args;
            JalteTia.Core.Model.Document document = context.Document;

            using (JalteTia.Core.Model.Editing.Transaction transaction = document.StartTransaction(context.UndoName))
            {
                // Records whether the trimmed name was missing from the layer table before
                // ToolCatalog3.ResolveLayer ran. It only chooses between the two summary texts.
                bool flag = document.Layers[args.String(Localization.StringTable.GetString246())!.Trim()] == null;
                JalteTia.Core.Model.Layer layer = ToolCatalog3.ResolveLayer(context, transaction, args.String(Localization.StringTable.GetString246())!);
                (JalteTia.Core.Colors.CadColor Color, string LineType, bool IsOn, bool IsFrozen, bool IsLocked) original = (layer.Color, layer.LineTypeName, layer.IsOn, layer.IsFrozen, layer.IsLocked);

                JalteTia.Core.Colors.CadColor color;
                string colorText = args.OptionalString(Localization.StringTable.GetString240());

                // An absent color keeps the layer's current color, which is then subject to the
                // same ByLayer and ByBlock check.
                if (colorText != null)
                    color = JalteTia.Assistant.Mcp.ToolArgs.ParseColor(colorText);
                else
                    color = layer.Color;

                // A layer cannot take a ByLayer or ByBlock color, whether that color was requested
                // or already set.
                if (color.IsByLayer || color.IsByBlock)
                    throw new JalteTia.Assistant.Mcp.ToolArgumentException(Localization.StringTable.SV());

                string lineType;
                string lineTypeText = args.OptionalString(Localization.StringTable.GetString242());

                // A requested line type goes through DrawingToolSet.EnsureLineType with the open
                // transaction. Otherwise the layer's current line type name is kept and checked
                // below.
                if (lineTypeText != null)
                    lineType = DrawingToolSet.EnsureLineType(context, transaction, lineTypeText);
                else
                    lineType = layer.LineTypeName;

                if (JalteTia.Core.Model.LineType.IsByLayer(lineType) || JalteTia.Core.Model.LineType.IsByBlock(lineType))
                    throw new JalteTia.Assistant.Mcp.ToolArgumentException(Localization.StringTable.Sv());

                // Frozen defaults to the layer's current state, so leaving an already frozen layer
                // frozen still goes through the check below.
                bool isFrozen = args.Bool(Localization.StringTable.SW(), layer.IsFrozen);
                bool flag2 = args.Bool(Localization.StringTable.GetString283(), false);

                // A frozen layer cannot become current, and the current layer cannot be frozen.
                // Freezing the current layer, or freezing and setting current in one call, is
                // refused.
                if (isFrozen && (flag2 || layer == document.CurrentLayer))
                    throw new JalteTia.Assistant.Mcp.ToolArgumentException(Localization.StringTable.Sw());

                (JalteTia.Core.Colors.CadColor Color, string LineType, bool IsOn, bool IsFrozen, bool IsLocked) requested = (color, lineType, args.Bool(Localization.StringTable.SX(), layer.IsOn), isFrozen, args.Bool(Localization.StringTable.Sx(), layer.IsLocked));

                // Writes all five fields together. It is used for the forward change and for both
                // undo and redo closures, so they always restore a complete state.
                void ApplyState((JalteTia.Core.Colors.CadColor Color, string LineType, bool IsOn, bool IsFrozen, bool IsLocked) s)
                {
                    layer.Color = s.Color;
                    layer.LineTypeName = s.LineType;
                    layer.IsOn = s.IsOn;
                    layer.IsFrozen = s.IsFrozen;
                    layer.IsLocked = s.IsLocked;
                }

                ApplyState(requested);
                // The change is applied first, then recorded with closures that restore the
                // original or the requested state.
                transaction.Record(() => ApplyState(original), () => ApplyState(requested), true);
                transaction.Commit();

                // Making the layer current happens after Commit, so it is not part of the recorded
                // undo pair.
                if (flag2)
                {
                    document.SetCurrentLayer(layer);
                }

                // Returned inside the using block. The layer name comes from the resolved layer,
                // not from the raw argument.
                return System.Threading.Tasks.Task.FromResult<JalteTia.Assistant.Mcp.ToolOutcome>(JalteTia.Assistant.Mcp.ToolOutcome.Json(new System.Text.Json.Nodes.JsonObject()
                {
                    [Localization.StringTable.GetString181()] = (flag ? Localization.StringTable.SY() + layer.Name + Localization.StringTable.SZ() : Localization.StringTable.SY() + layer.Name + Localization.StringTable.Sy())
                }));
            }
        }
    }
}
