namespace JalteTia.Assistant.Engineering.SigefParcels;

/// <summary>
/// Result facts returned by the private SIGEF parcel tools.
/// </summary>
public sealed record SigefParcelResult(
 SigefParcelMode Mode,
 int Parcels,
 int Markers,
 int LinkedSides,
 int Moved,
 int Completed,
 IReadOnlyList<string> Notes)
{
 /// <summary>Parcel polygons authored by the operation.</summary>
 public IReadOnlyList<JalteTia.Core.Entities.Entity> Outlines { get; init; } = Array.Empty<JalteTia.Core.Entities.Entity>();

 /// <summary>Compact chat-safe summary without parcel names, coordinates, files, credits or bridge details.</summary>
 public string Summary
 {
 get
 {
 List<string> summary=new();
 if(Mode==SigefParcelMode.Imovel)
 {
 summary.Add(SigefParcelImport.Count(Parcels,"parcel","parcels")+Localization.StringTable.bRu());
 if(Markers>0)summary.Add(SigefParcelImport.Count(Markers,"vertex mark","vertex marks"));
 // Always adds a part, so an import summary reports zero shared limits explicitly.
 summary.Add(LinkedSides>0?SigefParcelImport.Count(LinkedSides,"shared limit","shared limits")+" linked":"no shared limits linked");
 }
 else
 {
 // Any mode other than Importer is summarized as a peel.
 summary.Add(Parcels>0?"Peeled "+SigefParcelImport.Count(Parcels,"parcel","parcels"):"no parcels peeled");
 if(Completed>0)summary.Add(SigefParcelImport.Count(Completed,"outline completed","outlines completed"));
 }
 // Moved objects are reported in both modes.
 if(Moved>0)summary.Add(SigefParcelImport.Count(Moved,"object moved home","objects moved home"));
 // Trailing periods are trimmed from each note so the joined text ends with exactly one period;
 // with no notes the summary parts alone are joined.
 return string.Join("; ",summary.Concat(Notes.Select(static n=>n.TrimEnd('.'))))+".";
 }
 }
}
