
namespace JalteTia.Geo.Points;

/// <summary>
/// Codigo georreferenciado de um vertice, como <c>SG-12345-M-0001</c>:
/// credencial, tipo (<see cref="Type"/>), numero e quantidade de
/// digitos, com o separador usado. O catalogo de valores reconhecidos
/// (metodos de posicionamento e limites) vive em
/// <see cref="SigefCatalog"/>.
/// </summary>
public sealed record SigefVertexCode(
    string Credential,
    SigefVertexType Type,
    int Number,
    int Digits,
    string Separator);
