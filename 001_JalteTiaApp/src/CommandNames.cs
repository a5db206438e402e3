namespace JalteTia.App;

/// <summary>Names of the window's own commands; each holds its own name.</summary>
internal static class CommandNames
{
    public const string ProjectSetup = nameof(ProjectSetup);
    public const string ProjectSetupEnglish = nameof(ProjectSetupEnglish);
}
