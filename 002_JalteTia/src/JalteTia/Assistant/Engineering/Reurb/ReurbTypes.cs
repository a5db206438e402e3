namespace JalteTia.Assistant.Engineering.Reurb;

/// <summary>Uma coluna da planilha: <see cref="Title"/>, <see cref="Width"/> e, quando existe, a <see cref="List"/> de valores.</summary>
public sealed record ReurbColumn(string Title, double Width, IReadOnlyList<string> List = null, bool Required = false, string Tip = "");

/// <summary>Uma tabela bidimensional de texto: o <see cref="Headers"/> (uma célula por coluna) e as <see cref="Rows"/>.</summary>
public sealed record ReurbTable(IReadOnlyList<string> Headers, IReadOnlyList<IReadOnlyList<string>> Rows)
{
 /// <summary>Célula <paramref name="row"/> × <paramref name="col"/>; vazia quando a linha é curta ou a coluna inexistente.</summary>
 public string Cell(int row, int col) => col < 0 || col >= Rows[row].Count ? string.Empty : Rows[row][col];
}
