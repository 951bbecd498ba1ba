/*
 * Three point bands, Home zero, Middle one, Far two, as bytes.
 */
namespace DRAVOLIN.Core
{
    public enum PointBand : byte { Home, Middle, Far }
}
