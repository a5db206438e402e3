namespace JalteTia.App;

/// <summary>A point-import script that failed; the message says where.</summary>
public sealed class ScriptError(string message, Exception? inner = null) : Exception(message, inner);
