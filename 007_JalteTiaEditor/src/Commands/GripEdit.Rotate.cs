using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;

namespace JalteTia.Editor.Commands;

public static partial class GripEdit
{
    /// <summary>
    /// The rotate grip mode: an angle (typed or picked around the base point) turns the entities
    /// about the base point; with a reference angle set, the turn is the new angle minus it.
    /// </summary>
    private static async Task<EditStep> RotateStepAsync(EditorSession session, List<Entity> entities, EditBase state)
    {
        var basePoint = state.BasePoint;
        var reference = state.Reference.GetValueOrDefault(0.0);
        var result = await session.GetAngleAsync(new AnglePrompt
        {
            Message = GripStrings.RotatePrompt,
            Keywords = GripKeywords,
            BasePoint = basePoint,
            AllowNone = true,
            Preview = point => ArcMath.Distance2d(basePoint, point) > 1e-12
                ? LinearTransforms.Preview(entities,
                    LinearTransforms.Rotate(basePoint, ArcMath.AngleOf(basePoint, point) - reference), session.TextOptions)
                : Array.Empty<Entity>()
        });

        var step = ParseStep(result);
        if (step.HasValue)
        {
            if (step.Value.Kind != StepKind.Reference)
                return step.Value;

            var referenceResult = await session.GetAngleAsync(new AnglePrompt
            {
                Message = GripStrings.Reference,
                BasePoint = basePoint
            });
            if (referenceResult.IsOk)
                state.Reference = referenceResult.Value;
            return new EditStep(StepKind.Retry);
        }

        return Place(session, entities, state, GripMode.Rotate,
            LinearTransforms.Rotate(basePoint, result.Value - reference));
    }
}
