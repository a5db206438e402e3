using JalteTia.Core.Entities;
using JalteTia.Editor.Input;

namespace JalteTia.Editor;

/// <summary>
/// Asks for an object instead of a point. The prompt is asked again for as long as
/// a click hits nothing, so no command has to write that loop by hand.
/// </summary>
public static class ObjectPicker
{
    /// <summary>
    /// Returns the first answer that is not a miss. With requireHit false a click on nothing comes
    /// back as an Ok result with a null Hit, and the caller has to deal with it.
    /// </summary>
    public static async Task<PromptResult> PickAsync(
        EditorSession session, PointPrompt prompt, bool requireHit = true)
    {
        // Pick is checked before the first prompt because the loop's retry message names the
        // filter. Without a filter the loop could not say what was missed.
        var filter = prompt.Pick ?? throw new ArgumentException(
            "PickAsync wants prompt.Pick set to something that says what it expects.", nameof(prompt));

        // Only an Ok result with no hit goes round again. Each pass asks the operator once more,
        // so the loop ends only when the operator answers.
        while (true)
        {
            var result = await session.GetPointAsync(prompt)!;

            // Cancel, Escape, a keyword – all of them mean what they say.
            if (!result.IsOk || result.Hit is not null || !requireHit)
                return result;

            // Tell the operator the click missed, then ask again.
            session.WriteLine(NothingMessage(filter));
        }
    }

    /// <summary>
    /// The short form: builds the point prompt from a message, a filter and optional
    /// keywords, with the object cursor switched on.
    /// </summary>
    public static Task<PromptResult> PickAsync(
        EditorSession session, string message, PickFilter filter,
        KeywordList? keywords = null, bool allowNone = false, bool requireHit = true) =>
        PickAsync(session, new PointPrompt
        {
            Message   = message, Pick      = filter, ObjectCursor = true,
            Keywords  = keywords ?? KeywordList.None, AllowNone    = allowNone,
        }, requireHit);

    public static string NothingMessage(PickFilter filter) => $"No {filter.Name} there.";
}

/// <summary>
/// The conversions between the document's insertion units and millimetres or metres.
/// </summary>
public static class PaperUnits
{
    /// <summary>
    /// Insertion unit codes 4, 5, 1 and 2 map to 1, 0.1, 1/25.4 and 1/304.8 units per millimetre.
    /// Any other code, including zero, is taken as 0.001 units per millimetre.
    /// </summary>
    public static double UnitsPerMm(Core.Model.Document d) => d.Settings.InsertionUnits switch
    {
        4 => 1e+0,
        5 => 1e-1,
        1 => 1.0 / 25.4,
        2 => 1d / 304.8,
        _ => 1e-3,
    };

    /// <summary>
    /// This inverts units-per-millimetre and scales it to metres. For code 5, 1 / (0.1 * 1000)
    /// gives 0.01 metres per unit. For code 1 it gives 0.0254.
    /// </summary>
    public static double MetersPerUnit(Core.Model.Document d) => 1.0 / (UnitsPerMm(d) * 1000.0);
}

/// <summary>
/// Which things, when one is hit, means <em>all of them</em>. A bit field, so that
/// styles can be combined.
/// </summary>
public static class PickStyle
{
    /// <summary>A member of a selectable group is selected together with its whole group.</summary>
    public const int Groups = 1;

    /// <summary>An associative hatch is selected together with its boundary objects.</summary>
    public const int AssociativeHatch = 2;

    /// <summary>
    /// Expand an accepted pick into the set that actually moves.
    ///
    /// Only entities of the current space that are not on a frozen layer are added.
    /// Order within the result is preserved and nothing is added twice.
    /// </summary>
    public static List<Entity> Expand(Core.Model.Document document, List<Entity> found, int pickStyle)
    {
        // An empty pick, or a style with neither bit set, returns the caller's own list rather
        // than a copy.
        if (found.Count == 0 || (pickStyle & (Groups | AssociativeHatch)) == 0)
            return found;

        // Index by reference, because that is what the drag has to be able to move on
        var live  = new HashSet<Entity>(document.CurrentSpace.Entities, ReferenceEqualityComparer.Instance);
        // This starts out holding the found entities, so an entity that was already picked is
        // never added a second time.
        var seen  = new HashSet<Entity>(found, ReferenceEqualityComparer.Instance);
        var added = new List<Entity>(found);

        // An entity is added only if it is in the current space and its layer is not frozen. This
        // applies to group members and hatch boundaries alike, but never to the entities that were
        // originally found.
        void Add(Entity e)
        {
            if (!live.Contains(e) || e.Layer.IsFrozen) return;
            if (seen.Add(e)) added.Add(e);
        }

        if ((pickStyle & Groups) is not 0 && document.Groups.Count > 0)
        {
            // Membership is tested against seen, which already holds every found entity. The group
            // list is copied first, so adding members while iterating does not touch the sequence
            // being filtered.
            foreach (var g in document.Groups.Where(
                         g => g.IsSelectable && g.Entities.Exists(seen.Contains)).ToList())
                g.Entities.ForEach(Add);
        }

        // This step runs after the group expansion, so hatches that joined through a group also
        // bring their boundaries. Boundaries added here are not expanded again into their own
        // groups.
        if ((pickStyle & AssociativeHatch) is not 0)
        {
            // Every associative hatch in the set so far, including those that came in
            // with a group, brings its boundaries along
            foreach (var h in added.OfType<Hatch>().Where(b => b.IsAssociative).ToList())
                h.BoundaryObjects.ForEach(Add);
        }

        return added;
    }
}
