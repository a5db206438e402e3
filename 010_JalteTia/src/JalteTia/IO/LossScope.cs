/*
 * Separates loss that applies in every case from loss limited to DXF.
 */
namespace JalteTia.IO;

public enum LossScope
{
    Always,

    DxfOnly,
}
