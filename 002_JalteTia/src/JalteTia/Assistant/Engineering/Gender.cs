namespace JalteTia.Assistant.Engineering;

/// <summary>Customary document gender (affects "qualificado/a", "presente/ausente", "acima qualificado/a").</summary>
public enum Gender
{
    /// <summary>Unknown/neutral — use paired forms ("qualificado(a)").</summary>
    Unknown,

    /// <summary>Male.</summary>
    Male,

    /// <summary>Female.</summary>
    Female
}
