// Names the main window reads that no table holds: each returns its own name; no text is decoded here.
namespace JalteTia.Core;

public static class Concepts
{
    public static class Panels
    {
        public static string Assistant => nameof(Assistant);
    }

    public static class Labels
    {
        public static string AssistantEditStep => nameof(AssistantEditStep);
    }
}
