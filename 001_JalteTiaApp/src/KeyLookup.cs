namespace JalteTia.App;

/// <summary>A key-taking lookup of a table no file holds: it returns its key; nothing is decoded here.</summary>
internal sealed class KeyLookup
{
    public string this[string key] => key;
}
