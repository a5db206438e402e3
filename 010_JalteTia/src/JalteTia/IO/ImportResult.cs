using JalteTia.Core.Model;

namespace JalteTia.IO;

/// <summary>The document an import produced and the report on what it cost.</summary>
public sealed record ImportResult(Document Document, ImportReport Report);
