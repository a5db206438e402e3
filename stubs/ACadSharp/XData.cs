// Stands in for ACadSharp.XData: extended data (group codes 1000..1071) attached to objects per application.
using ACadSharp.Tables;

namespace ACadSharp.XData;

/// <summary>One extended-data value.</summary>
public abstract class ExtendedDataRecord
{
    /// <summary>DXF group code of the value.</summary>
    public abstract int Code { get; }
    /// <summary>The value as an object.</summary>
    public abstract object RawValue { get; }
}

public abstract class ExtendedDataRecord<T> : ExtendedDataRecord
{
    protected ExtendedDataRecord(T value) { Value = value; }
    public T Value { get; set; }
    public override object RawValue => Value;
}

/// <summary>A record that holds the handle of another object.</summary>
public interface IExtendedDataHandleReference
{
    ulong Value { get; }
}

public class ExtendedDataString : ExtendedDataRecord<string>
{
    public ExtendedDataString(string value) : base(value) { }
    public override int Code => 1000;
}

public class ExtendedDataControlString : ExtendedDataRecord<char>
{
    public ExtendedDataControlString(bool isClosing) : base(isClosing ? '}' : '{') { }
    public bool IsClosing => Value == '}';
    public override int Code => 1002;
}

public class ExtendedDataLayer : ExtendedDataRecord<ulong>, IExtendedDataHandleReference
{
    public ExtendedDataLayer(ulong handle) : base(handle) { }
    public override int Code => 1003;
}

public class ExtendedDataBinaryChunk : ExtendedDataRecord<byte[]>
{
    public ExtendedDataBinaryChunk(byte[] value) : base(value) { }
    public override int Code => 1004;
}

public class ExtendedDataHandle : ExtendedDataRecord<ulong>, IExtendedDataHandleReference
{
    public ExtendedDataHandle(ulong handle) : base(handle) { }
    public override int Code => 1005;
}

public class ExtendedDataCoordinate : ExtendedDataRecord<CSMath.XYZ>
{
    public ExtendedDataCoordinate(CSMath.XYZ value) : base(value) { }
    public override int Code => 1010;
}

public class ExtendedDataReal : ExtendedDataRecord<double>
{
    public ExtendedDataReal(double value) : base(value) { }
    public override int Code => 1040;
}

public class ExtendedDataDistance : ExtendedDataRecord<double>
{
    public ExtendedDataDistance(double value) : base(value) { }
    public override int Code => 1041;
}

public class ExtendedDataScale : ExtendedDataRecord<double>
{
    public ExtendedDataScale(double value) : base(value) { }
    public override int Code => 1042;
}

public class ExtendedDataInteger16 : ExtendedDataRecord<short>
{
    public ExtendedDataInteger16(short value) : base(value) { }
    public override int Code => 1070;
}

public class ExtendedDataInteger32 : ExtendedDataRecord<int>
{
    public ExtendedDataInteger32(int value) : base(value) { }
    public override int Code => 1071;
}

/// <summary>The extended data one application attached to an object.</summary>
public class ExtendedData
{
    public ExtendedData() { }
    public ExtendedData(IEnumerable<ExtendedDataRecord> records) { Records.AddRange(records); }
    public List<ExtendedDataRecord> Records { get; } = new();
}

/// <summary>Extended data of an object, by application id.</summary>
public class ExtendedDataDictionary : IEnumerable<KeyValuePair<AppId, ExtendedData>>
{
    private readonly List<KeyValuePair<AppId, ExtendedData>> entries = new();

    public int Count => entries.Count;

    public void Add(AppId app, ExtendedData data)
    {
        Remove(app.Name);
        entries.Add(new(app, data));
    }

    public bool TryGet(string appName, out ExtendedData data)
    {
        foreach (KeyValuePair<AppId, ExtendedData> e in entries)
            if (string.Equals(e.Key.Name, appName, StringComparison.OrdinalIgnoreCase)) { data = e.Value; return true; }
        data = null;
        return false;
    }

    public bool ContainsKey(string appName) => TryGet(appName, out _);

    public bool Remove(string appName) => entries.RemoveAll(e => string.Equals(e.Key.Name, appName, StringComparison.OrdinalIgnoreCase)) > 0;

    public void Clear() => entries.Clear();

    internal ExtendedDataDictionary Clone()
    {
        ExtendedDataDictionary clone = new();
        foreach (KeyValuePair<AppId, ExtendedData> e in entries) clone.entries.Add(new(e.Key, new ExtendedData(e.Value.Records)));
        return clone;
    }

    public IEnumerator<KeyValuePair<AppId, ExtendedData>> GetEnumerator() => entries.GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}
