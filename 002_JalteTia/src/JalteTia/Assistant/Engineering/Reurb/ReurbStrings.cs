namespace JalteTia.Assistant.Engineering.Reurb;

// Hidden-string table ReurbStrings as the Reurb street commands read it: each entry returns its own
// name; nothing is decoded.
internal static class ReurbStrings
{
    public const string AreaNao = nameof(AreaNao);
    public const string CruzamentosMais = nameof(CruzamentosMais);
    public const string Estrutura = nameof(Estrutura);
    public const string EstruturaNao = nameof(EstruturaNao);
    public const string EstruturaNote = nameof(EstruturaNote);
    public const string OrganizarRuas = nameof(OrganizarRuas);
    public const string OrganizarRuasDescricao = nameof(OrganizarRuasDescricao);
    public const string SelectRuaCalcada = nameof(SelectRuaCalcada);
    public const string SelectRuaOuArea = nameof(SelectRuaOuArea);
}
