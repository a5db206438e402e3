namespace JalteTia.Assistant.Engineering.Division;

/// <summary>
/// How serious one of the observations coming after a division is &mdash; the text the
/// memorial gives place to only as they carry a cautionary, deviation and warning note.
/// </summary>
public enum DivisionIssueLevel
{
    /// <summary>
    /// Registering something nothing asked to change.
    /// </summary>
    Info,

    /// <summary>
    /// Something that justifies a cautionary note.
    /// </summary>
    Warning,

    /// <summary>
    /// A deviation &mdash; the plot came out of the survey.
    /// </summary>
    Error
}
