/*
 * Runs the insert command. It resolves a block definition, either one already in the document or
 * one read from a drawing file and staged as a pending import. It then loops on the
 * insertion-point prompt while keywords preset the scale, the rotation or the explode flag. Scale
 * and rotation left unset are asked for after the point, and every scale factor is multiplied by
 * the block-to-drawing unit factor. Attribute values are gathered into a list that is aligned by
 * index with the block's variable attribute definitions. One transaction then applies the pending
 * import if it belongs to this block, adds either the insert or its exploded entities, and records
 * the block name as the next default.
 */
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Editor.Blocks;
using JalteTia.Editor.Input;

namespace JalteTia.Editor.Commands;

/// <summary>
/// Places a block reference. The block comes from the drawing or from a drawing file on disk;
/// the insertion point, scale, rotation and attribute values are gathered, and the insert is
/// added (or exploded) in one undoable step.
/// </summary>
/// <remarks>
/// While the insertion point is requested, the keywords set a uniform scale, a single X, Y or Z
/// factor, the rotation, or toggle exploding. Whatever is still unset once the point is picked
/// is asked for afterwards. Exploding requires a uniform scale.
/// </remarks>
public sealed class InsertCommand : EditorCommand
{
    private const string InsertPrompt = "Especificar ponto de inserção ou [pontoBase/Escala/X/Y/Z/Rotacionar/expLodir/repeTir]:";

    /// <summary>
    /// RunAsync compares pick.Keyword with the names from the second list, such as Scale and
    /// Rotate. Basepoint and Repeat have no branch of their own and reach the final else.
    /// </summary>
    private static readonly KeywordList InsertKeywords = KeywordList.Parse(
        "pontoBase/Escala/X/Y/Z/Rotacionar/expLodir/repeTir",
        "Basepoint/Scale/X/Y/Z/Rotate/Explode/Repeat");

    private static readonly KeywordList ScaleKeywords = KeywordList.Parse("Canto/XYZ", "Corner/XYZ");

    public override string Name => "Insert";
    public override string LocalName => "Inserir";
    public override IReadOnlyList<string> Aliases { get; } = ["Ins", "Inserir", "I"];
    public override string Description => "Inserts a block into the drawing";

    public override async Task RunAsync(EditorSession s)
    {
        Document doc = s.Document;

        // ---- Block ----
        BlockDefinition? block = await ResolveBlockAsync(s);
        if (block is null)
            return;

        // Converts block units to the drawing's insertion units and is multiplied into every scale
        // below. With a factor of 10, a typed scale of 2 becomes 20.
        double unit = BlockSupport.UnitFactor(block.Units, doc.Settings.InsertionUnits);
        s.WriteLine("Unidades do bloco: " + BlockSupport.UnitName(block.Units) + ", fator de conversão: " + s.FormatLinear(unit));

        // ---- Insertion point, with the options that may be set before it ----
        double? sx = null;
        double? sy = null;
        double? sz = null;
        double? rotation = null;
        bool explode = false;
        Vector3d point;
        for (;;)
        {
            // Rebuilt on each pass so that a keyword just handled shows in the next preview. Unset
            // Y and Z follow X, and an unset X falls back to the unit factor. With only Y set to 2
            // and a unit of 1, the preview scale is (1, 2, 1).
            Vector3d previewScale = new(
                sx.GetValueOrDefault(unit),
                sy ?? sx.GetValueOrDefault(unit),
                sz ?? sx.GetValueOrDefault(unit));
            double previewRotation = rotation.GetValueOrDefault();
            PromptResult pick = await s.GetPointAsync(new PointPrompt
            {
                Message = InsertPrompt,
                Keywords = InsertKeywords,
                Preview = p => new Entity[]
                {
                    new Insert(doc.CurrentLayer, block, p) { Scale = previewScale, Rotation = previewRotation },
                },
            });
            // Cancel ends the command before any transaction has been started.
            if (pick.IsCancel)
                return;
            if (pick.IsOk)
            {
                point = pick.Point;
                break;
            }

            string keyword = pick.Keyword;
            if (keyword == "Scale")
            {
                double? factor = await ReadScaleAsync(s, "Fator de escala:");
                if (factor is null)
                    return;
                // One uniform factor fills all three axes, so the post-point scale prompt below is
                // skipped.
                sx = sy = sz = factor.Value * unit;
            }
            else if (keyword == "X" || keyword == "Y" || keyword == "Z")
            {
                // Setting only Y or Z leaves sx null, so the scale prompt after the point still
                // runs and fills only the axes that are still unset.
                double? factor = await ReadScaleAsync(s, $"Fator de escala {keyword}:");
                if (factor is null)
                    return;
                if (keyword == "X")
                    sx = factor.Value * unit;
                else if (keyword == "Y")
                    sy = factor.Value * unit;
                else
                    sz = factor.Value * unit;
            }
            else if (keyword == "Rotate")
            {
                PromptResult angle = await s.GetAngleAsync(new AnglePrompt { Message = "Especificar ângulo:", AllowNone = true, IsDirection = true });
                if (angle.IsCancel)
                    return;
                // Enter at the angle prompt means no rotation. It is stored as 0, so the later
                // rotation prompt is skipped.
                rotation = angle.IsOk ? angle.Value : 0d;
            }
            else if (keyword == "Explode")
            {
                // Each Explode keyword flips the flag, so choosing it twice turns exploding off
                // again.
                explode = !explode;
            }
            else
            {
                s.WriteLine("Opção não disponível.");
            }
        }

        // ---- Scale, unless it was set before the point ----
        if (!sx.HasValue)
        {
            // Runs only when neither a uniform factor nor an X factor was given before the point.
            // Axes already set keep their values: with Y preset to 3, a unit of 1 and an answer of
            // 2, the result is (2, 3, 2). When exploding, a single uniform factor is asked.
            Vector3d? scale = await ReadScaleFactorsAsync(s, point, explode);
            if (scale is null)
                return;
            sx = scale.Value.X * unit;
            sy ??= scale.Value.Y * unit;
            sz ??= scale.Value.Z * unit;
        }
        // Any axis still unset follows X, which matches the preview.
        sy ??= sx;
        sz ??= sx;

        // ---- Rotation, unless it was set before the point ----
        if (!rotation.HasValue)
        {
            // Unlike the keyword prompt above, this one uses the picked insertion point as its
            // base point. Enter again yields 0.
            PromptResult angle = await s.GetAngleAsync(new AnglePrompt { Message = "Especificar ângulo:", BasePoint = point, AllowNone = true, IsDirection = true });
            if (angle.IsCancel)
                return;
            rotation = angle.IsOk ? angle.Value : 0d;
        }

        Insert insert = new(doc.CurrentLayer, block, point);

        insert.Scale = new Vector3d(sx.Value, sy.Value, sz.Value);
        insert.Rotation = rotation.Value;

        // ---- Attributes ----
        List<AttributeDefinition> defs = [.. block.VariableAttributes];

        // Null means the attribute input was cancelled. Otherwise values holds one string per
        // entry of defs, in the same order.
        List<string>? values = await CollectAttributesAsync(s, block, defs, explode);
        if (values is null)
            return;
        // Attributes are placed with the first transform of the insert. That transform already
        // reflects the scale and rotation assigned above, so the attributes must be built after
        // those assignments.
        Matrix3d transform = insert.GetBlockTransforms().First();
        for (int i = 0; i < defs.Count; i++)
        {
            AttributeReference attribute = AttributeReference.FromDefinition(
                defs[i], values[i], transform, insert.Layer, s.TextOptions);
            // Each attribute receives its own handle from the document before the transaction is
            // opened.
            attribute.Handle = doc.AllocateHandle();
            insert.Attributes.Add(attribute);
        }

        using (Transaction transaction = s.StartTransaction(LocalName))
        {
            // The staged file import is applied only when the chosen block is the very object
            // staged by ResolveBlockAsync, and Apply's result replaces insert.Block. The pending
            // entry is cleared either way so that a later insert cannot match it.
            if (s.PendingBlockImport is { } pending && ReferenceEquals(pending.Block, block))
                insert.Block = pending.Apply(transaction);
            s.PendingBlockImport = null;

            if (explode)
            {
                bool skipped = false;
                // A null result from Explode adds nothing to the transaction.
                foreach (Entity entity in ExplodeCommand.Explode(insert, doc, s.TextOptions, s.TextMeasurer, ref skipped)
                                        ?? [])
                    transaction.Add(entity);
            }
            else
            {
                transaction.Add(insert);
            }

            transaction.Commit();
            // Saved only after Commit, so an insert that ends early never becomes the default for
            // the next run.
            s.Defaults.InsertName = block.Name;
        }
    }

    // ------------------------------------------------------------------
    // Prompt helpers
    // ------------------------------------------------------------------

    /// <summary>
    /// Reads the block: a name already in the drawing, <c>name=file</c>, or a file to take one
    /// from. Enter takes the last inserted block; <c>?</c> lists the blocks and asks again.
    /// </summary>
    private static async Task<BlockDefinition?> ResolveBlockAsync(EditorSession s)
    {
        Document doc = s.Document;
        // Clearing first keeps an import staged by an earlier run from matching the block chosen
        // now.
        s.PendingBlockImport = null;
        for (;;)
        {
            string name = s.Defaults.InsertName;
            // The last inserted block is offered as the Enter default only while it still exists
            // in the document.
            string pick = name.Length > 0 && doc.Blocks.Contains(name) ? $" <{name}>" : "";
            PromptResult source = await s.GetStringAsync($"Nome ou arquivo do bloco{pick}:", allowSpaces: false);
            if (source.IsCancel)
                return null;
            // Surrounding quotes are stripped so that quoted paths work. An empty answer then
            // falls back to the default or ends the command.
            string spec = source.Text.Trim('"');
            if (spec.Length == 0)
            {
                if (name.Length == 0 || !doc.Blocks.Contains(name))
                    return null;
                spec = name;
            }
            if (spec == "?")
            {
                // ListAsync's result decides whether to ask for a name again or to end the
                // command.
                if (await BlockSupport.ListAsync(s))
                    continue;
                return null;
            }

            string file = spec;
            // The name=file form needs at least one character before '='. "Door=parts/door2" gives
            // the block name "Door" and the file "parts/door2", while "=x" (index 0) is treated as
            // a plain name.
            int equals = spec.IndexOf('=');
            if (equals > 0)
            {
                file = spec[(equals + 1)..];
                spec = spec[..equals];
            }
            else if (LooksLikeFile(spec))
            {
                // A path-like spec keeps the full text as the file and uses the bare file name as
                // the block name: "parts/door.dwg" gives the block "door".
                spec = Path.GetFileNameWithoutExtension(spec);
            }

            // Without '=', an existing non-layout block of that name wins and no file is read,
            // even when a path was typed. With '=', the file is always read.
            if (equals < 0 && doc.Blocks[spec] is { IsLayout: false } existing)
                return existing;

            return InsertBlockFromFile(s, spec, file);
        }
    }

    private static bool LooksLikeFile(string spec) =>
        spec.Contains('\\') || spec.Contains('/')
        || spec.EndsWith(".dwg", StringComparison.OrdinalIgnoreCase)
        || spec.EndsWith(".xml", StringComparison.OrdinalIgnoreCase);

    /// <summary>Reads <c>file</c> and prepares its content as the block <c>name</c>; the import itself happens in the insert's transaction.</summary>
    private static BlockDefinition? InsertBlockFromFile(EditorSession s, string name, string file)
    {
        Document doc = s.Document;
        // A name without an extension gets ".dwg": "door" becomes "door.dwg".
        string path = Path.HasExtension(file) ? file : file + ".dwg";
        // Relative names resolve against the working drawing's folder first, then the process CWD.
        List<string> roots = [];
        if (doc.FilePath is { } docPath && Path.GetDirectoryName(docPath) is { Length: > 0 } docDir)
            roots.Add(docDir);
        roots.Add(Environment.CurrentDirectory);
        // Rooted paths are tried as given. Relative ones are combined with each root in order, and
        // the first candidate that exists is used.
        List<string> candidates = Path.IsPathRooted(path)
            ? [path]
            : [.. roots.Select(r => Path.Combine(r, path))];
        string? resolved = candidates.FirstOrDefault(File.Exists);
        // A drawing is read only when a file was found and the block name passes
        // BlockSupport.Valid. A null ReadDrawing also leads to the not-found message.
        Document? filePath = resolved is not null && BlockSupport.Valid(name) ? s.ReadDrawing?.Invoke(resolved) : null;

        if (filePath is null)
        {
            s.WriteLine($"{path} não foi encontrado nem pôde ser lido.");
            // Case-insensitive Distinct avoids listing the same folder twice when the drawing sits
            // in the working directory.
            foreach (string root in roots.Distinct(StringComparer.OrdinalIgnoreCase))
                s.WriteLine($" Pasta procurada: {root}");
            s.WriteLine("Dica: use o botão Obter dados do DWG na caixa de diálogo Inserir bloco.");
            return null;
        }

        // Only staged here. The session holds the import until RunAsync's transaction applies it,
        // and the returned Block is matched by reference there.
        PendingBlockImport pending = new(doc, filePath, name);
        s.PendingBlockImport = pending;
        return pending.Block;
    }

    /// <summary>
    /// A non-zero scale factor, <c>null</c> on cancel; Enter gives 1 and zero is refused and asked again.
    /// </summary>
    private static async Task<double?> ReadScaleAsync(EditorSession s, string prompt)
    {
        for (;;)
        {
            // RequirePositive is false so that negative factors pass; only exactly zero is
            // refused.
            PromptResult r = await s.GetDistanceAsync(new DistancePrompt { Message = prompt, AllowNone = true, RequirePositive = false });
            if (r.IsCancel)
                return null;
            // A result that is neither cancel nor OK (Enter) means 1.
            if (!r.IsOk)
                return 1d;
            if (r.Value != 0d)
                return r.Value;
            s.WriteLine("Valor inválido. Informe um fator de escala diferente de zero.");
        }
    }

    /// <summary>As <see cref="ReadScaleAsync(EditorSession, string)"/>, but Enter gives <paramref name="defaultValue"/>.</summary>
    private static async Task<double?> ReadScaleAsync(EditorSession s, string prompt, double defaultValue)
    {
        for (;;)
        {
            // The same loop as the overload above; only the Enter value differs, so that Y and Z
            // can default to the X factor.
            PromptResult r = await s.GetDistanceAsync(new DistancePrompt { Message = prompt, AllowNone = true, RequirePositive = false });
            if (r.IsCancel)
                return null;
            if (!r.IsOk)
                return defaultValue;
            if (r.Value != 0d)
                return r.Value;
            s.WriteLine("Valor inválido. Informe um fator de escala diferente de zero.");
        }
    }

    /// <summary>
    /// The X, Y and Z factors after the insertion point is picked: one uniform factor when
    /// <paramref name="uniform"/> is set, otherwise an X factor (typed or by opposite corner),
    /// all three with <c>XYZ</c>, and Y defaulting to X.
    /// </summary>
    private static async Task<Vector3d?> ReadScaleFactorsAsync(EditorSession s, Vector3d basePoint, bool uniform)
    {
        // The explode path always gets equal factors on all three axes.
        if (uniform)
        {
            double? factor = await ReadScaleAsync(s, "Fator de escala:");
            return factor is { } f ? new Vector3d(f, f, f) : null;
        }

        for (;;)
        {
            // Enter here gives an X of 1, and Y is then asked with that default.
            PromptResult r = await s.GetDistanceAsync(new DistancePrompt
            {
                Message = "Fator de escala X, canto oposto ou [Canto/XYZ] <1>:",
                Keywords = ScaleKeywords,
                BasePoint = basePoint,
                AllowNone = true,
                RequirePositive = false,
            });
            if (r.IsCancel)
                return null;

            if (r.IsKeyword("Corner"))
            {
                Vector3d? corner = await s.GetCornerAsync("Especificar canto oposto:", basePoint, null);
                if (corner is null)
                    return null;
                // The diagonal from the insertion point to the corner gives X and Y directly, and
                // Z copies X: base (0,0,0) and corner (2,3,0) yield (2, 3, 2). Negative extents
                // pass, but a zero width or height repeats the first prompt.
                Vector3d size = corner.Value - basePoint;
                if (size.X == 0d || size.Y == 0d)
                {
                    s.WriteLine("Valor inválido. Informe um fator de escala diferente de zero.");
                    continue;
                }
                return new Vector3d(size.X, size.Y, size.X);
            }

            // Cancelling any of the three prompts returns null for the whole set.
            if (r.IsKeyword("XYZ"))
            {
                double? x = await ReadScaleAsync(s, "Fator de escala X:");
                if (x is null)
                    return null;
                double? y = await ReadScaleAsync(s, "Fator de escala Y <usar fator X>:", x.Value);
                if (y is null)
                    return null;
                double? z = await ReadScaleAsync(s, "Fator de escala Z <usar fator X>:", x.Value);
                return z is null ? null : new Vector3d(x.Value, y.Value, z.Value);
            }

            // Z is not asked on this path and equals X. Typing 0 for X asks again.
            double factorX = r.IsOk ? r.Value : 1d;
            if (factorX == 0d)
            {
                s.WriteLine("Valor inválido. Informe um fator de escala diferente de zero.");
                continue;
            }
            double? factorY = await ReadScaleAsync(s, "Fator de escala Y <usar fator X>:", factorX);
            return factorY is null ? null : new Vector3d(factorX, factorY.Value, factorX);
        }
    }

    /// <summary>
    /// Every <c>ATTDEF</c>'s value, left to right: the attribute dialog when the frontend offers
    /// one, otherwise one command-line prompt per attribute. Exploding, or attribute requests
    /// being off, keeps the defaults.
    /// </summary>
    internal static async Task<List<string>?> CollectAttributesAsync(
        EditorSession s,
        BlockDefinition block,
        IReadOnlyList<AttributeDefinition> variable,
        bool explode)
    {
        // The defaults start as the result and are overwritten in place, keeping the index
        // alignment with variable.
        List<string> defaults = [.. variable.Select(a => a.DefaultValue)];
        // With no variable attributes, when exploding, or when attribute requests are off, the
        // definitions' defaults are returned untouched.
        if (variable.Count == 0 || explode || !s.Defaults.AttributeRequest)
            return defaults;
        // Dialog path: a null answer list means cancel and becomes null. Otherwise the answers are
        // returned as given.
        if (s.Defaults.AttributeDialog && s.Ui.HasAttributeDialog)
        {
            List<AttributeField> fields = [.. variable.Select(a => new AttributeField(a.Tag, a.Prompt.Length > 0 ? a.Prompt : a.Tag, a.DefaultValue))];
            IReadOnlyList<string>? answers = await s.Ui.EditAttributesAsync(block.Name, fields);
            return answers?.ToList();
        }

        // Preset attributes are never prompted and keep their default.
        List<int> promptable = [.. Enumerable.Range(0, variable.Count)
            .Where(i => !variable[i].Modes.HasFlag(AttributeModes.Preset))];
        if (promptable.Count == 0)
            return defaults;

        s.WriteLine(string.Empty);
        s.WriteLine("Inicie o valor ou digite . para deixar em branco.");
        foreach (int i in promptable)
        {
            // Cancel at any attribute aborts the whole insert.
            string? value = await ReadAttributeValueAsync(s, Display(variable[i]), defaults[i]);
            if (value is null)
                return null;
            defaults[i] = value;
        }

        // These get one extra chance to be verified.
        List<int> verify = [.. promptable.Where(i => variable[i].Modes.HasFlag(AttributeModes.Verify))];
        // Verify attributes are asked a second time with the first answer as the default, so Enter
        // confirms it.
        if (verify.Count > 0)
        {
            s.WriteLine("Digite novos valores de atributo para verificar ou pressione ENTER para aceitar os valores existentes");
            foreach (int i in verify)
            {
                string? value = await ReadAttributeValueAsync(s, Display(variable[i]), defaults[i]);
                if (value is null)
                    return null;
                defaults[i] = value;
            }
        }

        return defaults;
    }

    /// <summary>
    /// The same prompt-or-tag fallback used for the dialog labels above.
    /// </summary>
    private static string Display(AttributeDefinition d) => d.Prompt.Length > 0 ? d.Prompt : d.Tag;

    private static async Task<string?> ReadAttributeValueAsync(EditorSession s, string label, string defaultValue)
    {
        // The default appears in angle brackets only when it is non-empty, and an empty answer
        // returns it.
        string prompt = defaultValue.Length > 0 ? $"{label}: <{defaultValue}>:" : $"{label}:";
        PromptResult result = await s.GetStringAsync(prompt, allowSpaces: false);
        if (result.IsCancel)
            return null;
        return result.Text.Length > 0 ? result.Text : defaultValue;
    }
}
