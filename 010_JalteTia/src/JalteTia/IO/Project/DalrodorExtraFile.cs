namespace JalteTia.IO.Project;

/// <summary>
/// Arquivo que acompanha o pacote, gravado na pasta <paramref name="Folder"/>.
///
/// <paramref name="Open"/> é uma fábrica, não o fluxo em si, para que o material
/// possa ser lido mais de uma vez.
///
/// <paramref name="Personal"/> marca o material pessoal do usuário.
/// </summary>
public sealed record DalrodorExtraFile(string Folder, string Name, Func<Stream> Open, bool Personal = false);
