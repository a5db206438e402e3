namespace JalteTia.Assistant.Engineering;

/// <summary>What became of one file of a point import.</summary>
public enum ImportFileOutcome
{
    /// <summary>Its points were read and go into the drawing.</summary>
    Imported,

    /// <summary>The file held no point lines the profile could read; it is reported and left alone.</summary>
    NotPointData,
}
