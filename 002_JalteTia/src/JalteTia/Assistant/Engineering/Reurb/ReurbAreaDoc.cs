using JalteTia.Core;
using JalteTia.Editor;
using JalteTia.Geo;

namespace JalteTia.Assistant.Engineering.Reurb;

/// <summary>Documento de uma área pública (rua ou matriz), levantado do estado do desenho.</summary>
public sealed record ReurbAreaDoc(
	ulong Handle, IReadOnlyList<ulong> Handles, string Title, string FileName,
	bool Street, Func<ReurbMemorialData> Memorial, Func<DocSketchData>? Sketch);
