// Resource classes the command names, prompts and messages come from. No table in the project holds
// these entries, so each getter returns its own name (a keyed lookup returns its key, a lookup with a
// fallback returns the fallback): command names stay unique and findable.

namespace JalteTia.Editor;

partial class EditorSession
{
    private static class Strings
    {
        public const string And = nameof(And);
        public const string Base = nameof(Base);
        public const string Enter_a_value_greater_than_0 = nameof(Enter_a_value_greater_than_0);
        public const string Enter_an_angle_in_which_to_rotate = nameof(Enter_an_angle_in_which_to_rotate);
        public const string Enter_an_integer_value = nameof(Enter_an_integer_value);
        public const string First_track_point = nameof(First_track_point);
        public const string Invalid_keyword = nameof(Invalid_keyword);
        public const string Invalid_point = nameof(Invalid_point);
        public const string Invalid_point_5 = nameof(Invalid_point_5);
        public const string Offset = nameof(Offset);
        public const string Or = nameof(Or);
        public const string Specify_a_point_or = nameof(Specify_a_point_or);
        public const string Specify_an_angle_for_the_reference_line = nameof(Specify_an_angle_for_the_reference_line);
        public const string The_first_point_of_the_midpointSpecify_for_mid_point = nameof(The_first_point_of_the_midpointSpecify_for_mid_point);
        public const string The_second_point_of_the_midpointSpecify_for_mid_point = nameof(The_second_point_of_the_midpointSpecify_for_mid_point);
        public const string Type_coordinates_1_3_or_to_ = nameof(Type_coordinates_1_3_or_to_);
    }
}
