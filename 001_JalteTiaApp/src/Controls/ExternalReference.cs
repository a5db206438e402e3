/*
 * Formats a reference's size, date and one-line summary for display; a missing size or date gives
 * empty text.
 */
using System.Globalization;

namespace JalteTia.App.Controls;

// One row of the external-references panel.
public sealed record ExternalReference(string Name, string Kind, string Status, string SavedPath, string FoundAt, long? Size, DateTime? Date, int Count, bool IsImage, string System)
{
    /// <summary>
    /// Below 1048576 bytes the size is divided by 1024, otherwise by 1048576: 2048 gives 2, 3145728
    /// gives 3.
    /// </summary>
    public string SizeText => Size is not long val ? string.Empty : (val < 1048576 ? ((double)val / 1024.0).ToString(lR.dph, CultureInfo.GetCultureInfo(Il.gIZ)) + lR.dqh : ((double)val / 1048576.0).ToString(lR.dqr, CultureInfo.GetCultureInfo(Il.gIZ)) + lR.dri);
    public string DateText => Date is not DateTime value ? string.Empty : value.ToString(Il.gis, CultureInfo.GetCultureInfo(Il.gIZ));
    public override string ToString()
    {
        return Name + " · " + Status + " · " + Kind + " · " + SizeText + " · " + SavedPath;
    }
}
