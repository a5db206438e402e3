namespace JalteTia.Assistant.Engineering.Reurb;

/// <summary>Uma pessoa da ficha: identificação, profissão e filiação.</summary>
public class ReurbPerson
{
    public string Name { get; set; } = string.Empty;
    public string Cpf { get; set; } = string.Empty;
    public string Rg { get; set; } = string.Empty;
    public string RgIssuer { get; set; } = string.Empty;

    /// <summary>Starts as the usual nationality; a blank person is made with it set empty.</summary>
    public string Nationality { get; set; } = "brasileiro(a)";

    public string Profession { get; set; } = string.Empty;
    public string Mother { get; set; } = string.Empty;
    public string Father { get; set; } = string.Empty;

    /// <summary>Only the digits of <see cref="Cpf"/>.</summary>
    public string CpfDigits => new(Cpf.Where(char.IsDigit).ToArray());

    /// <summary>Nothing that names the person was filled in (the nationality alone does not count).</summary>
    public virtual bool IsEmpty =>
        Name.Trim().Length == 0 && CpfDigits.Length == 0 && Rg.Trim().Length == 0 && RgIssuer.Trim().Length == 0
        && Profession.Trim().Length == 0 && Mother.Trim().Length == 0 && Father.Trim().Length == 0;
}

/// <summary>Um ocupante (titular) de lote: a pessoa, o estado civil, o contato, a renda e o cônjuge.</summary>
public sealed class ReurbOccupant : ReurbPerson
{
    public string MaritalStatus { get; set; } = string.Empty;
    public string PropertyRegime { get; set; } = string.Empty;
    public string Address { get; set; } = string.Empty;
    public string Phone { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string Income { get; set; } = string.Empty;
    public ReurbPerson? Spouse { get; set; }

    /// <summary>Deep copy by JSON round trip, like <see cref="ReurbLotData.Clone"/>, so the spouse is not shared.</summary>
    public ReurbOccupant Clone() => System.Text.Json.JsonSerializer.Deserialize<ReurbOccupant>(System.Text.Json.JsonSerializer.Serialize(this))!;

    /// <summary>Married or in a stable union (<see cref="ReurbLists.MaritalStatus"/>), so a spouse is asked for.</summary>
    public bool HasPartner =>
        MaritalStatus.Trim().StartsWith("casado", StringComparison.OrdinalIgnoreCase)
        || MaritalStatus.Contains("união estável", StringComparison.OrdinalIgnoreCase);

    /// <summary>Empty when the person, the contact and the income are blank and the spouse is missing or blank.</summary>
    public override bool IsEmpty =>
        base.IsEmpty && Address.Trim().Length == 0 && Phone.Trim().Length == 0 && Email.Trim().Length == 0
        && Income.Trim().Length == 0 && (Spouse is null || Spouse.IsEmpty);
}
