/*
 * Gives the Reurb code a string table named Pt whose entries are fixed at compile time. Shared
 * entries sit at the top level, and the REURB tool entries sit in a nested Reurb group. Call sites
 * such as Pt.Reurb.PickBlock therefore bind to a closed set of names that the compiler checks.
 */
namespace JalteTia.Assistant.Engineering.Reurb;

// Hidden-string table Pt as the Reurb files read it (the Editor's own Pt is internal to the Editor):
// each entry returns its own name; nothing is decoded.
internal static class Pt
{
    /// <summary>
    /// Because these are const rather than static properties, they can be used as switch case
    /// labels and as attribute arguments.
    /// </summary>
    public const string CheckYes = nameof(CheckYes);
    public const string Confrontant = nameof(Confrontant);
    public const string Confrontants = nameof(Confrontants);
    public const string ErrNeedsOutputFolder = nameof(ErrNeedsOutputFolder);
    public const string Options = nameof(Options);
    public const string Output = nameof(Output);
    public const string WriteLetters = nameof(WriteLetters);

    /// <summary>
    /// The nested class gives the tool entries their own namespace, Pt.Reurb.X. A key could then
    /// appear here and at the top level without clashing.
    /// </summary>
    internal static class Reurb
    {
        public const string Automatic = nameof(Automatic);
        public const string BuildingPick = nameof(BuildingPick);
        public const string ChooseLotOrMancha = nameof(ChooseLotOrMancha);
        public const string ChooseLotOrManchaID = nameof(ChooseLotOrManchaID);
        public const string LotF = nameof(LotF);
        public const string LotNumberQuadra = nameof(LotNumberQuadra);
        public const string LotNumberQuadraDesc = nameof(LotNumberQuadraDesc);
        public const string LotNumberQuadraNome = nameof(LotNumberQuadraNome);
        public const string LotsF = nameof(LotsF);
        public const string MarcaEdif = nameof(MarcaEdif);
        public const string MarcaEdifDesc = nameof(MarcaEdifDesc);
        public const string MarcaEdifDone = nameof(MarcaEdifDone);
        public const string MarcaEdifNome = nameof(MarcaEdifNome);
        public const string NoLots = nameof(NoLots);
        public const string NoLotsYet = nameof(NoLotsYet);
        /// <summary>
        /// This has the shape of a formatted message but ignores args entirely. NoQuadra(),
        /// NoQuadra(3) and NoQuadra("A", 7) all return the same text, so no argument ever reaches
        /// the output.
        /// </summary>
        public static string NoQuadra(params object?[] args) => nameof(NoQuadra);
        public const string PathSep = nameof(PathSep);
        public const string PickBlock = nameof(PickBlock);
        /// <summary>
        /// As with NoQuadra, whatever counts or names a caller passes are dropped, and the result
        /// does not depend on them.
        /// </summary>
        public static string QuadraDone(params object?[] args) => nameof(QuadraDone);
        public const string QuadraPrefix = nameof(QuadraPrefix);
        public const string RenumberCh = nameof(RenumberCh);
        public const string RenumberDef = nameof(RenumberDef);
        public const string SelectMulti = nameof(SelectMulti);
        public const string ShapeKw = nameof(ShapeKw);
        public const string ShapeKwDescriptions = nameof(ShapeKwDescriptions);
        public const string StartNumber = nameof(StartNumber);
        public const string Unassigned = nameof(Unassigned);
    }
}
