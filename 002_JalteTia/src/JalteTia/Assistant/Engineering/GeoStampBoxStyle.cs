namespace JalteTia.Assistant.Engineering;

/// <summary>Aparência da caixa de um campo (quando tem rótulo e/ou borda).</summary>
public enum GeoStampBoxStyle
{
    /// <summary>Borda com o rótulo à esquerda e o valor à direita.</summary>
    Grid,

    /// <summary>Bloco arredondado com rótulo e valor.</summary>
    Rounded,

    /// <summary>Cabeçalho escuro com o rótulo, corpo claro com o valor.</summary>
    TitleBar,

    /// <summary>Fio fino acima com o rótulo, sem caixa.</summary>
    Rule,

    /// <summary>Rótulo em cima, valor embaixo.</summary>
    Stacked,

    /// <summary>Rótulo: valor em uma linha só.</summary>
    List,

    /// <summary>Caixa com preenchimento e sutil sombra.</summary>
    Highlight
}
