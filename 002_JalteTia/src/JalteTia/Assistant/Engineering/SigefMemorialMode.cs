namespace JalteTia.Assistant.Engineering;

/// <summary>How complete the spot data is carried into the memorial.</summary>
public enum SigefMemorialMode
{
    /// <summary>The whole data pack &mdash; the perimeter's points with all their columns,
    /// each part in its table, the index and, in the appendix, the attachments printed.
    /// What goes with the project.</summary>
    Project,

    /// <summary>The identification of what was imported &mdash; the point set, the spots of
    /// each part by number, the registrations &mdash; without the tables of values: the
    /// reference of what was generated, so the documentation can put in the text the note
    /// that points the reader to it.</summary>
    Reference
}
