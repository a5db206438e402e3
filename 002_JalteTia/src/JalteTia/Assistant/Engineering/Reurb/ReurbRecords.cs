namespace JalteTia.Assistant.Engineering.Reurb;

/// <summary>Um equipamento público do núcleo (escola, posto, rede...), com a posição quando marcada.</summary>
public sealed class ReurbEquipment
{
    /// <summary>Tipo (<see cref="ReurbLists.EquipmentKinds"/>).</summary>
    public string Kind { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;

    /// <summary>Coordenada E em metros, quando marcada no desenho.</summary>
    public double? East { get; set; }

    /// <summary>Coordenada N em metros, quando marcada no desenho.</summary>
    public double? North { get; set; }

    /// <summary>O nome dado ao equipamento.</summary>
    public string Title => Name.Trim();
}

/// <summary>Os dados de uma matrícula (ou transcrição) que o polígono do desenho representa.</summary>
public sealed class ReurbRegistrationData
{
    public string Registration { get; set; } = string.Empty;

    /// <summary>O cartório de registro de imóveis.</summary>
    public string Office { get; set; } = string.Empty;

    /// <summary>O CNS do cartório.</summary>
    public string Cns { get; set; } = string.Empty;

    /// <summary>O proprietário registrado.</summary>
    public string Owner { get; set; } = string.Empty;

    /// <summary>De onde veio o polígono (<see cref="ReurbLists.RegistrationSources"/>).</summary>
    public string Source { get; set; } = string.Empty;

    public ReurbRegistrationData Clone() => (ReurbRegistrationData)MemberwiseClone();
}
