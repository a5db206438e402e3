namespace JalteTia.Geo.Cadastro;

/// <summary>Vértice de gleba (coordenada geodésica + sigmas + método)</summary>
public sealed record CadVertex(
    int Gleba,
    int Order,
    string Code,
    string Type,
    double Lat,
    double Lon,
    double? Alt,
    double? SigmaN,
    double? SigmaE,
    double? SigmaH,
    string Method);
/// <summary>Divisa entre vértices da gleba (confrontante + matrícula + CNS)</summary>
public sealed record CadLimit(
    int Gleba,
    int Order,
    string From,
    string To,
    string Type,
    string Confrontante,
    string Matricula,
    string Cns);

/// <summary>Pessoa vinculada ao imóvel (nome da pessoa + papel)</summary>
public sealed record CadPropertyPerson(
    long PersonId,
    string Name,
    string Role);
