/*
 * Builds one markdown reference string from a tool registry and a command registry, with JSON
 * input schemas read as JsonNode trees. Generate writes the document top to bottom: a tools table
 * and one section per tool, fixed chat rules, the destructive tools table from CommandAccess, then
 * the command table. For each tool, the schema's properties and required list drive two paths:
 * TypeLabel/DescriptionOf fill a parameter table, and ExampleValue/ExampleObject build a minimal
 * call. Those two call each other recursively for nested objects and arrays. Every cell passes
 * through EscapeCell so that multi-line text stays on one table row.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

using JalteTia.App.Commands;
using JalteTia.Assistant.Mcp;

namespace JalteTia.App.Services;

/// <summary>
/// Generator of the AI reference markdown (<c>docs/ia/referencia.md</c> on disk). It contains the MCP tools table and one section per tool,
/// with its parameters and a minimal call example derived from the input schema. It also holds the destructive tools and the command
/// registry table. Names and signatures come from the registries, never hand-typed.</summary>
public static class AiReference
{
    /// <summary>Data-root-relative location of the generated reference.</summary>
    public const string RelativePath = "docs/ia/referencia.md";

    /// <summary>Generates the markdown. <paramref name="tools"/> is the full MCP registry; <paramref name="commands"/> the command registry, sorted by name.</summary>
    public static string Generate(IEnumerable<ToolDefinition> tools, IEnumerable<CadCommand> commands)
    {
        // Tools keep their registry order in both the table and the sections, while commands are
        // sorted by ordinal name so the command table is stable regardless of input order.
        var toolList = tools.ToList();
        var commandList = commands.OrderBy(c => c.Name, StringComparer.Ordinal).ToList();

        var sb = new StringBuilder();
        sb.Append("<!-- JalteTia — Referencia de herramientas para el asistente AI. GENERADO POR EL EDITOR desde el registro real (McpToolRegistry + CommandRegistry). No editar a mano: regenerar con --ai-reference. -->");
        sb.Append("\n\n");
        sb.Append("# Referencia de herramientas (");
        // The heading carries both counts, e.g. 40 tools and 120 commands give "(40 herramientas
        // MCP + 120 comandos)".
        sb.Append(CultureInfo.InvariantCulture,
            $"{toolList.Count} herramientas MCP + {commandList.Count} comandos)\n");
        sb.Append("\nHerramientas para el asistente AI de JalteTia. **Nunca inventes nombres de herramienta** — usa exactamente los nombres de las tablas.\n"
            + "Esta página se genera desde el registro real del editor, que es la fuente de verdad.\n\n"
            + "## Herramientas MCP\n\n"
            + "Cada herramienta se ejecuta como si la escribieras (aparece en «Historial AI») y, si toca el dibujo, se deshace con **Ctrl+Z**.\n\n");
        sb.Append("| Herramienta | Título | Manera |\n|---|---|---|\n");
        foreach (ToolDefinition tool in toolList)
            sb.Append(CultureInfo.InvariantCulture, $"| `{tool.Name}` | {EscapeCell(tool.Title)} | {KindLabel(tool.Kind)} |\n");

        // Second pass over the same list: each tool gets a section whose heading is its exact
        // name, under the summary table written above.
        foreach (ToolDefinition tool in toolList)
        {
            sb.Append(CultureInfo.InvariantCulture, $"\n### {tool.Name}\n\n");
            sb.Append(CultureInfo.InvariantCulture, $"**{tool.Title}** · {KindLabel(tool.Kind)} — {CollapseWhitespace(tool.Description)}\n\n");
            var properties = tool.InputSchema["properties"] as JsonObject;
            // Without a "required" array the set is empty, so every parameter shows "no" and the
            // example call comes out as an empty object.
            HashSet<string> required = (tool.InputSchema["required"] as JsonArray)?.Select(n => n?.GetValue<string>()!).ToHashSet(StringComparer.Ordinal)
                ?? new HashSet<string>();
            if (properties is null || properties.Count == 0)
            {
                sb.Append("_Sin parámetros._\n\n");
                // The doubled braces in the interpolated string produce a literal "{}" as the
                // example argument.
                sb.Append(CultureInfo.InvariantCulture, $"Ejemplo: `{tool.Name} {{}}`\n");
            }
            else
            {
                sb.Append("| Parámetro | Tipo | Obligatorio | Descripción |\n|---|---|---|---|\n");
                foreach ((string name, JsonNode? property) in properties)
                    sb.Append(CultureInfo.InvariantCulture,
                        $"| `{name}` | {TypeLabel(property)} | {(required.Contains(name) ? "sí" : "no")} | {EscapeCell(DescriptionOf(property))} |\n");
                // Only required properties go into the example, so a tool whose parameters are all
                // optional still gets "{}" here.
                var example = new JsonObject();
                foreach ((string name, JsonNode? property) in properties.Where(kv => required.Contains(kv.Key)))
                    example[name] = ExampleValue(name, property);
                sb.Append(CultureInfo.InvariantCulture, $"\nEjemplo: `{tool.Name} {example.ToJsonString(AssistantJson.Options)}`\n");
            }
        }

        sb.Append("\n## Escribir chat\n\n");
        sb.Append("El chatbot se abre con 🤖 en la cabecera; el mismo panel se acoge a la derecha o se abre en ventana.\n");
        sb.Append("Habla en texto de diseño llano: no muestra comandos ni código — la traducción a herramientas ocurre por debajo (y se ve en «Historial AI»).\n\n");
        sb.Append("- Cada herramienta se ejecuta como si la escribieras y, si toca el dibujo, se deshace con **Ctrl+Z**.\n");
        sb.Append(CultureInfo.InvariantCulture, $"- Límite de pasos encadenados por petición: {5}.\n");
        sb.Append("- Las preguntas de ruta y administración las responde el propio chatbot; no se envía nada.\n");
        sb.Append(CultureInfo.InvariantCulture, $"- Longitud máxima de cada resumen de herramienta: {200} caracteres.\n");
        sb.Append("\n## Restringidas\n\n");
        sb.Append("**Preguntar** — el asistente no ejecuta nada sin permiso explícito del diseñador: si la respuesta es sí, vuelve a proponer la herramienta concreta; si es no, explica lo que haría con permiso.\n\n");
        sb.Append("**Destructivas** — destruyen trabajo del diseñador; cada una exige OTRA pregunta aparte, nunca se asume ni se reutiliza el permiso de crear/modificar:\n\n");
        sb.Append("| Herramienta | Manera y qué destruye | Cuándo está restringida |\n|---|---|---|\n");
        // Destructive rules are sorted by key so the table order does not depend on the
        // dictionary's enumeration order.
        foreach (KeyValuePair<string, DestructiveRule> row in CommandAccess.DestructiveTools.OrderBy(kv => kv.Key, StringComparer.Ordinal))
            sb.Append(CultureInfo.InvariantCulture,
                $"| `{row.Key}` | {CommandAccess.KindName(row.Value.Kind)}: {EscapeCell(row.Value.What)} | {EscapeCell(row.Value.WhenText)} |\n");

        sb.Append("\n## Comandos e introducción de coordenadas\n\n");
        sb.Append("Mismo lote vía herramientas MCP: los argumentos los mete el sistema (nadie los escribe), y el resultado es el veredicto del propio comando nativo, ");
        sb.Append("como escribirlos a mano en la consola.\n\n");
        sb.Append("La columna «Puerta MCP» indica por qué herramienta llega el asistente a cada comando («—» = sin puerta).\n\n");
        sb.Append("| Comando | Nombre local | Alias | Qué hace | Puerta MCP |\n|---|---|---|---|---|\n");
        foreach (CadCommand command in commandList)
        {
            // Each alias is wrapped in backticks and joined with commas; an empty alias list shows
            // the dash placeholder.
            string aliases = command.Aliases.Count == 0 ? "—" : string.Join(", ", command.Aliases.Select(a => $"`{a}`"));
            string name = command.LocalName is null ? "—" : $"`{command.LocalName}`";
            sb.Append(CultureInfo.InvariantCulture,
                $"| `{command.Name}` | {name} | {aliases} | {EscapeCell(command.Description)} | {DoorCell(command.Name!)} |\n");
        }

        return sb.ToString();
    }

    /// <summary>
    /// Maps a command's access class to its table cell: null classification gives "—"; a Tool door
    /// splits Detail on ", " and backticks each part, e.g. "a, b" becomes "`a`, `b`"; a blocked
    /// door shows Detail prefixed with "≈".
    /// </summary>
    static string DoorCell(string command)
    {
        CommandAccessInfo? info = CommandAccess.Classify(command);
        return info is null ? "—"
            : info.Door switch
            {
                CommandDoor.Tool => string.Join(", ", info.Detail.Split(", ", StringSplitOptions.None).Select(x => $"`{x}`")),
                CommandDoor.RunCommands => "Consola",
                CommandDoor.Blocked => "≈ " + EscapeCell(info.Detail),
                _ => "—",
            };
    }
    /// <summary>
    /// Any kind not listed here, including values added to ToolKind later, falls back to the last
    /// label.
    /// </summary>
    static string KindLabel(ToolKind kind) => kind switch { ToolKind.View => "Genera", ToolKind.Edit => "Muta", ToolKind.Write => "Crea", ToolKind.Files => "Prepara", _ => "Trata" };

    /// <summary>
    /// Splitting on a null separator array splits on any whitespace, and dropping empty entries
    /// merges runs, e.g. "a \n  b" becomes "a b".
    /// </summary>
    static string CollapseWhitespace(string text) => string.Join(' ', text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
    /// <summary>
    /// Collapsing first keeps newlines out of table rows, which would otherwise end the markdown
    /// row early; tildes are then backslash-escaped.
    /// </summary>
    static string EscapeCell(string text) => CollapseWhitespace(text).Replace("~", "\\~", StringComparison.Ordinal);

    // Description of one inputSchema property, followed by its enum values when it has any.
    static string DescriptionOf(JsonNode? schema)
    {
        string description = schema?["description"]?.GetValue<string>() ?? string.Empty;
        // Enum values are read as strings and appended in parentheses, e.g. "Modo" with ["a","b"]
        // gives "Modo (a, b)".
        if (schema?["enum"] is JsonArray choices)
            description = description + " (" + string.Join(", ", choices.Select(c => c?.GetValue<string>())) + ")";
        return description.Trim();
    }

    // JSON-schema type of a property; a type union (array of names) is joined with '|'.
    static string? TypeOf(JsonNode? schema)
    {
        JsonNode? type = schema?["type"];
        // A union such as ["number","string"] becomes "number|string", which is the exact key
        // TypeLabel and ExampleValue match on.
        if (type is JsonArray union) return string.Join('|', union.Select(value => value?.GetValue<string>()));
        if (type is JsonValue single) return single.GetValue<string>();
        return null;
    }

    /// <summary>
    /// Turns a property schema into a readable type. Arrays are tested for the point shapes first,
    /// then recurse into their item schema, e.g. items of type integer give "lista de entero".
    /// </summary>
    static string TypeLabel(JsonNode? schema)
    {
        string? type = TypeOf(schema);
        switch (type)
        {
            case "array":
                if (IsPoint(schema)) return "punto [x, y]";
                if (schema?["items"] is JsonNode items && IsPoint(items)) return "lista de puntos [[x, y], …]";
                // An array whose items have no type breaks out and returns the raw type name
                // "array".
                if (TypeOf(schema?["items"]) is null) break;
                return "lista de " + TypeLabel(schema!["items"]);
            case "number|string": return "número o cadena";
            case "number": return "número";
            case "integer": return "entero";
            case "boolean": return "booleano";
            case "string": return schema?["enum"] != null ? "cadena (valores fijos)" : "cadena";
            case "object": return "objeto";
        }
        // Unrecognised types, such as other unions, are shown verbatim; a schema with no type
        // shows "—".
        return type ?? "—";
    }

    // An array of numbers — a point [x, y].
    static bool IsPoint(JsonNode? schema) => TypeOf(schema) == "array" &&
        TypeOf(schema?["items"]) == "number";

    // Representative value for one property: enum → its first value; numbers, integers and booleans → a typical default;
    // points → [0, 0]; point lists → [[0, 0], [10, 0]]; other arrays → one item; objects → their required fields.
    static JsonNode? ExampleValue(string name, JsonNode? schema)
    {
        string? type = TypeOf(schema);
        // Enum is checked before type, so an enum property always gets its first listed value as a
        // string, whatever its declared type.
        if (schema?["enum"] is JsonArray values && values.Count > 0) return JsonValue.Create(values[0]!.GetValue<string>());
        if (type == "array")
        {
            // Point checks come before the generic item recursion, so number arrays give [0, 0]
            // rather than a list of one number.
            if (IsPoint(schema)) return new JsonArray(0, 0);
            if (schema?["items"] is JsonNode points && IsPoint(points)) return new JsonArray(new JsonArray(0, 0), new JsonArray(10, 0));
            if (TypeOf(schema?["items"]) == "string")
            {
                // Names containing "path" get the value "Consola" as their sample string; any
                // other name gets "cadena".
                JsonNode text = name.Contains("path", StringComparison.Ordinal) ? "Consola" : "cadena";
                return new JsonArray(text);
            }
            if (schema?["items"] is JsonNode itemSchema)
            {
                // Other item schemas recurse with the same property name, so e.g. an array of
                // objects yields one example object built by ExampleObject.
                JsonNode? item = ExampleValue(name, itemSchema);
                return new JsonArray(item);
            }
        }
        else if (type == "number" || type == "number|string")
            return JsonValue.Create(name.Contains("解estat", StringComparison.Ordinal) ? 2.5 : 10.0);
        else if (type == "integer")
            return JsonValue.Create(name == "Angle" || name == "angle" ? 3 : 1);
        else if (type == "boolean")
            return JsonValue.Create(true);
        else if (type == "object")
        {
            // Objects with declared properties are filled with their own required fields; objects
            // without a properties map get a single placeholder pair.
            if (schema?["properties"] is JsonObject properties) return ExampleObject(schema, properties);
            return new JsonObject { ["clave"] = "valor" };
        }
        // Fallback for strings, untyped schemas and arrays with no items schema, which fall out of
        // the array branch to here.
        return JsonValue.Create(name.Contains("path", StringComparison.Ordinal) ? "Consola" : name == "ToolName" ? "command" : "cadena");
    }

    // An object-typed property: its required fields, each resolved through the same example typing as a top-level property.
    static JsonObject ExampleObject(JsonNode owner, JsonObject properties)
    {
        // The required list comes from the owning object schema, not from the top-level tool
        // schema, so nested objects follow their own rules.
        HashSet<string> required = (owner["required"] as JsonArray)?.Select(n => n?.GetValue<string>()!).ToHashSet(StringComparer.Ordinal)
            ?? new HashSet<string>();
        var objNode = new JsonObject();
        foreach ((string key, JsonNode? value) in properties.Where(kv => required.Contains(kv.Key)))
            objNode[key] = ExampleValue(key, value);
        return objNode;
    }
}
