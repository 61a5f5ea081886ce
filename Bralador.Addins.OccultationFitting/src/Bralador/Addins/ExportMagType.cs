/*
 * Magnitude band options, with Clear first, followed by V, R, B, J and K.
 */
namespace Bralador.Addins
{
    public enum ExportMagType
    {
        Clear,
        V,
        R,
        B,
        J,
        K
    }
}
