/*
 * Reads and writes dimension variable overrides stored as extended data on a CAD object, under the
 * application name StringTable.GetString358(). The section starts with the string record
 * StringTable.GetString359() and an opening control record. It continues with pairs of a 16-bit
 * code record and a value record, and it ends at a closing control record. EnumerateDimensionData
 * walks those pairs into name and value tuples. WriteDimensionData rebuilds the section from a
 * dictionary, converting values with Convert and registering the application id in the document
 * when it is absent.
 */
using ACadSharp;
using ACadSharp.XData;
using Resources;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using JalteTia.Core.Model;

namespace CadConversion
{
  internal static class XDataDimensionWriter
  {
    private const string AcadAppId = "ACAD";
    private const string DimStyleKey = "DSTYLE";

    public static IEnumerable<(string Key, object Value)> EnumerateDimensionData(CadObject style, CadDocument document)
    {
      if (!style.ExtendedData.TryGet(StringTable.GetString358(), out var extended))
      {
        yield break;
      }

      var records = extended.Records;
      var start = records.FindIndex(x => x is ExtendedDataString text && text.Value == StringTable.GetString359());
      if (start < 0)
      {
        yield break;
      }

      // Between the marker and the closing control record, each 16-bit record is taken as a code
      // and the record after it as its value. Any other record, including the opening control
      // record, is skipped, and a pair with an unknown code is consumed without being yielded.
      for (var i = start + 1; i < records.Count; i++)
      {
        var current = records[i];
        if (current is ExtendedDataControlString control && control.IsClosing)
        {
          break;
        }
        if (current is not ExtendedDataInteger16 tag || i + 1 >= records.Count)
        {
          continue;
        }

        var valueRecord = records[++i];
        var variable = DimensionVariables.FindByCode(tag.Value);
        if (variable is null)
        {
          continue;
        }

        // Handle values resolve to the referenced table entry's name, or to an empty string when
        // the handle does not point to a table entry. 16-bit integers are widened to int.
        object value = valueRecord switch
        {
          IExtendedDataHandleReference reference => Resolve(document, reference.Value),
          ExtendedDataString text => text.Value,
          ExtendedDataReal real => real.Value,
          ExtendedDataInteger16 int16 => (int)int16.Value,
          ExtendedDataInteger32 int32 => int32.Value,
          _ => (object)valueRecord.RawValue
        };
        if (value is null)
        {
          continue;
        }

        yield return (variable.Name, DimensionVariables.Normalize(variable, value));
      }
    }

    public static void WriteDimensionData(CadObject style, IReadOnlyDictionary<string, object> variables, CadDocument document)
    {
      var records = new List<ExtendedDataRecord>();
      if (style.ExtendedData.TryGet(StringTable.GetString358(), out var extended))
      {
        records.AddRange(extended.Records);
        // Drop the existing section so the new one is appended once.
        var start = records.FindIndex(x => x is ExtendedDataString text && text.Value == StringTable.GetString359());
        if (start >= 0)
        {
          var end = records.FindIndex(start, x => x is ExtendedDataControlString control && control.IsClosing);
          // Without a closing record, removal runs from the marker to the end of the list; with
          // start 2 and 5 records, indices 2 to 4 are removed.
          records.RemoveRange(start, (end < 0 ? records.Count - 1 : end) - start + 1);
        }
      }

      // Names unknown to DimensionVariables or with negative codes are dropped. Sorting by code
      // makes the record order independent of dictionary order.
      var values = variables
          .Select(pair => (Variable: DimensionVariables.Find(pair.Key), pair.Value))
          .Where(o => o.Variable is not null && o.Variable.Code >= 0)
          .OrderBy(o => o.Variable.Code)
          .ToList();
      // With no values the section is left out, so writing an empty dictionary only removes an
      // existing section.
      if (values.Count > 0)
      {
        records.Add(new ExtendedDataString(StringTable.GetString359()));
        records.Add(new ExtendedDataControlString(false));
        foreach (var (variable, value) in values)
        {
          var record = Convert(variable, value, document);
          if (record is null)
          {
            continue;
          }
          records.Add(new ExtendedDataInteger16((short)variable.Code));
          records.Add(record);
        }
        records.Add(new ExtendedDataControlString(true));
      }

      // An existing extended data entry is overwritten in place, even when the rebuilt record list
      // is empty.
      if (extended is not null)
      {
        extended.Records.Clear();
        extended.Records.AddRange(records);
        return;
      }
      if (records.Count == 0)
      {
        return;
      }
      if (!document.AppIds.TryGetValue(StringTable.GetString358(), out var appId))
      {
        appId = new ACadSharp.Tables.AppId(StringTable.GetString358());
        document.AppIds.Add(appId);
      }
      style.ExtendedData.Add(appId, new ExtendedData(records));
    }

    /// <summary>
    /// A text value under code 340 becomes a text style handle, or null when the style is missing.
    /// An unknown block name becomes handle 0, and an unknown line type returns null, which drops
    /// the pair. Kinds other than real, angle, text, block and line type are written as a 16-bit
    /// integer cast to short.
    /// </summary>
    private static ExtendedDataRecord Convert(DimensionVariable variable, object value, CadDocument document)
    {
      switch (variable.Kind)
      {
        case DimensionVariableKind.Real:
        case DimensionVariableKind.Angle:
          return new ExtendedDataReal(System.Convert.ToDouble(value, CultureInfo.InvariantCulture));
        case DimensionVariableKind.Text:
          if (variable.Code == 340)
          {
            return document.TextStyles.TryGetValue((string)value, out var style) ? new ExtendedDataHandle(style.Handle) : null;
          }
          return new ExtendedDataString((string)value);
        case DimensionVariableKind.Block:
          {
            var name = (string)value;
            return new ExtendedDataHandle(string.IsNullOrEmpty(name) || !document.BlockRecords.TryGetValue(name, out var record) ? 0UL : record.Handle);
          }
        case DimensionVariableKind.LineType:
          {
            var name = (string)value;
            return string.IsNullOrEmpty(name) || !document.LineTypes.TryGetValue(name, out var lineType) ? null : new ExtendedDataHandle(lineType.Handle);
          }
        default:
          return new ExtendedDataInteger16((short)System.Convert.ToInt32(value, CultureInfo.InvariantCulture));
      }
    }

    private static string Resolve(CadDocument document, ulong handle)
    {
      return document.GetCadObject(handle) is ACadSharp.Tables.TableEntry tableEntry ? tableEntry.Name : string.Empty;
    }
  }
}
