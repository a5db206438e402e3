namespace JalteTia.Assistant.Engineering;

/// <summary>De onde veio cada recurso — padrão da fábrica ou personalizado da <c>Perfil</c>.</summary>
public enum CompanySource
{
    /// <summary>Padrão embutido na fábrica.</summary>
    Factory,

    /// <summary>Da <c>Perfil</c> do usuário (sobrepõe o padrão).</summary>
    Profile,

    /// <summary>Do projeto aberto (mais específico).</summary>
    Project
}
