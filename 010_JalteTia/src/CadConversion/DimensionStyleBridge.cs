/*
 * Converts dimension style settings between ACadSharp's DimensionStyle and CadHeader and the core
 * model's DimensionStyle, keyed by dimension variable name. The name-to-property map is resolved
 * once into PropertyInfo objects. ReadDimensionValue turns a property value into a plain number or
 * name, and WriteDimensionValue turns it back, resolving names against the document's tables. The
 * Copy methods loop over DimensionVariables.All through these two calls, and the header variants
 * also move header fields that sit outside the override style.
 */
using ACadSharp;
using ACadSharp.Header;
using ACadSharp.Tables;
using Resources;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using JalteTia.Core.Model;

namespace CadConversion
{
  internal static class DimensionStyleBridge
  {
    /// <summary>
    /// Maps a variable name, ignoring case, to the name of a property on ACadSharp's
    /// DimensionStyle. A variable with no entry is ignored by both ReadDimensionValue and
    /// WriteDimensionValue.
    /// </summary>
    private static readonly Dictionary<string, string> PropertyMap = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase)
    {
      [StringTable.GetString214()] = StringTable.GetString215(),
      [StringTable.GetString216()] = StringTable.GetString217(),
      [StringTable.GetString218()] = StringTable.GetString219(),
      [StringTable.GetString220()] = StringTable.GetString221(),
      [StringTable.GetString222()] = StringTable.GetString223(),
      [StringTable.GetString224()] = StringTable.GetString225(),
      [StringTable.GetString226()] = StringTable.GetString227(),
      [StringTable.GetString228()] = StringTable.GetString229(),
      [StringTable.GetString230()] = StringTable.GetString231(),
      [StringTable.GetString232()] = StringTable.GetString233(),
      [StringTable.GetString234()] = StringTable.GetString235(),
      [StringTable.GetString236()] = StringTable.GetString237(),
      [StringTable.GetString238()] = StringTable.GetString239(),
      [StringTable.GetString240()] = StringTable.GetString241(),
      [StringTable.GetString242()] = StringTable.GetString243(),
      [StringTable.GetString244()] = StringTable.GetString245(),
      [StringTable.GetString246()] = StringTable.GetString247(),
      [StringTable.GetString248()] = StringTable.GetString249(),
      [StringTable.GetString250()] = StringTable.GetString251(),
      [StringTable.GetString252()] = StringTable.GetString253(),
      [StringTable.GetString254()] = StringTable.GetString255(),
      [StringTable.GetString256()] = StringTable.GetString257(),
      [StringTable.GetString258()] = StringTable.GetString259(),
      [StringTable.GetString260()] = StringTable.GetString261(),
      [StringTable.GetString262()] = StringTable.GetString263(),
      [StringTable.GetString264()] = StringTable.GetString265(),
      [StringTable.GetString266()] = StringTable.GetString267(),
      [StringTable.GetString268()] = StringTable.GetString269(),
      [StringTable.GetString270()] = StringTable.GetString271(),
      [StringTable.GetString272()] = StringTable.GetString273(),
      [StringTable.GetString274()] = StringTable.GetString275(),
      [StringTable.GetString276()] = StringTable.GetString277(),
      [StringTable.GetString278()] = StringTable.GetString279(),
      [StringTable.GetString280()] = StringTable.GetString281(),
      [StringTable.GetString282()] = StringTable.GetString283(),
      [StringTable.GetString284()] = StringTable.GetString285(),
      [StringTable.GetString286()] = StringTable.GetString287(),
      [StringTable.GetString212()] = StringTable.GetString288(),
      [StringTable.GetString213()] = StringTable.GetString289(),
      [StringTable.GetString211()] = StringTable.GetString290(),
      [StringTable.GetString291()] = StringTable.GetString292(),
      [StringTable.GetString293()] = StringTable.GetString294(),
      [StringTable.GetString295()] = StringTable.GetString296(),
      [StringTable.GetString297()] = StringTable.GetString298(),
      [StringTable.GetString299()] = StringTable.GetString300(),
      [StringTable.GetString301()] = StringTable.GetString302(),
      [StringTable.GetString303()] = StringTable.GetString304(),
      [StringTable.GetString305()] = StringTable.GetString306(),
      [StringTable.GetString307()] = StringTable.GetString308(),
      [StringTable.GetString309()] = StringTable.GetString310(),
      [StringTable.GetString311()] = StringTable.GetString312(),
      [StringTable.GetString313()] = StringTable.GetString314(),
      [StringTable.GetString315()] = StringTable.GetString316(),
      [StringTable.GetString317()] = StringTable.GetString318(),
      [StringTable.GetString319()] = StringTable.GetString320(),
      [StringTable.GetString321()] = StringTable.GetString322(),
      [StringTable.GetString323()] = StringTable.GetString324(),
      [StringTable.GetString325()] = StringTable.GetString326(),
      [StringTable.GetString327()] = StringTable.GetString328(),
      [StringTable.GetString329()] = StringTable.GetString330(),
      [StringTable.GetString331()] = StringTable.GetString332(),
      [StringTable.GetString333()] = StringTable.GetString334(),
      [StringTable.GetString335()] = StringTable.GetString336(),
      [StringTable.GetString337()] = StringTable.GetString338(),
      [StringTable.GetString339()] = StringTable.GetString340(),
      [StringTable.GetString341()] = StringTable.GetString342(),
      [StringTable.GetString343()] = StringTable.GetString344(),
      [StringTable.GetString345()] = StringTable.GetString346(),
      [StringTable.GetString34()] = StringTable.GetString347(),
      [StringTable.GetString348()] = StringTable.GetString349(),
      [StringTable.GetString350()] = StringTable.GetString351(),
      [StringTable.GetString352()] = StringTable.GetString353(),
      [StringTable.GetString354()] = StringTable.GetString355(),
      [StringTable.GetString356()] = StringTable.GetString357(),
    };

    /// <summary>
    /// Built during type initialization. A mapped property name that DimensionStyle lacks throws
    /// InvalidOperationException carrying that name, so the class fails on first use rather than on
    /// a later lookup.
    /// </summary>
    private static readonly Dictionary<string, PropertyInfo> Properties = PropertyMap.ToDictionary(
        pair => pair.Key,
        pair => typeof(ACadSharp.Tables.DimensionStyle).GetProperty(pair.Value) ?? throw new System.InvalidOperationException(pair.Value),
        System.StringComparer.OrdinalIgnoreCase
    );

    /// <summary>
    /// Returns null only when the variable has no mapped property. A property that holds null
    /// yields an empty string instead, which lets callers tell "unmapped" apart from "unset".
    /// </summary>
    public static object ReadDimensionValue(ACadSharp.Tables.DimensionStyle style, DimensionVariable variable)
    {
      if (!Properties.TryGetValue(variable.Name, out var property))
      {
        return null;
      }

      var value = property.GetValue(style);
      // Booleans become 1 or 0, and chars and enums become their integer value. Colors use 0 for
      // by block, 256 for by layer and otherwise the color index, and table references become
      // their name. Any other value goes through DimensionVariables.Normalize.
      object result = value switch
      {
        bool read => read ? 1 : 0,
        char read => (int)read,
        System.Enum read => System.Convert.ToInt32(read, CultureInfo.InvariantCulture),
        ACadSharp.Color read => read.IsByBlock ? 0 : read.IsByLayer ? 256 : read.Index,
        ACadSharp.Tables.BlockRecord read => read.Name,
        ACadSharp.Tables.LineType read => read.Name,
        ACadSharp.Tables.TextStyle read => read.Name,
        null => string.Empty,
        _ => DimensionVariables.Normalize(variable, value)
      };
      return result;
    }

    /// <summary>
    /// Reverses ReadDimensionValue and skips unmapped variables. The conversion is chosen by the
    /// property's declared type, not by the value's runtime type, so a value of 1.0 written to a
    /// bool property becomes true.
    /// </summary>
    public static void WriteDimensionValue(ACadSharp.Tables.DimensionStyle style, DimensionVariable variable, object value, CadDocument document)
    {
      if (!Properties.TryGetValue(variable.Name, out var property))
      {
        return;
      }

      var type = property.PropertyType;
      object converted;
      if (type == typeof(bool))
      {
        // Any nonzero number becomes true, so 2 gives true and 0 gives false.
        converted = System.Convert.ToInt32(value, CultureInfo.InvariantCulture) != 0;
      }
      else if (type == typeof(char))
      {
        converted = (char)System.Convert.ToInt32(value, CultureInfo.InvariantCulture);
      }
      else if (type.IsEnum)
      {
        converted = System.Enum.ToObject(type, System.Convert.ToInt32(value, CultureInfo.InvariantCulture));
      }
      else if (type == typeof(ACadSharp.Color))
      {
        var index = System.Convert.ToInt32(value, CultureInfo.InvariantCulture);
        // Mirrors the read encoding: 0 and 256 map back to the special colors, and any other index
        // is cast to short, so 7 gives new Color(7).
        converted = index switch
        {
          0 => ACadSharp.Color.ByBlock,
          256 => ACadSharp.Color.ByLayer,
          _ => new ACadSharp.Color((short)index)
        };
      }
      else if (type == typeof(ACadSharp.Tables.BlockRecord))
      {
        // An empty, non-string or unknown block name sets the reference to null.
        converted = value is string name && name.Length > 0 && document.BlockRecords.TryGetValue(name, out var table) ? table : null;
      }
      else if (type == typeof(ACadSharp.Tables.LineType))
      {
        converted = value is string name && name.Length > 0 && document.LineTypes.TryGetValue(name, out var lineType) ? lineType : null;
      }
      else if (type == typeof(ACadSharp.Tables.TextStyle))
      {
        // Unlike blocks and line types, an unknown or non-string text style leaves the property
        // unchanged instead of setting it to null.
        if (value is not string name || !document.TextStyles.TryGetValue(name, out var textStyle))
        {
          return;
        }

        converted = textStyle;
      }
      else if (type == typeof(short))
      {
        converted = (short)System.Convert.ToInt32(value, CultureInfo.InvariantCulture);
      }
      else if (type == typeof(double))
      {
        converted = System.Convert.ToDouble(value, CultureInfo.InvariantCulture);
      }
      else if (type == typeof(string))
      {
        converted = value as string ?? string.Empty;
      }
      else
      {
        // Any other property type goes through Convert.ChangeType, which throws when the value
        // cannot be converted.
        converted = System.Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
      }

      property.SetValue(style, converted);
    }

    /// <summary>
    /// Copies each mapped variable into the model. With normalize set, line type names go through
    /// ReadExchangeBlockName, so an empty name and the by-block and by-layer spellings are stored
    /// as single canonical strings.
    /// </summary>
    public static void CopyStyleToModel(ACadSharp.Tables.DimensionStyle style, JalteTia.Core.Model.DimensionStyle target, bool normalize = true)
    {
      foreach (var variable in DimensionVariables.All)
      {
        var value = ReadDimensionValue(style, variable);
        if (value is null)
        {
          continue;
        }
        if (normalize && variable.Kind == DimensionVariableKind.LineType)
        {
          if (value is string name)
          {
            value = ReadExchangeBlockName(name);
          }
        }
        target[variable.Name] = value;
      }

      // An empty text style value after the copy is replaced with StringTable.GetString15(), so
      // the model does not keep an empty text style name.
      if (target.Text(StringTable.GetString34()).Length == 0)
      {
        target[StringTable.GetString34()] = StringTable.GetString15();
      }
    }

    /// <summary>
    /// For each variable whose name, prefixed with StringTable.GetString204(), is not in
    /// projectOverrides, writes the variable's default into the header's override style. The text
    /// style default is also stored in DimensionTextStyleName, so both places in the header agree.
    /// </summary>
    public static void ApplyMissingHeaderOverrides(ACadSharp.Header.CadHeader header, HashSet<string> projectOverrides, CadDocument document)
    {
      foreach (var variable in DimensionVariables.All)
      {
        if (projectOverrides.Contains(StringTable.GetString204() + variable.Name))
        {
          continue;
        }

        // The default text style is created when absent, before it is written, because
        // WriteDimensionValue silently skips a name the document does not contain.
        if (variable.Name == StringTable.GetString34() && !document.TextStyles.Contains((string)variable.Default))
        {
          document.TextStyles.Add(new ACadSharp.Tables.TextStyle((string)variable.Default));
        }
        WriteDimensionValue(header.DimensionstyleOverrides, variable, variable.Default, document);
        if (variable.Name == StringTable.GetString34())
        {
          header.DimensionTextStyleName = (string)variable.Default;
        }
      }
    }

    /// <summary>
    /// Canonicalizes a line type name: an empty or by-block name becomes
    /// StringTable.GetString206(), a by-layer name becomes StringTable.GetString205(), and any
    /// other name is returned unchanged. Comparisons use this result, so different spellings of the
    /// same value count as equal.
    /// </summary>
    private static string ReadExchangeBlockName(string value)
    {
      if (value.Length == 0 || JalteTia.Core.Model.LineType.IsByBlock(value))
      {
        return StringTable.GetString206();
      }

      return JalteTia.Core.Model.LineType.IsByLayer(value)
          ? StringTable.GetString205()
          : value;
    }

    // Writes only the variables whose value differs from the stored style.
    public static void CopyModelToStyle(JalteTia.Core.Model.DimensionStyle source, ACadSharp.Tables.DimensionStyle style, CadDocument document)
    {
      foreach (var variable in DimensionVariables.All)
      {
        var current = ReadDimensionValue(style, variable);
        // Line type names are compared after canonicalization and without regard to case, so an
        // empty stored name and the model's by-block name count as equal and nothing is written.
        if (current is string text && variable.Kind == DimensionVariableKind.LineType
            && string.Equals(ReadExchangeBlockName(text), ReadExchangeBlockName((string)source[variable.Name]), System.StringComparison.OrdinalIgnoreCase))
        {
          continue;
        }
        // A null current value means the variable is unmapped; WriteDimensionValue then returns
        // without writing.
        if (current is not null && DimensionVariables.SameValue(variable, current, source[variable.Name]))
        {
          continue;
        }

        WriteDimensionValue(style, variable, source[variable.Name], document);
      }
    }

    public static void CopyHeaderToModel(ACadSharp.Header.CadHeader header, JalteTia.Core.Model.DimensionStyle target)
    {
      // Reads the override style without normalizing line types. CopyStyleToModel has already
      // replaced an empty text style with the fallback, so the raw value is read again here to
      // decide whether the header's own DimensionTextStyleName should win.
      CopyStyleToModel(header.DimensionstyleOverrides, target, false);
      var overrideTextStyle = ReadDimensionValue(header.DimensionstyleOverrides, DimensionVariables.All.First(v => v.Name == StringTable.GetString34())) as string;
      if (string.IsNullOrEmpty(overrideTextStyle))
      {
        // Uses the header's text style name, or StringTable.GetString15() when that name is null
        // or empty.
        target[StringTable.GetString34()] = string.IsNullOrEmpty(header.DimensionTextStyleName) ? StringTable.GetString15() : header.DimensionTextStyleName;
      }
      target[StringTable.GetString207()] = header.DimensionAltMzf;
      target[StringTable.GetString208()] = header.DimensionAltMzs ?? string.Empty;
      target[StringTable.GetString209()] = header.DimensionMzf;
      target[StringTable.GetString210()] = header.DimensionMzs ?? string.Empty;
      // Empty or null line type names from the header are stored as the by-block canonical string,
      // so these three model entries are never empty.
      target[StringTable.GetString211()] = ByBlockIfEmpty(header.DimensionLineType);
      target[StringTable.GetString212()] = ByBlockIfEmpty(header.DimensionTex1);
      target[StringTable.GetString213()] = ByBlockIfEmpty(header.DimensionTex2);
    }

    private static string ByBlockIfEmpty(string name)
    {
      return string.IsNullOrEmpty(name) ? StringTable.GetString206() : name;
    }

    // Keeps the file's spelling when it means the same value.
    private static string Unspec(string spec, string read)
    {
      // If the header holds "" and the model holds the by-block canonical name, both canonicalize
      // to the same string and the header's "" is kept. A null read always takes the model's
      // value.
      return read is not null && string.Equals(ReadExchangeBlockName(read), ReadExchangeBlockName(spec),
          System.StringComparison.OrdinalIgnoreCase)
          ? read
          : spec;
    }

    /// <summary>
    /// Writes the model back in three steps. Style variables are written only where they differ
    /// from the stored value. The three line type names go through Unspec, so an equivalent
    /// spelling already in the header is not rewritten. The four remaining fields are copied
    /// unconditionally.
    /// </summary>
    public static void CopyModelToHeader(JalteTia.Core.Model.DimensionStyle target, ACadSharp.Header.CadHeader header, CadDocument document)
    {
      CopyModelToStyle(target, header.DimensionstyleOverrides, document);
      header.DimensionLineType = Unspec(target.Text(StringTable.GetString211()), header.DimensionLineType);
      header.DimensionTex1 = Unspec(target.Text(StringTable.GetString212()), header.DimensionTex1);
      header.DimensionTex2 = Unspec(target.Text(StringTable.GetString213()), header.DimensionTex2);
      header.DimensionAltMzf = target.Real(StringTable.GetString207());
      header.DimensionAltMzs = target.Text(StringTable.GetString208());
      header.DimensionMzf = target.Real(StringTable.GetString209());
      header.DimensionMzs = target.Text(StringTable.GetString210());
    }
  }
}
