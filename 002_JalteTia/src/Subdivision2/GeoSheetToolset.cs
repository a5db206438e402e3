/*
 * Registers four assistant tools that plan, build, edit and inspect drawing sheets for the current
 * document, and implements their handlers. The sheet set-up tool and the plain edit path both end
 * in ApplySheetAsync. That method gets a plan either from a proposal chosen by id, built via
 * BuildProposalsAsync, or from the call's arguments overlaid on stored options by ReadOptions and
 * ParseDetailSpecs. Unless asked only to plan, it builds the sheet inside one editor transaction.
 * The precheck tool builds the same proposals without changing the document. The edit tool can
 * also apply text styles or run one named view action, each in its own transaction, and the
 * stamp-model tool reports the stamp settings as JSON.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Subdivision2 {
    internal static class GeoSheetToolset {
        /// <summary>
        /// Yields the four tool definitions lazily, in a fixed order. Each pairs name and
        /// description strings with a JSON schema in which every property is flagged false (so none
        /// is required), a read or write kind, the handler, and a function that renders the call's
        /// arguments as a short label.
        /// </summary>
        public static System.Collections.Generic.IEnumerable<JalteTia.Assistant.Mcp.ToolDefinition> Definitions() {
            // The set-up tool exposes 13 optional properties. Among them, cek() carries the
            // proposal id that ApplySheetAsync looks for, and ceU() is the flag that makes
            // ApplySheetAsync report a plan without touching the document.
            yield return new JalteTia.Assistant.Mcp.ToolDefinition(
                Localization.ToolStrings.ceR(),
                Localization.ToolStrings.cer(),
                Localization.ToolStrings.ceS(),
                global::Schemas.SchemaHelpers.BuildObject(
                [
                    (Localization.ToolStrings.tr(), global::Schemas.SchemaHelpers.ObjectProperty(Localization.ToolStrings.ces()), false),
                    (Localization.ToolStrings.Xn(), global::Schemas.SchemaHelpers.BooleanProperty(Localization.ToolStrings.os()), false),
                    (Localization.ToolStrings.CO(), global::Schemas.SchemaHelpers.NumberProperty(Localization.ToolStrings.ceT()), false),
                    (Localization.ToolStrings.CM(), global::Schemas.SchemaHelpers.StringProperty(Localization.ToolStrings.TD()), false),
                    (Localization.ToolStrings.CL(), global::Schemas.SchemaHelpers.StringProperty(Localization.ToolStrings.TD()), false),
                    (Localization.ToolStrings.lw(), global::Schemas.SchemaHelpers.ObjectProperty(Localization.ToolStrings.os()), false),
                    (Localization.ToolStrings.XO(), global::Schemas.SchemaHelpers.ObjectProperty(Localization.ToolStrings.os()), false),
                    (Localization.ToolStrings.cek(), global::Schemas.SchemaHelpers.ObjectProperty(Localization.ToolStrings.cet()), false),
                    (Localization.ToolStrings.Xo(), global::Schemas.SchemaHelpers.BooleanProperty(Localization.ToolStrings.os()), false),
                    (Localization.ToolStrings.XP(), global::Schemas.SchemaHelpers.BooleanProperty(Localization.ToolStrings.os()), false),
                    (Localization.ToolStrings.Xp(), global::Schemas.SchemaHelpers.BooleanProperty(Localization.ToolStrings.os()), false),
                    (Localization.ToolStrings.XQ(), global::Schemas.SchemaHelpers.BooleanProperty(Localization.ToolStrings.os()), false),
                    (Localization.ToolStrings.ceU(), global::Schemas.SchemaHelpers.BooleanProperty(Localization.ToolStrings.ceu()), false)
                ]),
                JalteTia.Assistant.Mcp.ToolKind.Write,
                SetUpSheet,
                DescribeSheetArgs)
            {
                // The first three tools share the 180-second ToolTimeout, because proposal
                // building and sheet building can take long.
                Timeout = ToolTimeout
            };
            // The precheck tool takes no arguments and is a read tool; its argument describer
            // ignores the arguments and returns the same string used as the tool's description.
            yield return new JalteTia.Assistant.Mcp.ToolDefinition(
                Localization.ToolStrings.ceV(),
                Localization.ToolStrings.ceL(),
                Localization.ToolStrings.cev(),
                global::Schemas.SchemaHelpers.BuildObject([]),
                JalteTia.Assistant.Mcp.ToolKind.Read,
                PrecheckAsync,
                _ => Localization.ToolStrings.ceL())
            {
                Timeout = ToolTimeout
            };
            // The edit tool's 12 properties include Xm (detail specs), XN (property info), Xv
            // (view action) and XV (text style), which only this schema lists. It omits the custom
            // size, gleba list, proposal id and plan-only properties of the set-up tool.
            yield return new JalteTia.Assistant.Mcp.ToolDefinition(
                Localization.ToolStrings.GR(),
                Localization.ToolStrings.ceW(),
                Localization.ToolStrings.cew(),
                global::Schemas.SchemaHelpers.BuildObject(
                [
                    (Localization.ToolStrings.tr(), global::Schemas.SchemaHelpers.ObjectProperty(Localization.ToolStrings.os()), false),
                    (Localization.ToolStrings.Xn(), global::Schemas.SchemaHelpers.BooleanProperty(Localization.ToolStrings.os()), false),
                    (Localization.ToolStrings.CO(), global::Schemas.SchemaHelpers.NumberProperty(Localization.ToolStrings.os()), false),
                    (Localization.ToolStrings.XO(), global::Schemas.SchemaHelpers.ObjectProperty(Localization.ToolStrings.os()), false),
                    (Localization.ToolStrings.Xo(), global::Schemas.SchemaHelpers.BooleanProperty(Localization.ToolStrings.os()), false),
                    (Localization.ToolStrings.XP(), global::Schemas.SchemaHelpers.BooleanProperty(Localization.ToolStrings.os()), false),
                    (Localization.ToolStrings.Xp(), global::Schemas.SchemaHelpers.BooleanProperty(Localization.ToolStrings.os()), false),
                    (Localization.ToolStrings.XQ(), global::Schemas.SchemaHelpers.BooleanProperty(Localization.ToolStrings.os()), false),
                    (Localization.ToolStrings.Xm(), global::Schemas.SchemaHelpers.ObjectProperty(Localization.ToolStrings.ceX()), false),
                    (Localization.ToolStrings.Xv(), global::Schemas.SchemaHelpers.ObjectProperty(Localization.ToolStrings.cex()), false),
                    (Localization.ToolStrings.XV(), global::Schemas.SchemaHelpers.ObjectProperty(Localization.ToolStrings.ceY()), false),
                    (Localization.ToolStrings.XN(), global::Schemas.SchemaHelpers.ObjectProperty(Localization.ToolStrings.cey()), false)
                ]),
                JalteTia.Assistant.Mcp.ToolKind.Write,
                EditSheet,
                DescribeStyleArgs)
            {
                Timeout = ToolTimeout
            };
            // The stamp-model tool sets no Timeout, so it keeps whatever default ToolDefinition
            // carries.
            yield return new JalteTia.Assistant.Mcp.ToolDefinition(
                Localization.ToolStrings.ceZ(),
                Localization.ToolStrings.cez(),
                Localization.ToolStrings.cFA(),
                global::Schemas.SchemaHelpers.BuildObject([]),
                JalteTia.Assistant.Mcp.ToolKind.Read,
                ListStampModels,
                _ => Localization.ToolStrings.ceM());
        }

        /// <summary>
        /// Gathers the stamp settings into one JSON object: the available models, the selected
        /// model id, the model in use on the sheet, the sheet's stamp name and any unfilled stamp
        /// fields. The work is synchronous and is returned through Task.FromResult.
        /// </summary>
        private static System.Threading.Tasks.Task<JalteTia.Assistant.Mcp.ToolOutcome> ListStampModels(JalteTia.Assistant.Mcp.ToolContext context) {
            var document = context.Document;
            // When GeoPerimeter.Read finds nothing, stampModel is null. The selected id then falls
            // back to GeoStampModels.UserDefault, and Available and Find are passed null.
            var stampModel = JalteTia.Assistant.Engineering.GeoPerimeter.Read(document)?.Settings.StampModel;
            var result = new System.Text.Json.Nodes.JsonObject
            {
                [Localization.ToolStrings.KF()] = new System.Text.Json.Nodes.JsonArray(JalteTia.Assistant.Engineering.GeoStampModels.Available(stampModel).Select(StampModelJson).ToArray()),
                [Localization.ToolStrings.Ke()] = stampModel?.Id ?? JalteTia.Assistant.Engineering.GeoStampModels.UserDefault,
                [Localization.ToolStrings.XJ()] = JalteTia.Assistant.Engineering.GeoSheet.StampModelOf(document)?.Id,
                [Localization.ToolStrings.Xj()] = JalteTia.Assistant.Engineering.GeoSheet.SheetStampOf(document) is {} sheetStamp
                    ? JalteTia.Assistant.Engineering.GeoStampModels.Find(sheetStamp, stampModel)?.Name ?? sheetStamp : null,
                [Localization.ToolStrings.XK()] = StampMissingJson(document)
            };
            // The sheet stamp entry resolves through Find to a model Name when one matches. An
            // unmatched stamp is shown as its raw value, and a document with no sheet stamp gets
            // null.
            return Task.FromResult(JalteTia.Assistant.Mcp.ToolOutcome.Json(result));
        }

        /// <summary>
        /// Returns null rather than an empty array when StampMissing reports no entries or returns
        /// null, so the JSON key reads null when nothing is missing. ApplySheetAsync reuses this
        /// after a build.
        /// </summary>
        private static System.Text.Json.Nodes.JsonArray? StampMissingJson(JalteTia.Core.Model.Document document)
            => JalteTia.Assistant.Engineering.GeoSheet.StampMissing(document) is {Count: > 0} i
                ? new System.Text.Json.Nodes.JsonArray(i.Select(MissingJson).ToArray())
                : null;

        /// <summary>
        /// Builds sheet options by overlaying the call's arguments on options; any argument that is
        /// absent or blank keeps the value in options.
        /// </summary>
        private static JalteTia.Assistant.Engineering.GeoSheetOptions ReadOptions(JalteTia.Assistant.Mcp.ToolContext context, JalteTia.Assistant.Engineering.GeoSheetOptions options) {
            // Every argument is read from context.Args; options is the base record that the
            // with-expression at the end copies.
            var args = context.Args;
            // The format argument is trimmed; an all-space value counts as absent and keeps
            // options.Format.
            var format = args.OptionalString(Localization.ToolStrings.tr())?.Trim() is {Length: > 0} formatArg ? formatArg : options.Format;
            // A format is accepted if it equals the Xk keyword (ignoring case), is a custom format
            // by GeoSheet.IsCustom, or names a known AbntSheet. Anything else throws with the
            // offending text placed between XL() and Xl().
            if (!string.Equals(format, Localization.ToolStrings.Xk(), StringComparison.OrdinalIgnoreCase)
                && !JalteTia.Assistant.Engineering.GeoSheet.IsCustom(format)
                && JalteTia.Core.Model.AbntSheet.Named(format) == null)
                throw new JalteTia.Assistant.Mcp.ToolArgumentException(Localization.ToolStrings.XL() + format + Localization.ToolStrings.Xl());
            // A missing scale keeps the options' scale; a present but unreadable value reads as 0, which passes
            // the check and is later reported as an auto-chosen scale.
            var scale = args.Has(Localization.ToolStrings.CO())
                ? args.Int(Localization.ToolStrings.CO(), 0)
                : options.Scale;
            // Only negative scales are rejected; zero is allowed through.
            if (scale < 0)
                throw new JalteTia.Assistant.Mcp.ToolArgumentException(Localization.ToolStrings.XM());
            // A blank list or one containing the none keyword gives null, which clears the gleba
            // selection; omitting the argument keeps the options' list.
            var glebas = args.OptionalString(Localization.ToolStrings.lw()) is {} glebaText
                ? (glebaText.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    is {Length: > 0} names && !names.Any(IsNoneKeyword)
                    ? names
                    : null)
                : options.Glebas;
            // A non-blank detail argument is parsed against the document's first sheet page, so it
            // edits the details already stored there rather than the ones in options.
            var details = args.OptionalString(Localization.ToolStrings.Xm())?.Trim() is {Length: > 0} detailText
                ? ParseDetailSpecs(context.Document, detailText)
                : options.Details;
            // Property info is applied to options before the with-expression, so the fields set there
            // still win over it.
            if (args.OptionalString(Localization.ToolStrings.XN())?.Trim() is {Length: > 0} propertyInfo)
                options = JalteTia.Assistant.Engineering.GeoPropertyInfo.Apply(options, propertyInfo);
            // Positions is always reset to null, so stored positions are dropped whenever options
            // are re-read from arguments. Each boolean is checked with Has first, so an explicit
            // false switches a flag off, while an absent one keeps the stored value. The custom
            // width and height keep the stored values when OptionalDouble yields null.
            return options with
            {
                Format = format,
                Landscape = args.Has(Localization.ToolStrings.Xn())
                    ? args.Bool(Localization.ToolStrings.Xn(), false)
                    : options.Landscape,
                Scale = scale,
                CustomWidth = args.OptionalDouble(Localization.ToolStrings.CM()) ?? options.CustomWidth,
                CustomHeight = args.OptionalDouble(Localization.ToolStrings.CL()) ?? options.CustomHeight,
                Glebas = glebas,
                StampModel = args.OptionalString(Localization.ToolStrings.XO())?.Trim() is {Length: > 0} stampModel ? stampModel : options.StampModel,
                Details = details,
                FoldMarks = args.Has(Localization.ToolStrings.Xo())
                    ? args.Bool(Localization.ToolStrings.Xo(), false)
                    : options.FoldMarks,
                GridReference = args.Has(Localization.ToolStrings.XP())
                    ? args.Bool(Localization.ToolStrings.XP(), false)
                    : options.GridReference,
                Monochrome = args.Has(Localization.ToolStrings.Xp())
                    ? args.Bool(Localization.ToolStrings.Xp(), false)
                    : options.Monochrome,
                LimitMarks = args.Has(Localization.ToolStrings.XQ())
                    ? args.Bool(Localization.ToolStrings.XQ(), false)
                    : options.LimitMarks,
                Positions = null
            };
        }

        internal static IReadOnlyList<JalteTia.Assistant.Engineering.GeoDetailSpec> ParseDetailSpecs(JalteTia.Core.Model.Document document, string specText) {
            // The Xk keyword is rejected as the whole detail text, with its own message.
            if (string.Equals(specText, Localization.ToolStrings.Xk(), StringComparison.OrdinalIgnoreCase))
                throw new JalteTia.Assistant.Mcp.ToolArgumentException(Localization.ToolStrings.Xq());
            // The Pm keyword returns an empty list, which ReadOptions stores as Details and so
            // clears every detail.
            if (string.Equals(specText, Localization.ToolStrings.Pm(), StringComparison.OrdinalIgnoreCase))
                return Array.Empty<JalteTia.Assistant.Engineering.GeoDetailSpec>();
            // With no sheet page, or when the page has no specs, parsing starts from an empty
            // list, and removals then fail.
            var specs = JalteTia.Assistant.Engineering.GeoSheet.Pages(document).FirstOrDefault() is {} page
                ? JalteTia.Assistant.Engineering.GeoSheetDetails.Specs(page.Record) ?? new List<JalteTia.Assistant.Engineering.GeoDetailSpec>()
                : new List<JalteTia.Assistant.Engineering.GeoDetailSpec>();
            var invariant = System.Globalization.CultureInfo.InvariantCulture;
            // Empty parts are dropped and each part is trimmed, so a trailing ';' is harmless.
            // Because of the trimming, a part that passes the equalsIndex check always has a
            // non-empty letter.
            foreach (var part in specText.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)) {
                if (part.StartsWith(Localization.ToolStrings.XR(), StringComparison.OrdinalIgnoreCase)) {
                    // The text from index 8 on, trimmed and upper-cased, is the letter to remove.
                    // New letters are stored upper-cased too, so a lower-case removal still
                    // matches them.
                    var removedLetter = part[8..].Trim().ToUpperInvariant();
                    // Removing a letter that is not present throws, naming the letter, instead of
                    // silently doing nothing.
                    if (specs.RemoveAll(spec => spec.Letter == removedLetter) == 0)
                        throw new JalteTia.Assistant.Mcp.ToolArgumentException(Localization.ToolStrings.Xr() + removedLetter + Localization.ToolStrings.be());
                    // A removal part never falls through to the box parsing below.
                    continue;
                }
                // A spec needs text before '=', so equalsIndex must be above zero; zero (leading '=')
                // or -1 (none) leaves value empty and fails the four-number check below.
                var equalsIndex = part.IndexOf('=');
                // Only text after the first '=' is the value, so a second '=' stays inside the
                // value and fails number parsing.
                var value = equalsIndex > 0 ? part[(equalsIndex + 1)..] : string.Empty;
                // The '@' is looked up in the value only, so an '@' in the letter part does not
                // count as a scale.
                var atIndex = value.IndexOf('@');
                var scale = 0;
                // The text after '@' is a scale denominator: two tokens are stripped before
                // parsing and it must be a positive integer. With no '@', scale stays 0, meaning no
                // scale was given.
                if (atIndex >= 0
                    && (!int.TryParse(value[(atIndex + 1)..].Replace(Localization.ToolStrings.lA(), string.Empty).Replace(Localization.ToolStrings.be(), string.Empty),
                            System.Globalization.NumberStyles.Integer,
                            invariant,
                            out scale)
                        || scale <= 0))
                    throw new JalteTia.Assistant.Mcp.ToolArgumentException(Localization.ToolStrings.XS() + part + Localization.ToolStrings.Xs());
                // Coordinates are the value before '@', or the whole value when there is no scale.
                var coords = atIndex >= 0 ? value[..atIndex] : value;
                // Empty entries are kept on purpose: 1,,2,3 gives an empty token that fails to
                // parse, and five numbers fail the count check.
                var numbers = coords.Split(',', StringSplitOptions.TrimEntries);
                // TryParse writes straight into corners by index, and Any forces the whole sequence, so
                // corners holds all four values only when every entry parsed.
                var corners = new double[4];
                string letter;
                // The checks short-circuit in order, so parsing only runs once there is an '=' and
                // exactly four tokens. A missing '=', a wrong count and an unreadable number all
                // give the same message quoting the part.
                if (equalsIndex <= 0
                    || numbers.Length != 4
                    || numbers.Select((text, index) => double.TryParse(text,
                            System.Globalization.NumberStyles.Float,
                            invariant,
                            out corners[index]))
                        .Any(parsed => !parsed))
                    throw new JalteTia.Assistant.Mcp.ToolArgumentException(Localization.ToolStrings.XT() + part + Localization.ToolStrings.Xt());
                // The letter is trimmed and upper-cased and may be longer than one character; for
                // example, ab gives AB.
                letter = part[..equalsIndex].Trim().ToUpperInvariant();
                // Min and max put the corners in order, so B=10,5,0,0 and B=0,0,10,5 give the same
                // box from (0,0) to (10,5).
                var box = new JalteTia.Core.Geometry.Rect2d(
                    Math.Min(corners[0], corners[2]),
                    Math.Min(corners[1], corners[3]),
                    Math.Max(corners[0], corners[2]),
                    Math.Max(corners[1], corners[3]));
                // Boxes whose Width or Height is not positive are refused. Repeated x or y values,
                // such as 0,0,0,5, are the case this catches.
                if (box.Width <= 0 || box.Height <= 0)
                    throw new JalteTia.Assistant.Mcp.ToolArgumentException(Localization.ToolStrings.XU() + part + Localization.ToolStrings.Xu());
                // Replacing by letter means the last part for a letter wins, and the replaced spec
                // moves to the end of the list.
                specs.RemoveAll(existing => existing.Letter == letter);
                specs.Add(new JalteTia.Assistant.Engineering.GeoDetailSpec(letter, box, scale));
            }
            // The returned list may be empty, for instance after removing the only stored letter.
            return specs;
        }

        /// <summary>
        /// Runs GeoSheetProposals.Build under the host's busy indicator, passing its progress
        /// reporter and cancellation token. A cancellation is turned into a ToolArgumentException
        /// so the caller sees an ordinary tool error. The absent dictionary is handed through
        /// unchanged: PrecheckAsync passes one and reads it afterwards, while ApplySheetAsync
        /// passes null.
        /// </summary>
        private static async System.Threading.Tasks.Task<IReadOnlyList<JalteTia.Assistant.Engineering.GeoSheetProposal>> BuildProposalsAsync(JalteTia.Assistant.Mcp.ToolContext context, JalteTia.Editor.EditorSession session, JalteTia.Assistant.Engineering.GeoSheetOptions start, IDictionary<string, string>? absent) {
            try {
                return await context.Host.BusyAsync(Localization.ToolStrings.ceQ(),
                    (progress, token) => JalteTia.Assistant.Engineering.GeoSheetProposals.Build(session, start, absent, progress, token));
            }
            catch (OperationCanceledException) {
                // Only OperationCanceledException is converted here; other failures from Build
                // propagate to the caller.
                throw new JalteTia.Assistant.Mcp.ToolArgumentException(Localization.ToolStrings.ceq());
            }
        }

        /// <summary>
        /// Makes no edits. It refuses documents with no glebas, builds proposals from the current
        /// sheet options and reports any problems found for the first proposal's plan. It also
        /// returns the recommended proposal, every proposal as JSON and the absent entries
        /// collected during building.
        /// </summary>
        private static async System.Threading.Tasks.Task<JalteTia.Assistant.Mcp.ToolOutcome> PrecheckAsync(JalteTia.Assistant.Mcp.ToolContext context) {
            var session = context.Session(new JalteTia.Editor.Scripting.ScriptEditorUi());
            // The gleba check comes before building, so an empty document fails fast with the
            // cFa() message.
            if (JalteTia.Assistant.Engineering.GeoGlebas.All(context.Document).Count == 0)
                throw new JalteTia.Assistant.Mcp.ToolArgumentException(Localization.ToolStrings.cFa());
            var absent = new Dictionary<string, string>();
            // GeoSheet.Current may yield null here; it is passed to the builder as the starting
            // options without a fallback.
            var proposals = await BuildProposalsAsync(context, session, JalteTia.Assistant.Engineering.GeoSheet.Current(context.Document), absent);
            var result = new System.Text.Json.Nodes.JsonObject
            {
                [Localization.ToolStrings.cFB()] = JalteTia.Assistant.Engineering.GeoSheetProposals.Precheck(session, proposals.FirstOrDefault()?.Plan) is {Count: > 0} problems
                    ? new System.Text.Json.Nodes.JsonArray(problems.Select(l => (System.Text.Json.Nodes.JsonNode?)l).ToArray())
                    : null,
                [Localization.ToolStrings.Pp()] = proposals.FirstOrDefault(m => m.Recommended)?.Id,
                [Localization.ToolStrings.nG()] = proposals.FirstOrDefault(m => m.Recommended)?.Reason,
                [Localization.ToolStrings.cFb()] = new System.Text.Json.Nodes.JsonArray(proposals.Select(m => JalteTia.Assistant.Engineering.GeoSheetProposals.ToJson(m)).ToArray()),
                [Localization.ToolStrings.cFC()] = absent.Count == 0
                    ? null
                    : new System.Text.Json.Nodes.JsonObject(new System.Collections.Generic.List<KeyValuePair<string, System.Text.Json.Nodes.JsonNode?>>(absent.Select(pair => KeyValuePair.Create<string, System.Text.Json.Nodes.JsonNode?>(pair.Key, pair.Value))))
            };
            return JalteTia.Assistant.Mcp.ToolOutcome.Json(result);
        }

        /// <summary>
        /// Uses the stored sheet options when present. Otherwise it builds a fresh record with the
        /// Xk format string, zeros and nulls, block defaults from the host's situation defaults
        /// (noting whether a maps client exists) and limit marks taken from the perimeter.
        /// ApplySheetAsync then overlays the call's arguments.
        /// </summary>
        private static System.Threading.Tasks.Task<JalteTia.Assistant.Mcp.ToolOutcome> SetUpSheet(JalteTia.Assistant.Mcp.ToolContext context) {
            var options = JalteTia.Assistant.Engineering.GeoSheet.Current(context.Document)
                ?? new JalteTia.Assistant.Engineering.GeoSheetOptions(Localization.ToolStrings.Xk(), null, 0, 0d, 0d, null, null)
                {
                    Blocks = new JalteTia.Assistant.Engineering.GeoBlockOptions().WithSituationDefaults(context.Host.SituationDefaults, context.Host.MapsClient != null),
                    LimitMarks = JalteTia.Assistant.Engineering.GeoPerimeter.LimitMarksOn(context.Document)
                };
            return ApplySheetAsync(context, options);
        }

        /// <summary>
        /// Shared by the set-up, precheck and edit tools.
        /// </summary>
        private static readonly TimeSpan ToolTimeout = TimeSpan.FromSeconds(180);

        /// <summary>
        /// Follows one of three paths. A non-empty style argument wins: it applies text styles and
        /// ignores every other argument. Otherwise stored sheet options are required. With no view
        /// action, the current options are re-applied through ApplySheetAsync; with one, the
        /// matching action runs and only its message is returned.
        /// </summary>
        private static System.Threading.Tasks.Task<JalteTia.Assistant.Mcp.ToolOutcome> EditSheet(JalteTia.Assistant.Mcp.ToolContext context) {
            var style = context.Args.OptionalString(Localization.ToolStrings.XV());
            if (style is {Length: > 0}) {
                JalteTia.Assistant.Engineering.GeoPerimeter.EnsureReactor();
                // The style path opens its own editor session; no transaction is started here, and
                // GeoTextStyles.Set receives the undo name.
                var styleSession = context.Session(new JalteTia.Editor.Scripting.ScriptEditorUi());
                IReadOnlyList<JalteTia.Assistant.Engineering.GeoTextSpec> specs;
                try {
                    specs = JalteTia.Assistant.Engineering.GeoTextStyles.Parse(
                        JalteTia.Assistant.Engineering.GeoTextStyles.Of(context.Document),
                        style);
                }
                catch (ArgumentException exn) {
                    throw new JalteTia.Assistant.Mcp.ToolArgumentException(exn.Message);
                }
                return Task.FromResult(JalteTia.Assistant.Mcp.ToolOutcome.Json(
                    new System.Text.Json.Nodes.JsonObject
                    {
                        [Localization.ToolStrings.bm()] = JalteTia.Assistant.Engineering.GeoTextStyles.Set(
                            styleSession, specs, context.UndoName)
                    }));
            }
            // This check runs before the view dispatch, so even view actions such as delete fail
            // with the wq() message when no sheet options are stored.
            var current = JalteTia.Assistant.Engineering.GeoSheet.Current(context.Document)
                ?? throw new JalteTia.Assistant.Mcp.ToolArgumentException(Localization.ToolStrings.wq());
            // The action name is trimmed and lower-cased, then compared ordinally against each
            // keyword.
            var view = context.Args.OptionalString(Localization.ToolStrings.Xv())?.Trim().ToLowerInvariant();
            if (view is not {Length: > 0})
                return ApplySheetAsync(context, current);
            JalteTia.Assistant.Engineering.GeoPerimeter.EnsureReactor();
            var session = context.Session(new JalteTia.Editor.Scripting.ScriptEditorUi());
            // Each arm yields a message string that is returned under the bm() key; an unknown
            // action throws the XY() error.
            var result = view switch {
                _ when view == Localization.ToolStrings.PS() => JalteTia.Assistant.Engineering.GeoSheet.SetViewLocked(session, true),
                _ when view == Localization.ToolStrings.Ps() => JalteTia.Assistant.Engineering.GeoSheet.SetViewLocked(session, false),
                _ when view == Localization.ToolStrings.XW() => JalteTia.Assistant.Engineering.GeoSheet.CenterView(session),
                _ when view == Localization.ToolStrings.Xw() => JalteTia.Assistant.Engineering.GeoSheet.FitView(session),
                _ when view == Localization.ToolStrings.bo() => RebuildSheet(context, session),
                _ when view == Localization.ToolStrings.Xx() => RearrangeSheet(context, session),
                _ when view == Localization.ToolStrings.XX() => TidySheet(context, session),
                _ when view == Localization.ToolStrings.oQ() => DeleteSheet(context, session),
                _ => throw new JalteTia.Assistant.Mcp.ToolArgumentException(Localization.ToolStrings.XY())
            };
            return Task.FromResult(JalteTia.Assistant.Mcp.ToolOutcome.Json(
                new System.Text.Json.Nodes.JsonObject {[Localization.ToolStrings.bm()] = result}));
        }

        /// <summary>
        /// Rebuilds inside one transaction and commits before composing the message. If Rebuild
        /// throws, Commit is skipped and the using statement still disposes the transaction. The
        /// message gives the plan summary, then either the listed items or the XZ() text when none
        /// are listed. Cleaned masks and removed leaders are added only when their counts are above
        /// zero.
        /// </summary>
        private static string RebuildSheet(JalteTia.Assistant.Mcp.ToolContext context, JalteTia.Editor.EditorSession session) {
            using var transaction = session.StartTransaction(context.UndoName);
            var (rebuilt, listed, cleanedMasks) = JalteTia.Assistant.Engineering.GeoSheet.Rebuild(session, transaction);
            transaction.Commit();
            return Localization.ToolStrings.Xy() + rebuilt.Plan.Summary + Localization.ToolStrings.be()
                 + (listed.Count > 0
                     ? Localization.ToolStrings.Xz() + string.Join(Localization.ToolStrings.by(), listed) + Localization.ToolStrings.be()
                     : Localization.ToolStrings.XZ())
                 + (cleanedMasks > 0
                     ? Localization.ToolStrings.bH() + JalteTia.Assistant.Engineering.GeoSheetMasks.CleanedText(cleanedMasks)
                     : string.Empty)
                 + (rebuilt.LeadersRemoved > 0
                     ? Localization.ToolStrings.bH() + JalteTia.Assistant.Engineering.LabelLeaders.CleanedText(rebuilt.LeadersRemoved)
                     : string.Empty);
        }

        /// <summary>
        /// Unlike rearrange and delete, tidying first checks that the document has sheet pages and
        /// reuses the wq() message when it has none.
        /// </summary>
        private static string TidySheet(JalteTia.Assistant.Mcp.ToolContext context, JalteTia.Editor.EditorSession session) {
            if (JalteTia.Assistant.Engineering.GeoSheet.Pages(context.Document).Count == 0)
                throw new JalteTia.Assistant.Mcp.ToolArgumentException(Localization.ToolStrings.wq());
            using var transaction = session.StartTransaction(context.UndoName);
            var summary = JalteTia.Assistant.Engineering.GeoSheet.Tidy(session, transaction);
            transaction.Commit();
            return summary;
        }

        /// <summary>
        /// Rearranges within one transaction and returns the summary text from GeoSheet.Rearrange;
        /// there is no page check here.
        /// </summary>
        private static string RearrangeSheet(JalteTia.Assistant.Mcp.ToolContext context, JalteTia.Editor.EditorSession session) {
            using var transaction = session.StartTransaction(context.UndoName);
            var summary = JalteTia.Assistant.Engineering.GeoSheet.Rearrange(session, transaction);
            transaction.Commit();
            return summary;
        }

        /// <summary>
        /// Reports the deleted items joined between xA() and kR(); an empty list yields the two
        /// strings back to back.
        /// </summary>
        private static string DeleteSheet(JalteTia.Assistant.Mcp.ToolContext context, JalteTia.Editor.EditorSession session) {
            using var transaction = session.StartTransaction(context.UndoName);
            var deleted = JalteTia.Assistant.Engineering.GeoSheet.Delete(session, transaction);
            transaction.Commit();
            return Localization.ToolStrings.xA() + string.Join(Localization.ToolStrings.by(), deleted) + Localization.ToolStrings.kR();
        }

        /// <summary>
        /// Gets a plan in one of two ways, optionally builds it in a single transaction, then
        /// reports the plan and build results as JSON. EnsureReactor and the session are set up
        /// before any plan is made.
        /// </summary>
        private static async System.Threading.Tasks.Task<JalteTia.Assistant.Mcp.ToolOutcome> ApplySheetAsync(JalteTia.Assistant.Mcp.ToolContext context, JalteTia.Assistant.Engineering.GeoSheetOptions options) {
            JalteTia.Assistant.Engineering.GeoPerimeter.EnsureReactor();
            var session = context.Session(new JalteTia.Editor.Scripting.ScriptEditorUi());
            JalteTia.Assistant.Engineering.GeoSheetProposal? chosen = null;
            IReadOnlyList<JalteTia.Assistant.Engineering.GeoSheetProposal> proposals = Array.Empty<JalteTia.Assistant.Engineering.GeoSheetProposal>();
            // When a proposal id is given, proposals are built from the incoming options, not from
            // ReadOptions. Format, scale and the other option arguments therefore have no effect
            // on that path.
            var proposalId = context.Args.OptionalString(Localization.ToolStrings.cek())?.Trim();
            if (proposalId is {Length: > 0}) {
                try {
                    proposals = await BuildProposalsAsync(context, session, options, null);
                } catch (Exception exn) when (exn is InvalidOperationException or ArgumentException) {
                    throw new JalteTia.Assistant.Mcp.ToolArgumentException(exn.Message);
                }
            }
            JalteTia.Assistant.Engineering.GeoSheetPlan plan;
            try {
                if (proposalId is {Length: > 0}) {
                    // An unknown id throws with the available proposal ids listed after cFD(), so
                    // the caller can retry with one of them.
                    chosen = JalteTia.Assistant.Engineering.GeoSheetProposals.Find(proposals, proposalId)
                        ?? throw new JalteTia.Assistant.Mcp.ToolArgumentException(
                            Localization.ToolStrings.cFc() + proposalId + Localization.ToolStrings.cFD() + string.Join(Localization.ToolStrings.by(), proposals.Select(x => x.Id)) + Localization.ToolStrings.be());
                    // Limit marks are the only argument allowed to override a chosen proposal,
                    // through a nested with on the plan and its options.
                    plan = context.Args.Has(Localization.ToolStrings.XQ())
                        ? chosen.Plan with {Options = chosen.Plan.Options with {LimitMarks = context.Args.Bool(Localization.ToolStrings.XQ(), false)}}
                        : chosen.Plan;
                } else {
                    // Without a proposal id, the arguments are overlaid by ReadOptions and planned
                    // directly; errors of the two caught types become tool argument errors.
                    plan = JalteTia.Assistant.Engineering.GeoSheet.Plan(session, ReadOptions(context, options));
                }
            } catch (Exception exn) when (exn is InvalidOperationException or ArgumentException) {
                throw new JalteTia.Assistant.Mcp.ToolArgumentException(exn.Message);
            }
            // These defaults stand for a plan-only run: no layouts, no situation text, no removed
            // stamps and no removed leaders.
            var layouts = Array.Empty<string>() as IReadOnlyList<string>;
            string? situation = null;
            var removedStamps = new List<string>();
            var leadersRemoved = 0;
            // The ceU() flag defaults to false, so the document is built unless it is set; when
            // set, the plan is only reported.
            if (!context.Args.Bool(Localization.ToolStrings.ceU(), false)) {
                (plan, situation) = await JalteTia.Assistant.Engineering.GeoSituationMap.PrepareAsync(context.Document, plan, context.Host.MapsClient);
                // Profile data, stamp removal and the build share one transaction under the call's
                // undo name; Commit runs only if all three succeed.
                using var transaction = session.StartTransaction(context.UndoName);
                JalteTia.Assistant.Engineering.GeoPropertyData.FillFromProfile(session, transaction, context.Host.ProfileDefaults);
                removedStamps = JalteTia.Assistant.Engineering.GeoSheet.RemoveExtraStamps(context.Document, transaction);
                var built = JalteTia.Assistant.Engineering.GeoSheet.Build(session, transaction, plan);
                layouts = built.Layouts;
                leadersRemoved = built.LeadersRemoved;
                transaction.Commit();
            }
            // The cFd() entry joins the aBN() and LZ() keys for an automatic format and a zero
            // scale, and is null when neither applies. Limit marks are summed over all glebas only
            // when enabled. In a plan-only run, the layouts and missing-stamp entries are null
            // rather than empty. The chosen proposal and the summaries of the other proposals
            // appear only when a proposal id was used, and a recommended choice also carries its
            // reason.
            var result = new System.Text.Json.Nodes.JsonObject
            {
                [Localization.ToolStrings.aBN()] = plan.Format.Describe(plan.Landscape),
                [Localization.ToolStrings.LZ()] = Localization.ToolStrings.lA() + JalteTia.Assistant.Engineering.ProjectScale.Format(plan.Scale),
                [Localization.ToolStrings.cFd()] = string.Join(Localization.ToolStrings.Df(),
                        new[] {plan.Options.AutoFormat ? Localization.ToolStrings.aBN() : null,
                            plan.Options.Scale == 0 ? Localization.ToolStrings.LZ() : null}.OfType<string>()) is {Length: > 0} adj
                    ? adj
                    : null,
                [Localization.ToolStrings.aCN()] = plan.Sheets,
                [Localization.ToolStrings.BTL()] = JalteTia.Assistant.Engineering.GeoSheetProposals.FitText(plan),
                [Localization.ToolStrings.BTM()] = new System.Text.Json.Nodes.JsonArray(JalteTia.Assistant.Engineering.GeoSheetProposals.Contents(plan).Select(k => (System.Text.Json.Nodes.JsonNode?)k).ToArray()),
                [Localization.ToolStrings.cFE()] = plan.Options.Monochrome ? Localization.ToolStrings.cFF() : Localization.ToolStrings.cFe(),
                [Localization.ToolStrings.cFf()] = plan.Options.LimitMarks
                    ? JalteTia.Assistant.Engineering.GeoGlebas.All(context.Document).Sum(gleba => JalteTia.Assistant.Engineering.GeoPerimeter.LimitMarks(context.Document, gleba.State).Count)
                    : 0,
                [Localization.ToolStrings.cFG()] = plan.Scheme is {IsColumn: true}
                    ? $"{Localization.ToolStrings.cFH()}{Localization.ToolStrings.Kb()}{180d.ToString(Localization.ToolStrings.i())}{Localization.ToolStrings.BPs()}"
                    : Localization.ToolStrings.cFg(),
                [Localization.ToolStrings.zS()] = context.Args.Bool(Localization.ToolStrings.ceU(), false)
                    ? null
                    : new System.Text.Json.Nodes.JsonArray(layouts.Select(k => (System.Text.Json.Nodes.JsonNode?)k).ToArray()),
                [Localization.ToolStrings.Kc()] = new System.Text.Json.Nodes.JsonArray(plan.Tables.Select(TableToJson).ToArray()),
                [Localization.ToolStrings.MN()] = plan.Warnings.Count > 0
                    ? new System.Text.Json.Nodes.JsonArray(plan.Warnings.Select(k => (System.Text.Json.Nodes.JsonNode?)k).ToArray())
                    : null,
                [Localization.ToolStrings.BTo()] = plan.Notes.Count > 0
                    ? new System.Text.Json.Nodes.JsonArray(plan.Notes.Select(k => (System.Text.Json.Nodes.JsonNode?)k).ToArray())
                    : null,
                [Localization.ToolStrings.ceJ()] = situation,
                [Localization.ToolStrings.cFh()] = plan.Density?.Summary,
                [Localization.ToolStrings.mW()] = plan.Details.Count > 0
                    ? JalteTia.Assistant.Engineering.GeoSheetDetails.Describe(plan.Details)
                    : null,
                [Localization.ToolStrings.Blr()] = plan.SheetStamp.Name,
                [Localization.ToolStrings.cFI()] = removedStamps.Count > 0
                    ? string.Join(Localization.ToolStrings.by(), removedStamps)
                    : null,
                [Localization.ToolStrings.cFi()] = leadersRemoved > 0
                    ? JalteTia.Assistant.Engineering.LabelLeaders.CleanedText(leadersRemoved)
                    : null,
                [Localization.ToolStrings.cFJ()] = context.Args.Bool(Localization.ToolStrings.ceU(), false)
                    ? null
                    : StampMissingJson(context.Document),
                [Localization.ToolStrings.cFj()] = chosen == null
                    ? null
                    : chosen.Id + (chosen.Recommended
                        ? Localization.ToolStrings.cFK() + chosen.Reason + Localization.ToolStrings.iT()
                        : string.Empty),
                [Localization.ToolStrings.cFk()] = chosen == null
                    ? null
                    : new System.Text.Json.Nodes.JsonArray(
                        proposals.Where(x => x.Id != chosen.Id).Select(ProposalSummary)
                            .Select(summary => (System.Text.Json.Nodes.JsonNode?)summary).ToArray())
            };
            return JalteTia.Assistant.Mcp.ToolOutcome.Json(result);
        }

        /// <summary>
        /// Labels a set-up call by prefix plus the proposal id, or the format when no id is given,
        /// or nothing. For example, a call with id p2 and a format shows only p2.
        /// </summary>
        private static string DescribeSheetArgs(JalteTia.Assistant.Mcp.ToolArgs args)
            => Localization.ToolStrings.ceK() + (args.OptionalString(Localization.ToolStrings.cek()) is {Length: > 0} g
                ? Localization.ToolStrings.Kb() + g + Localization.ToolStrings.iT()
                : args.OptionalString(Localization.ToolStrings.tr()) is {Length: > 0} h
                    ? Localization.ToolStrings.Kb() + h + Localization.ToolStrings.iT()
                    : string.Empty);

        /// <summary>
        /// Labels an edit call using only the format argument; view and style arguments do not
        /// appear in the label.
        /// </summary>
        private static string DescribeStyleArgs(JalteTia.Assistant.Mcp.ToolArgs args)
            => Localization.ToolStrings.cel()
                + (args.OptionalString(Localization.ToolStrings.tr()) is {Length: > 0} g
                    ? Localization.ToolStrings.Kb() + g + Localization.ToolStrings.iT()
                    : string.Empty);

        /// <summary>
        /// Describes one stamp model with its id, name, orientation text (lateral models mention
        /// 180), the labels of the box styles it uses and its font. An empty font name is replaced
        /// by the ceP() text.
        /// </summary>
        private static System.Text.Json.Nodes.JsonNode StampModelJson(JalteTia.Assistant.Engineering.GeoStampModel model)
        {
            var g = new System.Text.Json.Nodes.JsonObject { [Localization.ToolStrings.lO()] = model.Id, [Localization.ToolStrings.lT()] = model.Name, [Localization.ToolStrings.cem()] = JalteTia.Assistant.Engineering.GeoSheetSchemes.IsLateral(model)
                ? $"{Localization.ToolStrings.cen()}{180d.ToString(Localization.ToolStrings.i())}{Localization.ToolStrings.ceO()}"
                : Localization.ToolStrings.ceN() };
            // Distinct runs before Label, so each box style is listed once, in order of first
            // appearance across rows and cells.
            g[Localization.ToolStrings.ceo()] = string.Join(Localization.ToolStrings.by(), model.Rows.SelectMany(RowStyles).Distinct().Select(JalteTia.Assistant.Engineering.GeoStampBoxStyles.Label));
            g[Localization.ToolStrings.Qr()] = model.Font.Length > 0 ? model.Font : Localization.ToolStrings.ceP();
            return g;
        }

        /// <summary>
        /// Maps each cell of a row to its style through row.StyleOf.
        /// </summary>
        private static IEnumerable<JalteTia.Assistant.Engineering.GeoStampBoxStyle> RowStyles(JalteTia.Assistant.Engineering.GeoStampRow row)
            => row.Cells.Select(row.StyleOf);

        /// <summary>
        /// Pairs a stamp's label with its missing keys, each key given the GeoStamp.HowToFill hint.
        /// </summary>
        private static System.Text.Json.Nodes.JsonNode MissingJson(JalteTia.Assistant.Engineering.GeoStampMissing missing)
            => new System.Text.Json.Nodes.JsonObject { [Localization.ToolStrings.aJQ()] = missing.Label, [Localization.ToolStrings.BsY()] = new System.Text.Json.Nodes.JsonArray(missing.Missing.Select(StampKeyJson).ToArray()) };

        private static System.Text.Json.Nodes.JsonNode StampKeyJson(string key)
            => new System.Text.Json.Nodes.JsonObject { [Localization.ToolStrings.BGm()] = key, [Localization.ToolStrings.Cdd()] = JalteTia.Assistant.Engineering.GeoStamp.HowToFill(key) };

        /// <summary>
        /// Compares against the jW() keyword, ignoring case, for the gleba list in ReadOptions.
        /// </summary>
        private static bool IsNoneKeyword(string text)
            => string.Equals(text, Localization.ToolStrings.jW(), StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Part is zero-based and shown one-based against Parts, so Part 0 of 3 prints 1, then
        /// iQ(), then 3.
        /// </summary>
        private static System.Text.Json.Nodes.JsonNode TableToJson(JalteTia.Assistant.Engineering.GeoSheetTable table)
            => new System.Text.Json.Nodes.JsonObject { [Localization.ToolStrings.jv()] = table.Name, [Localization.ToolStrings.Kd()] = $"{table.Part + 1}{Localization.ToolStrings.iQ()}{table.Parts}", [Localization.ToolStrings.EB()] = table.Rows, [Localization.ToolStrings.aCm()] = table.Sheet };

        /// <summary>
        /// Gives a one-line alternative: id, title and metrics, with the cep() marker appended when
        /// the proposal has a stamp problem.
        /// </summary>
        private static string ProposalSummary(JalteTia.Assistant.Engineering.GeoSheetProposal proposal)
            => $"{proposal.Id}{Localization.ToolStrings.bf()}{proposal.Title}{Localization.ToolStrings.Kb()}{proposal.Metrics}{Localization.ToolStrings.iT()}"
                + (proposal.StampProblem != null ? Localization.ToolStrings.cep() : string.Empty);
    }
}
