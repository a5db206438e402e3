using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;

namespace JalteTia.Core.Model;

/// <summary>
/// Definição de bloco nomeado. Também usada para cada Layout (papel), cujo nome começa com '*Paper_Space'.
/// </summary>
public sealed class BlockDefinition
{
    /// <summary>Nome do bloco do espaço do modelo.</summary>
    public const string ModelSpaceName = "*Model_Space";

    /// <summary>
    /// The name is stored as given; IsAnonymous and IsLayout read it on each call, so they follow
    /// Rename.
    /// </summary>
    public BlockDefinition(string name)
    {
        Name = name;
    }

    public string Name { get; private set; }

    public Vector3d BasePoint { get; set; }

    /// <summary>Entidades na ordem em que são desenhadas (a última fica por cima).</summary>
    public List<Entity> Entities { get; } = new();

    /// <summary>
    /// Chave de ordenação de cada entidade, quando ela não for o Handle. Vazia é o comum e deixa
    /// <see cref="DrawOrder"/> devolver a própria lista, sem alocar.
    /// </summary>
    public Dictionary<Entity, ulong> SortKeys { get; } = new(ReferenceEqualityComparer.Instance);

    /// <summary>Chave gravada em <paramref name="entity"/>, ou o handle dele se nunca foi reordenada.</summary>
    public ulong SortKeyOf(Entity entity) => SortKeys.TryGetValue(entity, out var key) ? key : entity.Handle;

    /// <summary>Entidades na ordem de desenho. Igual a <see cref="Entities"/> enquanto <see cref="SortKeys"/> estiver vazio.</summary>
    public IReadOnlyList<Entity> DrawOrder() => SortKeys.Count == 0
        ? Entities
        : Entities.OrderBy(SortKeyOf).ToList();

    /// <summary>
    /// Layouts also start with '*', so they are excluded here; only other '*' names count as
    /// anonymous.
    /// </summary>
    public bool IsAnonymous => Name.StartsWith('*') && !IsLayout;

    /// <summary>
    /// The literal check keeps "*Paper_Space" names recognized even when
    /// LayoutDefinition.PaperSpacePrefix differs from it.
    /// </summary>
    public bool IsLayout =>
        Name.StartsWith(LayoutDefinition.PaperSpacePrefix, StringComparison.OrdinalIgnoreCase)
        || Name.StartsWith("*Paper_Space", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Set by the caller; nothing in this class derives it from the name or content.
    /// </summary>
    public bool IsXref { get; set; }

    /// <summary>Descrição do bloco. Vazia se não foi preenchida.</summary>
    public string Description { get; set; } = string.Empty;

    /// <summary>Unidade de inserção; padrão sem unidade.</summary>
    public int Units { get; set; }

    /// <summary>True quando alguma entidade foi criada ou alterada desde o carregamento.</summary>
    public bool IsContentModified { get; set; }

    /// <summary>Definições variáveis do bloco, para a ficha de dados do INSERT</summary>
    public IEnumerable<AttributeDefinition> VariableAttributes => Entities.OfType<AttributeDefinition>().Where(c => !c.IsConstant);

    /// <summary>
    /// The name is used as the display text, for example in lists and the debugger.
    /// </summary>
    public override string ToString() => Name;

    /// <summary>Troca o nome do bloco.</summary>
    internal void Rename(string value) => Name = value;
}
