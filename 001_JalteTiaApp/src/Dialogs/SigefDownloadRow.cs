using System.Linq;

using JalteTia.Assistant.Engineering;
using JalteTia.Assistant.Engineering.SigefParcels;
using JalteTia.Geo.Sigef;

namespace JalteTia.App.Dialogs;

/// <summary>A row of the downloads list: a memorial page (a caption), an unread file (its header to adjust so
/// it is recognized) or a parcel (an extracted feature — its code, owner, area, vertices and file).
/// <see cref="Key"/> applies only to a parcel row; the rest stay empty.</summary>
public sealed record SigefDownloadRow(SigefDownload Download, int Parcel)
{
    /// <summary>A memorial page — a caption, not a feature.</summary>
    public bool IsMemorial => Download.IsMemorial;

    /// <summary>A downloaded file with no feature recognized — a row to adjust so it is recognized; never a
    /// memorial.</summary>
    public bool IsUnread => !IsMemorial && !Download.File.Recognized;

    /// <summary>This row's key — parcel rows only; the rest are empty.</summary>
    public string Key => IsUnread || IsMemorial
        ? string.Empty
        : SigefParcelImport.KeyOf(Download.File, Parcel);

    /// <summary>The caption. A memorial's is its file name; an unread file's its name, problem and header;
    /// a parcel's the shortened code, owner (or "empty"), area, vertices, CRS and file, the empty cells left
    /// out.</summary>
    public string Text
    {
        get
        {
            var file = Download.File;
            if (IsMemorial)
            {
                return "Memorial: " + file.FileName;
            }

            // Checked after the memorial test, so a memorial is never shown as unread even when
            // its file is not recognized.
            if (IsUnread)
            {
                return file.FileName + " — " + file.Problem
                    + (file.Header.Length > 0 ? " · header: " + file.Header : string.Empty);
            }

            // Reached only for a parcel row, so Parcel must be a valid index into the file's
            // parcels.
            var parcel = file.Parcels[Parcel];
            // Only the first 8 characters of the code are shown; a shorter code is shown whole,
            // since slicing past its end would throw.
            var code = parcel.Code.Length > 8 ? parcel.Code[..8] : parcel.Code;
            // Empty cells are dropped before joining, so a parcel with no CRS reads "code — owner
            // — 1.5 ha — 4 vértices — file" with no doubled separator.
            return string.Join(" — ", new[]
            {
                code,
                parcel.Denominacao.Length > 0 ? parcel.Denominacao : "(sem detentor)",
                SigefParcelImport.Hectares(parcel.AreaHa) + " ha",
                SigefParcelImport.Count(parcel.Vertices.Count, "vértice", "vértices"),
                parcel.Crs,
                file.FileName,
            }.Where(s => s.Length > 0));
        }
    }
}
