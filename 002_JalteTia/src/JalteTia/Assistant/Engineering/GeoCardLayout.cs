namespace JalteTia.Assistant.Engineering;

/// <summary>Layout opcional do card recortado da imagem facilitadora.</summary>
public enum GeoCardLayout
{
    /// <summary>Tarja sutil na base (bicolor leve, “pay off”).</summary>
    Tarja,

    /// <summary>Sem tarja — só o recorte com borda simples.</summary>
    Simples,

    /// <summary>Moldura compacta — recorte ao centro com borda contornando, sem bloco de texto.</summary>
    Compacto,

    /// <summary>Faixa lateral direita com o quadro organizado em linhas rotuladas/valoradas.</summary>
    Tabela,

    /// <summary>Bloco lateral direito com recorte superior, coluna de identificador e lista inferior de campos.</summary>
    Bloco,

    /// <summary>Tarja mais forte e selo superior destacado.</summary>
    TarjaSolida
}
