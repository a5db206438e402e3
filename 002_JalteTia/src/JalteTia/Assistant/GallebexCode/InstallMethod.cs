namespace JalteTia.Assistant.GallebexCode;

/// <summary>How the Gallebex CLI will be installed.</summary>
public enum InstallMethod
{
    /// <summary>Via WinGet (the supported route on managed machines).</summary>
    WinGet,

    /// <summary>Via the Anthropic script (a fallback).</summary>
    PowerShell
}
