/*
 * Enumerates two CAD file formats, DWG and DXF, as distinct kinds.
 */
namespace JalteTia.IO;

public enum CadFileKind
{
    Dwg,
    Dxf,
}
