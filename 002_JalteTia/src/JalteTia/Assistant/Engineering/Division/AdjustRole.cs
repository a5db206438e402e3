namespace JalteTia.Assistant.Engineering.Division;

/// <summary>
/// What one surveyed spot accomplishes in a survey of adjusting &mdash; given in the
/// spot's own data (ROLE on the XDATA), and when it says nothing the element's layer
/// is read, because there the role is part of the drawing's convention.
/// </summary>
public enum AdjustRole
{
    /// <summary>
    /// It enters the adjustment as a fixed anchor &mdash; an existing perimeter point
    /// whose position the export keeps and must carry through.
    /// </summary>
    Entry,

    /// <summary>
    /// It is a requested exit &mdash; a point the section must pass by, which the
    /// adjustment reports how much it moved.
    /// </summary>
    Exit,

    /// <summary>
    /// It only defines how the plan went around the point being measured (a reference
    /// in the background) and does not belong to the adjustment.
    /// </summary>
    Break
}
