namespace JalteTia.Geo.Points;

public static partial class SigefCatalog
{
    // The attribute tags of a survey mark's block, in the order the block defines them.
    public const string IdTag = "ID";
    public const string TypeTag = "TIPO";
    public const string ElevationTag = "ALTITUDE";
    public const string SigmaXTag = "SIGMA_X";
    public const string SigmaYTag = "SIGMA_Y";
    public const string SigmaZTag = "SIGMA_Z";
    public const string SigmaHTag = "SIGMA_H";
    public const string DescriptionTag = "DESCRICAO";
    public const string MethodTag = "METODO";
    public const string MethodDescriptionTag = "METODO_DESCRICAO";
    public const string LimitTag = "LIMITE";
    public const string BoundaryTag = "CONFRONTANTE";
    public const string MetadataTag = "METADADOS";
    public const string EquipmentTag = "EQUIPAMENTO";
    public const string ImportedAtTag = "IMPORTADO_EM";

    // The keys a mark's record keeps beside the point itself.
    public const string EpsgJsonKey = "epsg";
    public const string SystemEpsgJsonKey = "systemEpsg";
    public const string CrsJsonKey = "crs";
    public const string RowsJsonKey = "rows";

    // The precision headers of the coordinates table.
    public const string TableSigmaX = "σX (m)";
    public const string TableSigmaY = "σY (m)";
    public const string TableSigmaZ = "σZ (m)";
}
