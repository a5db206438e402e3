namespace JalteTia.Geo.Sigef;

public static partial class SigefParcelFiles
{
	/// <summary>
	/// A SIGEF vertices or limits CSV read from disk is joined with its partner: the first other
	/// CSV in the same folder of the opposite kind whose merge with it is recognised. Without a
	/// partner the file comes back as read.
	/// </summary>
	private static SigefParcelFile WithPartner(SigefParcelFile file)
	{
		if (file.Kind is not (SigefCsvKind.Vertices or SigefCsvKind.Limits) || !file.Recognized || file.Path.Length == 0)
			return file;
		var folder = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(file.Path));
		if (folder is null || !Directory.Exists(folder)) return file;
		var wanted = file.Kind == SigefCsvKind.Vertices ? SigefCsvKind.Limits : SigefCsvKind.Vertices;
		foreach (var other in Directory.EnumerateFiles(folder, "*.csv").Order(StringComparer.Ordinal))
		{
			if (string.Equals(System.IO.Path.GetFullPath(other), System.IO.Path.GetFullPath(file.Path), StringComparison.Ordinal)) continue;
			SigefCsvKind kind;
			try { kind = SniffCsvKind(other); }
			catch (Exception e) when (e is IOException or UnauthorizedAccessException) { continue; }
			if (kind != wanted) continue;
			var partner = Read(System.IO.Path.GetFileName(other), File.ReadAllBytes(other), other);
			var merged = file.Kind == SigefCsvKind.Vertices
				? SigefParcelMerge.Merge(file, partner)
				: SigefParcelMerge.Merge(partner, file);
			if (merged.Recognized) return merged;
		}
		return file;
	}
}
